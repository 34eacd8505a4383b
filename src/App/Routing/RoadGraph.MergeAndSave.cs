/*
 * Cuts rectangular sub-networks out of a road graph, merges other graphs into it, derives size and
 * road-density figures, and reads and writes the storage description and data sections to files.
 * Public operations take the graph's rwLock, either the read lock or the write lock, for their
 * whole run; merging also sets isPendingMerge and isMerging, which Merge and MergeAll clear again
 * in finally. A merge appends the other graph's arrays after this graph's, with its node, link and
 * pool ids shifted into this graph's numbering, then joins edge nodes that meet on the shared
 * border. Divided saving writes one sub-network per loader cell through CreateSubNetwork and a
 * nested SaveNetwork, with loaderSettings.IsDivided turned off meanwhile and set back to true
 * afterwards.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using Resources;
using Routing;
using RenroRo.Network;
using RenroRo.Shared;

namespace App.Routing
{
    internal sealed partial class RoadGraph : IProgressProducer, IReadWriteLocker
    {
        /// <summary>
        /// Builds a new graph holding this graph's links inside the given rectangle, with the
        /// rectangle first clamped to this graph's bounds. Nodes are gathered from a wider
        /// rectangle so links that cross the border are still found, and ClipLinkToBounds cuts them
        /// to the exact area. withEndNodes is passed through unchanged to ClipLinkToBounds for each
        /// link.
        /// </summary>
        public RoadGraph CreateSubNetwork(double minX, double minY, double maxX, double maxY, bool withEndNodes)
        {
            RoadGraph subGraph = null;
            // The read lock is held for the whole build, so this graph's arrays cannot change
            // while the new graph is filled from them.
            rwLock.EnterReadLock();
            try
            {
                // A graph with nodes but no coordinates cannot be queried by area. An empty graph
                // passes this check.
                if (NodeCount > 0 && !HasCoordinates)
                    throw new InvalidOperationRouteException(StringTable.GetEntry722());

                // Adjust the boundaries of the subset.
                minX = Math.Max(minX, bounds.MinX);
                minY = Math.Max(minY, bounds.MinY);
                maxX = Math.Min(maxX, bounds.MaxX);
                maxY = Math.Min(maxY, bounds.MaxY);

                // The clamped rectangle becomes the new graph's extent. For example, a request of
                // 0..100 on a graph spanning 10..50 gives 10..50.
                subGraph = new RoadGraph(calculator.Clone(), minX, minY, maxX, maxY);
                // The new graph's write lock is held until the finally block, so nothing else can
                // use it while links are still being added.
                subGraph.rwLock.EnterWriteLock(false);
                subGraph.Storage.Name = StringTable.GetString113();
                // Bounds stays null while links are clipped in and is rebuilt from the clamped
                // rectangle once all of them are added.
                subGraph.bounds = null;

                // Now determine the nodes that lie in the selected area.
                int[] nodesInSubset = null;
                // The search margin starts at a quarter of the clamped width and height, in map
                // units.
                double deltaX = (maxX - minX) / 4d;
                double deltaY = (maxY - minY) / 4d;
                // Each margin is measured in kilometres from the rectangle's centre, eastwards for
                // X and northwards for Y, so map units of any kind can be compared with the 10 km
                // minimum below.
                double distanceXInKilometers = calculator.GetDistanceInUnit(Unit.Kilometer, (minX + maxX) / 2d, (minY + maxY) / 2d, (minX + maxX) / 2d + deltaX, (minY + maxY) / 2d);
                double distanceYInKilometers = calculator.GetDistanceInUnit(Unit.Kilometer, (minX + maxX) / 2d, (minY + maxY) / 2d, (minX + maxX) / 2d, (minY + maxY) / 2d + deltaY);

                // Rectangle margin of at least 10 km.
                if (distanceXInKilometers < 10d)
                    deltaX *= 10d / distanceXInKilometers;
                // A margin shorter than 10 km is scaled up to 10 km. For example, an 8 km wide
                // area gives a 2 km quarter, which is multiplied by 10 / 2 = 5 to reach 10 km.
                if (distanceYInKilometers < 10d)
                    deltaY *= 10d / distanceYInKilometers;

                // Finds this graph's nodes in the clamped rectangle widened by the margins.
                // nodesInSubset is passed by ref and comes back filled with node indices, and the
                // count tells how many of them are valid.
                int nodeCountInSubset = bounds.GetObjects(ref nodesInSubset, minX - deltaX, minY - deltaY, maxX + deltaX, maxY + deltaY);

                // Determine the links in the selected area.
                int linkCountInSubset;
                // One entry for every node of this graph, all set to -1 before any link is
                // clipped. ClipLinkToBounds receives the same array for each link.
                int[] nodeMap = new int[NodeCount];
                ArrayMethods.Fill<int>(nodeMap, -1);
                int[] linksInSubset;
                // Gathers the links that touch the found nodes. Only the first linkCountInSubset
                // entries of linksInSubset are used below.
                CollectAdjacentLinks(nodesInSubset, nodeCountInSubset, out linksInSubset, out linkCountInSubset);

                RectangleD subsetArea = new RectangleD(minX, minY, maxX, maxY);
                // Each gathered link is cut to the exact clamped rectangle, not to the wider
                // search rectangle, and copied into the new graph.
                for (int i = 0; i < linkCountInSubset; i++)
                    ClipLinkToBounds(subGraph, subsetArea, linksInSubset[i], nodeMap, withEndNodes);

                // The spatial index of the new graph is built only after its nodes and links
                // exist.
                subGraph.bounds = new Bounds(subGraph, subGraph.calculator, minX, minY, maxX, maxY);

                // If this graph keeps link names, the new graph gets a per-link name slot array
                // sized to its link capacity.
                if (HasLinkNames && !subGraph.HasLinkNames)
                    subGraph.LinkNames = new char[subGraph.LinkCapacity][];

                // Some properties must be copied manually:
                subGraph.hasAttributeData = hasAttributeData;
                // Flags are not carried over. Attribute data, extra flags, handlers, filter, file
                // layout, road types and auto-index are copied from this graph.
                subGraph.hasFlags = false;
                subGraph.hasExtraFlags = hasExtraFlags;
                subGraph.fetchHandler = fetchHandler;
                subGraph.linkFilter = linkFilter;
                subGraph.compactFile = compactFile;
                // Cached data is marked invalid. Link weights are recomputed for the new graph
                // when attribute data is present.
                subGraph.cacheValid = false;
                if (subGraph.hasAttributeData)
                    subGraph.ComputeLinkWeights();
                subGraph.roadTypes = roadTypes;
                subGraph.autoIndex = autoIndex;
                // The name is one fixed table string when this graph has no name; otherwise it is
                // a table prefix followed by this graph's name with one table string replaced by
                // another.
                subGraph.Storage.Name = Storage.Name == null
                    ? StringTable.GetEntry725()
                    : StringTable.GetEntry723() + Storage.Name.Replace(StringTable.GetEntry724(), StringTable.GetString113());
                subGraph.storageInfo.CreatedByUser = storageInfo.CreatedByUser;
                // The creation time is the time of the cut, while the creator and projection are
                // copied from this graph's storage info.
                subGraph.storageInfo.CreationDate = DateTime.Now;
                subGraph.storageInfo.ImportedFromFile = StringTable.GetEntry723() + storageInfo.Name +
                    StringTable.GetEntry726() + storageInfo.ImportedFromFile;
                subGraph.storageInfo.ProjectionDefinition = storageInfo.ProjectionDefinition;

                // The finally block still runs after this return, releasing this read lock and
                // then the new graph's write lock.
                return subGraph;
            }
            finally
            {
                rwLock.ExitReadLock();

                // subGraph is null when the failure came before it was built, so only a built
                // graph has its write lock released.
                if (subGraph != null)
                    subGraph.rwLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Adds offsets to every node, link and adjacency id this graph holds, so its arrays can be
        /// copied behind another graph's. MergeInternal calls it with positive offsets before
        /// copying and with the same offsets negated afterwards, which puts the values back.
        /// </summary>
        private void ShiftIndices(int nodeOffset, int linkOffset, int poolOffset)
        {
            for (int i = 0; i < NodeCount; i++)
            {
                // Marker is used as the node's link count. The first three links live in Row,
                // Column and Section, so each is shifted as a link id only when the count reaches
                // it. Example: a node with Marker 2, Row 3 and Column 7 becomes 1503 and 1507 with
                // a link offset of 1500.
                if (Nodes[i].Marker > 0)
                    Nodes[i].Row += linkOffset;
                if (Nodes[i].Marker > 1)
                    Nodes[i].Column += linkOffset;
                if (Nodes[i].Marker > 2)
                    Nodes[i].Section += linkOffset;
                // With exactly four links, Index holds the fourth link id and moves by the link
                // offset. With more than four, Index is a position in AdjacencyPool and moves by
                // the pool offset.
                if (Nodes[i].Marker >= 4)
                {
                    if (Nodes[i].Marker == 4)
                        Nodes[i].Index += linkOffset;
                    else
                        Nodes[i].Index += poolOffset;
                }
            }

            // Pool entries are link ids, so only the used length is shifted, by the link offset.
            for (int i = 0; i < adjacencyPoolLength; i++)
                AdjacencyPool[i] += linkOffset;

            // Link end points are node ids and move by the node offset. With 1000 existing nodes,
            // node 5 becomes 1005.
            for (int i = 0; i < LinkCount; i++)
            {
                Links[i].FromNode += nodeOffset;
                Links[i].ToNode += nodeOffset;
            }
        }

        /// <summary>
        /// Replaces the spatial index with a larger rectangle. The new rectangle must contain the
        /// current bounds on all four sides, or the call throws before anything changes.
        /// </summary>
        public void SetBounds(double minX, double minY, double maxX, double maxY)
        {
            rwLock.EnterWriteLock(false);
            try
            {
                // Shrinking any side is rejected. Equal values are allowed.
                if (minX > bounds.MinX || minY > bounds.MinY || maxX < bounds.MaxX || maxY < bounds.MaxY)
                    throw new InvalidArgumentRouteException(StringTable.GetEntry727());

                bounds = new Bounds(this, calculator, minX, minY, maxX, maxY);
            }
            finally
            {
                rwLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// True only while MergeInternal holds the write lock and is still merging.
        /// </summary>
        public bool GetMerging()
        {
            return isMerging;
        }

        /// <summary>
        /// Plain accessor for Generation, which this part neither reads nor changes otherwise.
        /// </summary>
        public int GetGeneration()
        {
            return Generation;
        }

        public void SetGeneration(int value)
        {
            Generation = value;
        }

        /// <summary>
        /// True from the moment a merge starts waiting for the write lock until Merge or MergeAll
        /// finishes.
        /// </summary>
        public bool GetPending()
        {
            return isPendingMerge;
        }

        /// <summary>
        /// Merges the graphs one after another, in array order, through Merge. If one merge throws,
        /// later graphs are not merged, but the merge flags are still cleared.
        /// </summary>
        public void MergeAll(params RoadGraph[] graphs)
        {
            try
            {
                // A null or empty list does nothing, though the finally block still clears both
                // flags.
                if (graphs == null || graphs.Length == 0)
                    return;

                for (int i = 0; i < graphs.Length; i++)
                    Merge(graphs[i]);
            }
            finally
            {
                isMerging = false;
                isPendingMerge = false;
            }
        }

        /// <summary>
        /// Runs a single merge and clears both merge flags afterwards, whether it succeeds or
        /// throws.
        /// </summary>
        public void Merge(RoadGraph other)
        {
            try
            {
                MergeInternal(other);
            }
            finally
            {
                isMerging = false;
                isPendingMerge = false;
            }
        }

        /// <summary>
        /// Appends the other graph to this one and joins nodes that meet on the border between
        /// them. The other graph is shifted during the copy and shifted back afterwards. Its nodes,
        /// links, pool and names are added after this graph's own, and deleted counts and flags are
        /// combined.
        /// </summary>
        private void MergeInternal(RoadGraph other)
        {
            // Marked pending before waiting for the write lock, so GetPending reports a merge that
            // is still waiting. isMerging is only set once the lock is held.
            isPendingMerge = true;
            rwLock.EnterWriteLock(true);
            isMerging = true;

            // IsDivided is switched off for the merge and set back to true in finally, only if it
            // was true on entry.
            bool wasDivided = loaderSettings != null && loaderSettings.IsDivided;
            if (loaderSettings != null)
                loaderSettings.IsDivided = false;
            try
            {
                // The merged extent is the union of both rectangles.
                double minX = Math.Min(bounds.MinX, other.Bounds.MinX);
                double minY = Math.Min(bounds.MinY, other.Bounds.MinY);
                double maxX = Math.Max(bounds.MaxX, other.Bounds.MaxX);
                double maxY = Math.Max(bounds.MaxY, other.Bounds.MaxY);

                // Throws if the other graph's grid cell is wider or taller than this graph's.
                // Equal or finer cells are accepted; values within AlmostEqual count as equal.
                if (!MyMath.AlmostEqual(other.Bounds.CellWidth, bounds.CellWidth) && other.Bounds.CellWidth > bounds.CellWidth
                    || !MyMath.AlmostEqual(other.Bounds.CellHeight, bounds.CellHeight) && other.Bounds.CellHeight > bounds.CellHeight)
                    throw new InvalidOperationRouteException(StringTable.GetEntry728());

                // Tolerances based on the size of the other graph's border coordinates widen the
                // border searches, so nodes that differ by rounding are still found.
                double epsMinX = MyMath.GetEpsilon(other.Bounds.MinX);
                double epsMaxX = MyMath.GetEpsilon(other.Bounds.MaxX);
                double epsMinY = MyMath.GetEpsilon(other.Bounds.MinY);
                double epsMaxY = MyMath.GetEpsilon(other.Bounds.MaxY);
                // One tolerance per axis, the average of the values at both ends of that axis.
                double epsX = (epsMaxX + epsMinX) / 2d;
                double epsY = (epsMaxY + epsMinY) / 2d;

                // The merged graph has attribute data or extra flags if either graph has them.
                // Flags are dropped and the cache is marked invalid.
                hasAttributeData = hasAttributeData || other.hasAttributeData;
                hasFlags = false;
                hasExtraFlags = hasExtraFlags || other.hasExtraFlags;
                cacheValid = false;

                // An empty other graph only grows the extent, either by resizing the existing grid
                // or by creating bounds over the union.
                if (other.NodeCount == 0)
                {
                    if (bounds != null)
                    {
                        bounds.UpdateGridCells(minX, minY, maxX, maxY);
                        return;
                    }
                    bounds = new Bounds(this, calculator, minX, minY, maxX, maxY);
                    return;
                }

                // When this graph is empty, the counts are set first and the other graph's arrays
                // are copied from index 0 without shifting, since no ids need to move.
                if (NodeCount == 0)
                {
                    NodeCount = other.NodeCount;
                    LinkCount = other.LinkCount;
                    AppendLinksFrom(other, 0, 0, other.LinkCount, true);
                    AppendNodesFrom(other, 0, 0, other.NodeCount);

                    // The pool array is cloned, so later changes to this graph do not touch the
                    // other graph's pool.
                    AdjacencyPool = (int[])other.AdjacencyPool.Clone();
                    DeletedNodeCount = other.DeletedNodeCount2;
                    DeletedLinkCount = other.DeletedLinkCount2;
                    adjacencyPoolLength = other.adjacencyPoolLength;
                    linkNameTable.Merge(other.linkNameTable);

                    if (bounds != null)
                        bounds.Update(minX, minY, maxX, maxY);
                    else
                        bounds = new Bounds(this, calculator, minX, minY, maxX, maxY);

                    if (autoIndex)
                        ValidateIntegrity();
                    return;
                }

                // Before anything is copied, this graph's nodes lying exactly on each side of the
                // other graph's rectangle are collected. A side is searched only when the two
                // graphs' bounds differ on that side. These nodes are the candidates for joining
                // with the other graph's border nodes.
                int[] nodesInMarginLeft = null;
                int[] nodesInMarginRight = null;
                int[] nodesInMarginBottom = null;
                int[] nodesInMarginTop = null;
                int nrNodesInMarginLeft = 0;
                int nrNodesInMarginBottom = 0;
                int nrNodesInMarginRight = 0;
                int nrNodesInMarginTop = 0;
                // The left side is a zero-width vertical line at the other graph's MinX, stretched
                // by epsY at both ends. The right side below is built the same way at MaxX.
                if (!MyMath.AlmostEqual(bounds.MinX, other.Bounds.MinX))
                    nrNodesInMarginLeft = bounds.GetObjects(ref nodesInMarginLeft, other.Bounds.MinX, other.Bounds.MinY - epsY,
                        other.Bounds.MinX, other.Bounds.MaxY + epsY);
                if (!MyMath.AlmostEqual(bounds.MaxX, other.Bounds.MaxX))
                    nrNodesInMarginRight = bounds.GetObjects(ref nodesInMarginRight, other.Bounds.MaxX, other.Bounds.MinY - epsY,
                        other.Bounds.MaxX, other.Bounds.MaxY + epsY);
                if (!MyMath.AlmostEqual(bounds.MinY, other.Bounds.MinY))
                    nrNodesInMarginBottom = bounds.GetObjects(ref nodesInMarginBottom, other.Bounds.MinX - epsX, other.Bounds.MinY,
                        other.Bounds.MaxX + epsX, other.Bounds.MinY);
                // The bottom and top sides are zero-height horizontal lines stretched by epsX at
                // both ends.
                if (!MyMath.AlmostEqual(bounds.MaxY, other.Bounds.MaxY))
                    nrNodesInMarginTop = bounds.GetObjects(ref nodesInMarginTop, other.Bounds.MinX - epsX, other.Bounds.MaxY,
                        other.Bounds.MaxX + epsX, other.Bounds.MaxY);

                // All candidates go into one array: left, then right, then bottom, then top. The
                // first and last positions of the vertical and horizontal groups tell later which
                // axis to widen for each node.
                int nrNodesInMargin = nrNodesInMarginLeft + nrNodesInMarginRight + nrNodesInMarginBottom + nrNodesInMarginTop;
                int[] nodesInMargin = new int[nrNodesInMargin];
                int verticalFirst = 0;
                // Example: 3 left, 2 right, 4 bottom and 0 top nodes give a vertical group of
                // 0..4, a horizontal group of 5..8, and 9 entries in all.
                int verticalLast = nrNodesInMarginLeft + nrNodesInMarginRight - 1;
                int horizontalFirst = verticalLast + 1;
                int horizontalLast = horizontalFirst + nrNodesInMarginBottom + nrNodesInMarginTop - 1;

                // Copy nodes that were in the margin.
                if (nrNodesInMarginLeft > 0)
                    ArrayMethods.Copy<int>(nodesInMarginLeft, nodesInMargin, 0, 0, nrNodesInMarginLeft);
                if (nrNodesInMarginRight > 0)
                    ArrayMethods.Copy<int>(nodesInMarginRight, nodesInMargin, 0, nrNodesInMarginLeft, nrNodesInMarginRight);
                if (nrNodesInMarginBottom > 0)
                    ArrayMethods.Copy<int>(nodesInMarginBottom, nodesInMargin, 0, nrNodesInMarginLeft + nrNodesInMarginRight,
                        nrNodesInMarginBottom);
                if (nrNodesInMarginTop > 0)
                    ArrayMethods.Copy<int>(nodesInMarginTop, nodesInMargin, 0,
                        nrNodesInMarginLeft + nrNodesInMarginRight + nrNodesInMarginBottom, nrNodesInMarginTop);

                // Names are merged into this graph's table before links are copied, so the lookups
                // below find the other graph's names.
                if (other.linkNameTable != null && other.linkNameTable.Count() > 0)
                    linkNameTable.Merge(other.linkNameTable);

                // The old counts and pool length are the offsets that move the other graph's ids
                // behind this graph's own.
                int oldNodeCount = NodeCount;
                int oldLinkCount = LinkCount;
                int oldPoolLength = adjacencyPoolLength;

                // Shift the indices of the other graph, so that links and nodes are copied correctly.
                other.ShiftIndices(oldNodeCount, oldLinkCount, oldPoolLength);

                // The pool grows when its array is not strictly larger than the combined used
                // length, with 100 spare slots. Example: used 200, other 50, array 240 leads to a
                // new size of 350.
                if (AdjacencyPool == null || AdjacencyPool.Length <= adjacencyPoolLength + other.adjacencyPoolLength)
                    ResizeArray<int>(ref AdjacencyPool, adjacencyPoolLength + other.adjacencyPoolLength + 100);

                // The other graph's shifted pool entries go right after this graph's used part.
                ArrayMethods.Copy<int>(other.AdjacencyPool, AdjacencyPool, 0, adjacencyPoolLength, other.adjacencyPoolLength);

                int firstCopiedNode = NodeCount;
                int firstCopiedLink = LinkCount;
                // Counts are raised before copying, so the copy targets lie inside the counted
                // range.
                NodeCount += other.NodeCount;
                LinkCount += other.LinkCount;

                // Nodes and links are copied from index 0 of the other graph to the first free
                // position here. Their ids are already shifted.
                AppendNodesFrom(other, 0, firstCopiedNode, other.NodeCount);
                AppendLinksFrom(other, 0, firstCopiedLink, other.LinkCount, false);

                // Shift the indices back (i.e. undo the changes to the other graph).
                other.ShiftIndices(-oldNodeCount, -oldLinkCount, -oldPoolLength);

                // Each copied link name is swapped for the matching entry of the merged table.
                // Links without a name keep their slot unchanged.
                if (LinkNames != null && other.LinkNames != null)
                {
                    for (int i = firstCopiedLink; i < LinkCount; i++)
                    {
                        if (other.LinkNames[i - firstCopiedLink] != null)
                            LinkNames[i] = linkNameTable.Find(other.LinkNames[i - firstCopiedLink]);
                    }
                }

                // Deleted counts and the used pool length add up, matching the combined arrays.
                DeletedNodeCount += other.DeletedNodeCount2;
                DeletedLinkCount += other.DeletedLinkCount2;
                adjacencyPoolLength += other.adjacencyPoolLength;

                // When UpdateGridCells returns false for the union, the copied nodes are added to
                // the grid one by one. Bounds are created from scratch when there were none.
                if (bounds != null)
                {
                    if (!bounds.UpdateGridCells(minX, minY, maxX, maxY))
                    {
                        // Add nodes of the other graph to the new area.
                        for (int i = firstCopiedNode; i < NodeCount; i++)
                            bounds.AddNode(i);
                    }
                }
                else
                    bounds = new Bounds(this, calculator, minX, minY, maxX, maxY);

                // Each border candidate from this graph is now looked up again in the merged
                // index. This finds nodes of either graph at the same spot, and matching edge
                // nodes are joined into one.
                if (nrNodesInMargin > 0)
                {
                    // The buffer is passed by ref to each query and reused across all candidates.
                    int[] nodesThatMightBeSplit = new int[100];
                    for (int i = 0; i < nrNodesInMargin; i++)
                    {
                        // First the exact point is searched. A hit count of 1 means only the
                        // candidate itself was found.
                        int size = bounds.GetObjects(ref nodesThatMightBeSplit, NodeX[nodesInMargin[i]], NodeY[nodesInMargin[i]],
                            NodeX[nodesInMargin[i]], NodeY[nodesInMargin[i]]);

                        // Node must be in bounding rectangle, but maybe not in this grid cell.
                        if (size < 2)
                        {
                            // If fewer than two nodes are found, the search widens by the
                            // tolerance along the border line: in Y for left and right candidates,
                            // in X for bottom and top ones. A position outside both groups throws.
                            if (i >= verticalFirst && i <= verticalLast)
                                size = bounds.GetObjects(ref nodesThatMightBeSplit, NodeX[nodesInMargin[i]], NodeY[nodesInMargin[i]] - epsY,
                                    NodeX[nodesInMargin[i]], NodeY[nodesInMargin[i]] + epsY);
                            else if (i >= horizontalFirst && i <= horizontalLast)
                                size = bounds.GetObjects(ref nodesThatMightBeSplit, NodeX[nodesInMargin[i]] - epsX, NodeY[nodesInMargin[i]],
                                    NodeX[nodesInMargin[i]] + epsX, NodeY[nodesInMargin[i]]);
                            else
                                throw new InternalErrorRouteException(StringTable.GetEntry729());
                        }

                        // Joining needs at least two nodes at the spot.
                        if (size >= 2)
                        {
                            int edgeIndex = 0;
                            // First search a node on the edge of the area.
                            while (edgeIndex < size
                                && Nodes[nodesThatMightBeSplit[edgeIndex]].NodeStatus != NodeState.Edge)
                                edgeIndex++;

                            // Only nodes in the Edge state are joined. If none of the found nodes
                            // is an edge node, nothing changes here.
                            if (edgeIndex < size)
                            {
                                // The first edge node found is kept. Each later edge node hands
                                // its links over to it.
                                int keptNode = nodesThatMightBeSplit[edgeIndex];
                                for (int j = edgeIndex + 1; j < size; j++)
                                {
                                    int nodeToRemove = nodesThatMightBeSplit[j];
                                    // Nodes that are not in the Edge state are passed over.
                                    if (Nodes[nodeToRemove].NodeStatus == NodeState.Edge)
                                    {
                                        // A moved link leaves the node's list, so the slot is
                                        // only passed when the link stays.
                                        for (int k = 0; k < Nodes[nodeToRemove].Marker;)
                                            if (!RelinkLink(GetNodeLinkId(nodeToRemove, k), nodeToRemove, keptNode))
                                                k++;
                                        // A node left with no links is removed. A node that keeps
                                        // some links is no longer treated as an edge node.
                                        if (Nodes[nodeToRemove].Marker == 0)
                                            RemoveNode(nodeToRemove);
                                        else if (Nodes[nodeToRemove].NodeStatus == NodeState.Edge)
                                            Nodes[nodeToRemove].NodeStatus = NodeState.Open;
                                    }
                                }

                                // Once joined, the kept node is marked Open, so it is not offered
                                // for joining again.
                                if (Nodes[keptNode].NodeStatus == NodeState.Edge)
                                    Nodes[keptNode].NodeStatus = NodeState.Open;

                                // Remove dangling nodes connected by a zero length link.
                                for (int j = 0; j < GetNodeLinkCount(keptNode); j++)
                                {
                                    // For each link of the kept node, the node at the other end is
                                    // checked.
                                    int currentLink = GetNodeLinkId(keptNode, j);
                                    int otherNode = Links[currentLink].FromNode == keptNode
                                        ? Links[currentLink].ToNode : Links[currentLink].FromNode;
                                    // A neighbour with exactly one link is removed when that link
                                    // reaches the kept node and has zero length, because it only
                                    // duplicates the kept node's position.
                                    if (GetNodeLinkCount(otherNode) == 1)
                                    {
                                        currentLink = GetNodeLinkId(otherNode, 0);
                                        if (Links[currentLink].FromNode == keptNode ||
                                            Links[currentLink].ToNode == keptNode)
                                        {
                                            if (Links[currentLink].Length == 0d)
                                                RemoveNode(otherNode);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // With auto-index on, the merged graph is checked as a whole.
                // CheckMemoryUsage(true) runs on every non-empty merge path.
                if (autoIndex)
                    ValidateIntegrity();

                CheckMemoryUsage(true);
            }
            finally
            {
                // IsDivided is turned back on only if it was on before the merge; the write lock
                // is then released in every case.
                if (wasDivided)
                    loaderSettings.IsDivided = wasDivided;

                rwLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Accessors for the handlers kept on this graph. The link filter and fetch handler are
        /// copied to sub-networks, and SaveNetwork invokes the node and link data handlers.
        /// </summary>
        public FetchHandler GetSaveStartedHandler()
        {
            return fetchHandler;
        }

        public void SetSaveStartedHandler(FetchHandler value)
        {
            fetchHandler = value;
        }

        /// <summary>
        /// SaveNetwork calls the handler stored here with the directory, the name and one object
        /// per node.
        /// </summary>
        public ConverterSettings GetNodeDataHandler()
        {
            return nodeDataHandler;
        }

        public void SetNodeDataHandler(ConverterSettings value)
        {
            nodeDataHandler = value;
        }

        public LinkFilter GetValidationHandler()
        {
            return linkFilter;
        }

        public void SetValidationHandler(LinkFilter value)
        {
            linkFilter = value;
        }

        /// <summary>
        /// SaveNetwork calls the handler stored here with the directory, the name and one object
        /// per link.
        /// </summary>
        public ImporterSettings GetLinkDataHandler()
        {
            return linkDataHandler;
        }

        public void SetLinkDataHandler(ImporterSettings value)
        {
            linkDataHandler = value;
        }

        /// <summary>
        /// Rough byte estimate built from array lengths, which are capacities rather than used
        /// counts, times element sizes, on top of a fixed base.
        /// </summary>
        public long EstimateMemoryUsage(bool includeShapes)
        {
            // Fixed base before any array is counted.
            long estimatedBytes = 15000L;
            // Record sizes come from Marshal.SizeOf, so they are the marshalled layout of the
            // structs.
            estimatedBytes += Marshal.SizeOf(typeof(LinkRecord)) * Links.Length;
            estimatedBytes += Marshal.SizeOf(typeof(NodeRecord)) * Nodes.Length;
            estimatedBytes += NodeX == null ? 0 : NodeX.Length * 8;
            estimatedBytes += NodeY == null ? 0 : NodeY.Length * 8;
            estimatedBytes += NodeCosts == null ? 0 : NodeCosts.Length * 8;
            estimatedBytes += ExtraNodeData == null ? 0 : ExtraNodeData.Length * IntPtr.Size;
            estimatedBytes += NodeFlags == null ? 0 : NodeFlags.Length * 4;
            estimatedBytes += ExtraLinkData == null ? 0 : ExtraLinkData.Length * IntPtr.Size;
            // The name table costs one reference per entry plus two bytes per stored char.
            estimatedBytes += linkNameTable == null ? 0 : linkNameTable.Count() * IntPtr.Size + linkNameTable.TotalLength() * 2;
            estimatedBytes += LinkNames == null ? 0 : LinkNames.Length * IntPtr.Size;
            estimatedBytes += LinkRoadTypes == null ? 0 : LinkRoadTypes.Length;
            estimatedBytes += AdjacencyPool == null ? 0 : AdjacencyPool.Length * 4;

            // With includeShapes, each of the first LinkCount links costs one reference plus its
            // actual points.
            if (includeShapes && LinkShapes != null)
            {
                int pointSize = Marshal.SizeOf(typeof(PointD));
                for (int i = 0; i < LinkCount; i++)
                {
                    if (LinkShapes[i] != null)
                        estimatedBytes += pointSize * LinkShapes[i].Length;
                    estimatedBytes += IntPtr.Size;
                }
            }
            else
            {
                // Without includeShapes, every shape slot is assumed to hold three points. For
                // example, with 8-byte references and 16-byte points, 1000 slots add 1000 × (8 +
                // 48) = 56000 bytes.
                estimatedBytes += LinkShapes == null ? 0 : LinkShapes.Length * (IntPtr.Size + 3 * Marshal.SizeOf(typeof(PointD)));
            }
            return estimatedBytes;
        }

        /// <summary>
        /// Fills a NetworkStatistics object in one pass over links and one over nodes, skipping
        /// deleted entries. Link lengths, speed limits and node link counts are summed and checked
        /// for minimum and maximum, and the totals are then turned into averages.
        /// </summary>
        public NetworkStatistics ComputeStatistics()
        {
            NetworkStatistics statistics = new NetworkStatistics();

            double weightedSpeed = 0d;
            double totalLength = 0d;

            // The running minimum starts at the largest double and the running maximum at the
            // smallest, so the first live link sets both. The speed minimum starts at
            // ushort.MaxValue and the maximum at 0.
            statistics.Cost2 = double.MaxValue;
            statistics.Distance2 = double.MinValue;
            statistics.Port2 = ushort.MaxValue;
            statistics.SourcePort2 = 0;

            // Links per square kilometre of the bounds. Example: 5000 links over 10000 m × 5000 m,
            // which is 50 km², give 100.
            statistics.Threshold2 = LinkCount2 / (Bounds.GetWidth(Unit.Meter) * Bounds.GetHeight(Unit.Meter) / 1e+06);

            statistics.NodeCount = NodeCount2;
            statistics.LinkCount = LinkCount2;
            statistics.Depth = DeletedNodeCount2;
            statistics.Width = DeletedLinkCount2;

            // Link properties.
            for (int i = 0; i < LinkCount2; i++)
            {
                // Deleted links add nothing to any total or extreme.
                LinkState state = GetLinkState(i);
                if (state != LinkState.Deleted)
                {
                    double length = GetLinkLength(i);
                    totalLength += length;

                    // Cost2 and Rank2 hold the shortest length and its link index; Distance2 and
                    // Level2 hold the longest.
                    if (length < statistics.Cost2)
                    {
                        statistics.Cost2 = length;
                        statistics.Rank2 = i;
                    }
                    if (length > statistics.Distance2)
                    {
                        statistics.Distance2 = length;
                        statistics.Level2 = i;
                    }

                    // Speeds are read only when weights exist. Each speed is also weighted by link
                    // length for the mean computed after the loops.
                    if (HasWeights)
                    {
                        ushort speed = GetSpeedLimit(i);
                        if (speed < statistics.Port2)
                            statistics.Port2 = speed;

                        if (speed > statistics.SourcePort2)
                            statistics.SourcePort2 = speed;

                        weightedSpeed += speed * length;
                    }

                    // Height2 counts the links that are one-way in either direction.
                    if (state == LinkState.OneWayFromTo
                        || state == LinkState.OneWayToFrom)
                        statistics.Height2 = statistics.Height2 + 1;
                }
            }

            // Node properties.
            for (int i = 0; i < NodeCount; i++)
            {
                // Total2 counts nodes with more than two links, Capacity2 keeps the highest link
                // count, and Ratio2 first collects the sum of link counts.
                if (GetNodeState(i) != NodeState.Deleted)
                {
                    int linkCount = GetNodeLinkCount(i);
                    if (linkCount > 2)
                        statistics.Total2 = statistics.Total2 + 1;

                    if (linkCount > statistics.Capacity2)
                        statistics.Capacity2 = linkCount;

                    statistics.Ratio2 = statistics.Ratio2 + linkCount;
                }
            }

            // The summed link counts become the mean per live node, and Weight2 becomes the mean
            // length per live link.
            statistics.Ratio2 = statistics.Ratio2 / (NodeCount - DeletedNodeCount2);
            statistics.Latency2 = totalLength;
            statistics.Weight2 = totalLength / (LinkCount2 - DeletedLinkCount2);

            // Score2 is the length-weighted mean speed. Example: 2 km at 50 and 1 km at 80 give
            // (100 + 80) / 3 = 60.
            if (HasWeights)
            {
                statistics.Score2 = weightedSpeed / totalLength;
            }
            else
            {
                // Without weights the speed fields and score are reported as 0, replacing the
                // start values set earlier.
                statistics.Port2 = 0;
                statistics.SourcePort2 = 0;
                statistics.Score2 = 0d;
            }

            return statistics;
        }

        /// <summary>
        /// Returns kilometres of road per unit of the given area. A link counts when its start node
        /// is among the given nodes.
        /// </summary>
        private double MeasureRoadLength(int[] nodes, int nodeCount, double area)
        {
            // Lengths are converted from ElevationUnit to kilometres before summing.
            double totalLength = 0d;
            for (int i = 0; i < nodeCount; i++)
            {
                // A link whose start node is not in the list is not counted, even if its end node
                // is.
                for (int j = 0; j < GetNodeLinkCount(nodes[i]); j++)
                {
                    int link = GetNodeLinkId(nodes[i], j);
                    // Count every link only once, from its start node.
                    if (GetStartNode(link) == nodes[i])
                        totalLength += calculator.ConvertDistance(GetLinkLength(link), ElevationUnit, Unit.Kilometer);
                }
            }
            // The sum is divided by the area the caller gives, so the result is kilometres of road
            // per area unit.
            return totalLength / area;
        }

        /// <summary>
        /// Estimates road kilometres per square kilometre inside a rectangle. With
        /// correctForCoverage, the figure is scaled up by how little of the rectangle holds any
        /// nodes.
        /// </summary>
        public double EstimateCoveredArea(double minX, double minY, double maxX, double maxY, bool correctForCoverage)
        {
            // Width is measured along the horizontal centre line and height along the vertical
            // one, both converted to kilometres, so width × height is the area in km².
            double width = calculator.ConvertDistance(calculator.GetPlanarDistance(minX, (minY + maxY) / 2d, maxX, (minY + maxY) / 2d), ElevationUnit, Unit.Kilometer);
            double height = calculator.ConvertDistance(calculator.GetPlanarDistance((minX + maxX) / 2d, minY, (minX + maxX) / 2d, maxY), ElevationUnit, Unit.Kilometer);
            // The node buffer is passed by ref to GetObjects, which returns how many entries are
            // valid.
            int[] nodes = new int[100000];
            int nodeCount = bounds.GetObjects(ref nodes, minX, minY, maxX, maxY);
            // Density counts links that start at nodes inside the rectangle.
            double density = MeasureRoadLength(nodes, nodeCount, width * height);

            if (correctForCoverage && density > 0d)
            {
                // The coverage grid has three cells per kilometre of the mean side, limited to
                // 10..100 per side. Example: 20 km × 10 km gives 3 × 30 / 2 = 45; a 2 km square
                // gives 6, raised to 10.
                int cells = Math.Max(10, Math.Min(100, (int)(3d * (width + height) / 2d)));
                double stepX = (maxX - minX) / cells;
                double stepY = (maxY - minY) / cells;
                bool[,] occupied = new bool[cells, cells];
                for (int column = 0; column < cells; column++)
                {
                    for (int row = 0; row < cells; row++)
                    {
                        // A cell is occupied when the index reports any object inside it.
                        if (bounds.HasObjects(minX + column * stepX, minY + row * stepY, minX + (column + 1) * stepX, minY + (row + 1) * stepY))
                            occupied[column, row] = true;
                    }
                }

                double coverage = 0d;
                for (int column = 0; column < cells; column++)
                {
                    for (int row = 0; row < cells; row++)
                    {
                        if (occupied[column, row])
                        {
                            // Each occupied cell counts one half, and another half if all four
                            // neighbours are occupied too. Cells on the grid border never get the
                            // second half.
                            coverage += 0.5;
                            if (column > 0 && occupied[column - 1, row] && row > 0 && occupied[column, row - 1]
                                && column < cells - 1 && occupied[column + 1, row] && row < cells - 1 && occupied[column, row + 1])
                                coverage += 0.5;
                        }
                    }
                }
                // Density is scaled by the total number of cells over the coverage. Example: 10 ×
                // 10 cells with 40 occupied, 10 of them fully surrounded, give coverage 25 and a
                // factor of 100 / 25 = 4. The density > 0 check means at least one node was found,
                // so coverage is not zero in that case.
                density *= cells * cells / coverage;
            }
            return density;
        }

        /// <summary>
        /// Like EstimateCoveredArea, but for a circle around (x, y). Density is road kilometres per
        /// km² of the circle, and the coverage grid only counts cells inside the circle.
        /// </summary>
        public double EstimateReachableArea(double x, double y, double radius, bool correctForCoverage)
        {
            int[] nodes = new int[100000];
            // The node query uses the radius in map units; it is then measured east of the centre
            // and converted to kilometres.
            int nodeCount = bounds.GetObjects(ref nodes, x, y, radius);
            radius = calculator.ConvertDistance(calculator.GetPlanarDistance(x, y, x + radius, y), ElevationUnit, Unit.Kilometer);
            // The area is π r² with r in kilometres.
            double density = MeasureRoadLength(nodes, nodeCount, Math.PI * radius * radius);

            if (correctForCoverage && density > 0d)
            {
                double left, bottom, right, top;
                // For latitude and longitude the box corner is found by offsetting north-east by
                // the radius and mirroring that offset to the south-west.
                if (LengthUnit == Unit.LatLong)
                {
                    double east, north;
                    double offsetDistance = calculator.ConvertDistance(radius, Unit.Kilometer, ElevationUnit);
                    // The radius is converted back from kilometres to ElevationUnit before the
                    // offset is computed.
                    calculator.GetOffsetCoordinates(x, y, offsetDistance, offsetDistance, out east, out north);
                    left = x - (east - x);
                    bottom = y - (north - y);
                    right = east;
                    top = north;
                }
                else
                {
                    // radius is in kilometres by now.
                    double offset = calculator.ConvertDistance(radius, Unit.Kilometer, LengthUnit);
                    // For other units the box is a square with the converted offset on each side
                    // of the centre.
                    left = x - offset;
                    bottom = y - offset;
                    right = x + offset;
                    top = y + offset;
                }

                int cellsInCircle = 0;
                // Grid cells per side are three per kilometre of radius, limited to 10..100.
                // Example: a 5 km radius gives 15.
                int cells = Math.Max(10, Math.Min(100, (int)(radius * 3d)));
                double coverage = 0d;
                double stepX = (right - left) / cells;
                double stepY = (top - bottom) / cells;
                bool[,] occupied = new bool[cells, cells];
                for (int column = 0; column < cells; column++)
                {
                    for (int row = 0; row < cells; row++)
                    {
                        // The centre is cells / 2 with integer division, and a cell is inside the
                        // circle when its index distance from the centre is at most that value.
                        // With 15 cells, the centre is 7 and cells up to 7 steps away count.
                        if (Math.Sqrt((column - cells / 2) * (column - cells / 2) + (row - cells / 2) * (row - cells / 2)) <= cells / 2)
                        {
                            if (bounds.HasObjects(left + column * stepX, bottom + row * stepY, left + (column + 1) * stepX, bottom + (row + 1) * stepY))
                                occupied[column, row] = true;
                            // Cells inside the circle are counted whether or not they are
                            // occupied, and only those cells are checked against the index.
                            cellsInCircle++;
                        }
                    }
                }

                for (int column = 0; column < cells; column++)
                {
                    for (int row = 0; row < cells; row++)
                    {
                        if (occupied[column, row])
                        {
                            coverage += 0.5;
                            if (column > 0 && occupied[column - 1, row] && row > 0 && occupied[column, row - 1]
                                && column < cells - 1 && occupied[column + 1, row] && row < cells - 1 && occupied[column, row + 1])
                                coverage += 0.5;
                        }
                    }
                }
                // Density is scaled by cells inside the circle over the coverage. Example: 150
                // cells inside and coverage 50 give a factor of 3.
                density *= cellsInCircle / coverage;
            }
            return density;
        }

        /// <summary>
        /// Returns the first column descriptor whose Stage matches, under the read lock, and throws
        /// if none matches.
        /// </summary>
        private ColumnDescriptor FindStorageEntry(ColumnKind kind)
        {
            rwLock.EnterReadLock();
            try
            {
                for (int i = 0; i < columnDescriptors.Length; i++)
                {
                    if (columnDescriptors[i].Stage == kind)
                        return columnDescriptors[i];
                }
                // Reached only when no descriptor has the requested kind.
                throw new InvalidOperationRouteException(StringTable.GetEntry730());
            }
            finally
            {
                rwLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Drops one optional data section from memory. Adjacency, node and link sections are
        /// refused because the graph's structure depends on them.
        /// </summary>
        public void ClearStorageSection(ColumnKind kind)
        {
            rwLock.EnterWriteLock(false);
            try
            {
                // The check runs before the switch, so a refused kind changes nothing.
                if (kind == ColumnKind.Adjacency)
                    throw new InvalidOperationRouteException(StringTable.GetEntry731() + kind.ToString() + StringTable.GetEntry732());
                if (kind == ColumnKind.Nodes || kind == ColumnKind.Links)
                    throw new InvalidOperationRouteException(StringTable.GetEntry733() + kind.ToString() + StringTable.GetEntry732());

                switch (kind)
                {
                    case ColumnKind.LinkBits:
                        LinkBits = null;
                        break;
                    case ColumnKind.LinkRoadTypes:
                        LinkRoadTypes = null;
                        break;
                    case ColumnKind.LinkData:
                        ExtraLinkData = null;
                        break;
                    case ColumnKind.LinkShapes:
                        LinkShapes = null;
                        break;
                    case ColumnKind.LinkNames:
                        // Clearing names replaces the name table with an empty one as well as
                        // dropping the per-link name slots.
                        linkNameTable = new CharArrayTable();
                        LinkNames = null;
                        break;
                    case ColumnKind.RoadTypes:
                        roadTypes = null;
                        break;
                    case ColumnKind.NodeFlags:
                        NodeFlags = null;
                        break;
                    // The X and Y coordinates are cleared together, whichever of the two kinds is
                    // given.
                    case ColumnKind.NodeX:
                    case ColumnKind.NodeY:
                        NodeX = null;
                        NodeY = null;
                        break;
                    case ColumnKind.NodeCosts:
                        NodeCosts = null;
                        break;
                    case ColumnKind.NodeData:
                        ExtraNodeData = null;
                        break;
                    default:
                        // Any kind without a case here throws, after the lock was taken; the
                        // finally block still releases it.
                        throw new InvalidOperationRouteException(StringTable.GetEntry734() + kind.ToString());
                }

                // Memory use is checked again after the section is released.
                CheckMemoryUsage(true);
            }
            finally
            {
                rwLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Creates or overwrites the file and writes the storage description to it as XML.
        /// </summary>
        public void SaveToFile(string fileName)
        {
            rwLock.EnterWriteLock(false);
            try
            {
                // SaveStorageInfo closes the stream itself, and the using block then disposes it
                // again.
                using (Stream stream = File.Open(fileName, FileMode.Create))
                {
                    SaveStorageInfo(stream);
                }
            }
            finally
            {
                rwLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Serializes the storage description as XML into the given stream and then closes the
        /// stream, so the caller cannot keep using it.
        /// </summary>
        public void SaveStorageInfo(Stream stream)
        {
            rwLock.EnterWriteLock(false);
            try
            {
                // The description written is the current Storage value, which is also stored into
                // storageInfo.
                storageInfo = Storage;
                // In divided mode the description reports zero nodes and links, since the data is
                // held in cell files. SaveNetwork records the real totals in loaderSettings.
                if (loaderSettings != null && loaderSettings.IsDivided)
                {
                    storageInfo.NrNodes = 0;
                    storageInfo.NrLinks = 0;
                }

                XmlSerializer serializer = new XmlSerializer(typeof(StorageInfo));
                serializer.Serialize(stream, storageInfo);
            }
            finally
            {
                // The stream is closed even when serialization fails.
                if (stream != null)
                    stream.Close();

                rwLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Writes road types to a newly created or overwritten file through SaveRoadTypes.
        /// </summary>
        private void SaveRoadTypesToFile(string fileName)
        {
            rwLock.EnterWriteLock(false);
            try
            {
                using (Stream stream = File.Open(fileName, FileMode.Create))
                {
                    // SaveRoadTypes closes the writer, which also closes this stream before the
                    // using block ends.
                    SaveRoadTypes(new BinaryWriter(stream));
                }
            }
            finally
            {
                rwLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Serializes the road types as XML into the writer's underlying stream, then closes the
        /// writer.
        /// </summary>
        private void SaveRoadTypes(BinaryWriter writer)
        {
            rwLock.EnterWriteLock(false);
            try
            {
                // The serializer is built for the runtime type of roadTypes, so a derived type is
                // written with its own members.
                XmlSerializer serializer = new XmlSerializer(roadTypes.GetType());

                serializer.Serialize(writer.BaseStream, roadTypes);
            }
            finally
            {
                // The writer is closed even when serialization fails.
                if (writer != null)
                    writer.Close();
                rwLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Writes the whole network under directory with the given name. A divided network is
        /// written as a storage description, a road type file and one sub-network per loader cell.
        /// Any other network is written as a description plus one file per enabled section, or one
        /// compact file. Progress is reported from 0 to 1.
        /// </summary>
        public void SaveNetwork(string directory, string name)
        {
            BinaryWriter binWriter = null;
            rwLock.EnterWriteLock(false);

            try
            {
                // The start event reports progress 0. The finally block raises the end event for
                // every path, including the divided one and failures.
                if (progressReporter != null)
                    progressReporter.RaiseEvent(this, StringTable.GetEntry735(), 0d, false, null);

                // The directory gets the table's separator string appended when it does not end
                // with it, so file names can be added directly.
                if (!directory.EndsWith(StringTable.GetEntry736()))
                    directory += StringTable.GetEntry736();

                string fullPath = directory + name;
                Storage.Name = name;

                // Divided saving needs a grid of positive width and height, or it throws before
                // writing anything.
                if (loaderSettings != null && loaderSettings.IsDivided)
                {
                    if (loaderSettings.GridHeight <= 0 || loaderSettings.GridWidth <= 0)
                        throw new InvalidOperationRouteException(StringTable.GetEntry737());

                    // When no data directory is set, or it trims to the table string, it defaults
                    // to a folder under directory named by FormatCellFileName.
                    if (loaderSettings.DataDirectory == null || loaderSettings.DataDirectory.Trim() == StringTable.GetString113())
                        loaderSettings.DataDirectory = directory + FormatCellFileName(name);

                    if (!loaderSettings.DataDirectory.EndsWith(StringTable.GetEntry736()))
                        loaderSettings.DataDirectory += StringTable.GetEntry736();

                    // Change working folder.
                    string oldPath = Directory.GetCurrentDirectory();
                    // The working folder is switched to directory so a relative data directory
                    // resolves there. It is switched back only after all cells are written.
                    Directory.SetCurrentDirectory(directory);

                    if (!Directory.Exists(loaderSettings.DataDirectory))
                        Directory.CreateDirectory(loaderSettings.DataDirectory);

                    // Because the network is divided, the actual data is saved in the cells.
                    loaderSettings.TotalNrNodes = NodeCount;
                    // The real node and link totals go into loaderSettings, since the description
                    // itself reports zero in this mode.
                    loaderSettings.TotalNrLinks = LinkCount;

                    // Every link's Lanes is set to -1 and flags are dropped before writing.
                    for (int i = 0; i < LinkCount; i++)
                        Links[i].Lanes = -1;
                    hasFlags = false;

                    // While IsDivided is still true, SaveToFile writes the description with zero
                    // counts.
                    SaveToFile(fullPath + StringTable.CachedString451());

                    // The loader cells built here supply the rectangle and file name for each
                    // sub-network below.
                    loaderCells = BuildLoaderCells();

                    // Road types, when present, are written to their own section file named by the
                    // descriptor's label.
                    if (roadTypes != null)
                    {
                        ColumnDescriptor roadTypeEntry = FindStorageEntry(ColumnKind.RoadTypes);
                        WriteSectionFile(ColumnKind.RoadTypes, fullPath + roadTypeEntry.Label);
                    }

                    // IsDivided is off while the cells are cut and saved, and finally sets it back
                    // to true even if a cell fails.
                    loaderSettings.IsDivided = false;
                    try
                    {
                        for (int x = 0; x < loaderSettings.GridWidth; x++)
                        {
                            for (int y = 0; y < loaderSettings.GridHeight; y++)
                            {
                                // Each cell becomes a sub-network over its rectangle, with end
                                // nodes kept, cut from this graph under its read lock.
                                RoadGraph cellGraph = CreateSubNetwork(loaderCells[x, y].XMin, loaderCells[x, y].YMin,
                                    loaderCells[x, y].XMax, loaderCells[x, y].YMax, true);

                                // Cells without nodes produce no files.
                                if (cellGraph.NodeCount > 0)
                                {
                                    cellGraph.RoadClasses = null;
                                    // Each cell drops road classes and flags and writes under the
                                    // data directory with the cell's name. Whether it has external
                                    // data follows SavePartsPacked.
                                    cellGraph.HasExternalData = loaderSettings.SavePartsPacked;
                                    cellGraph.hasFlags = false;
                                    cellGraph.SaveNetwork(loaderSettings.DataDirectory, loaderCells[x, y].Name);
                                }
                            }

                            // Progress moves forward once per grid column: after column x, it is
                            // (x + 1) / GridWidth.
                            if (progressReporter != null)
                                progressReporter.RaiseEvent(this, StringTable.GetEntry735(), (double)(x + 1) / loaderSettings.GridWidth, false, null);
                        }
                    }
                    finally
                    {
                        loaderSettings.IsDivided = true;
                    }

                    // Change working folder back.
                    Directory.SetCurrentDirectory(oldPath);

                    return;
                }

                // Non-divided saving starts with the storage description file.
                SaveToFile(fullPath + StringTable.CachedString451());

                // A compact network writes its enabled sections into one shared binary file, which
                // is closed in finally.
                if (compactFile)
                    binWriter = new BinaryWriter(File.Open(fullPath + StringTable.GetEntry738(), FileMode.Create));

                for (int i = 0; i < columnDescriptors.Length; i++)
                {
                    ColumnDescriptor descriptor = columnDescriptors[i];
                    // A section is written when it has no controlling property name, or when that
                    // property's flag is set in storageInfo.
                    if (descriptor.PropertyName == null || descriptor.ReadPropertyFlag(storageInfo))
                    {
                        // Node and link extra data are not written by this class. They are passed
                        // as object arrays, one entry per node or per link, to the matching
                        // handler, and are skipped when the handler or the data is missing.
                        if (descriptor.Stage == ColumnKind.NodeData)
                        {
                            if (GetNodeDataHandler() != null && ExtraNodeData != null)
                            {
                                object[] nodeValues = new object[NodeCount];
                                for (int j = 0; j < NodeCount; j++)
                                    nodeValues[j] = ExtraNodeData[j];
                                GetNodeDataHandler().Invoke(directory, name, nodeValues);
                            }
                        }
                        else if (descriptor.Stage == ColumnKind.LinkData)
                        {
                            if (GetLinkDataHandler() != null && ExtraLinkData != null)
                            {
                                object[] linkValues = new object[LinkCount];
                                for (int j = 0; j < LinkCount; j++)
                                    linkValues[j] = ExtraLinkData[j];
                                GetLinkDataHandler().Invoke(directory, name, linkValues);
                            }
                        }
                        else if (compactFile && descriptor.Enabled)
                        {
                            // In compact mode each enabled section is appended to the shared
                            // writer in descriptor order.
                            WriteSection(descriptor.Stage, binWriter);
                        }
                        else
                        {
                            // Otherwise each section goes to its own file, named by the full path
                            // plus the descriptor's label.
                            WriteSectionFile(descriptor.Stage, fullPath + descriptor.Label);
                        }
                    }

                    // Progress rises by one step for each descriptor, whether or not it was
                    // written.
                    if (progressReporter != null)
                        progressReporter.RaiseEvent(this, StringTable.GetEntry735(), (double)(i + 1) / columnDescriptors.Length, false, null);
                }
            }
            finally
            {
                // The end event reports progress 1 with its completion flag set.
                if (progressReporter != null)
                    progressReporter.RaiseEvent(this, StringTable.GetEntry735(), 1d, true, null);

                // The compact writer, if one was opened, is closed before the lock is released.
                if (binWriter != null)
                    binWriter.Close();
                rwLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Opens the file read-only and reads the storage description through ReadStorageInfo,
        /// which also updates this graph's file settings.
        /// </summary>
        public StorageInfo LoadStorageInfo(string fileName)
        {
            rwLock.EnterWriteLock(false);
            try
            {
                using (Stream stream = File.Open(fileName, FileMode.Open, FileAccess.Read))
                {
                    return ReadStorageInfo(stream);
                }
            }
            finally
            {
                rwLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Deserializes a storage description from XML and takes its compact-file setting and
        /// loader settings into this graph. The write lock is needed because these fields are
        /// assigned.
        /// </summary>
        public StorageInfo ReadStorageInfo(Stream stream)
        {
            rwLock.EnterWriteLock(false);
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(StorageInfo));

                StorageInfo loadedInfo = (StorageInfo)serializer.Deserialize(stream);

                // A description whose version number is below the required one throws before any
                // field of this graph is changed.
                if (loadedInfo.Version.VersionNumber < StorageFileVersion.GetRequiredVersion())
                    throw new InvalidOperationRouteException(StringTable.GetEntry739());

                // From here on, later saves and loads use the file layout and divided-loading
                // settings recorded in the file.
                compactFile = loadedInfo.CompactNetworkFile;

                loaderSettings = loadedInfo.DynamicLoader;

                return loadedInfo;
            }
            finally
            {
                rwLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Opens the file read-only and deserializes road types through ReadRoadTypes under the
        /// write lock.
        /// </summary>
        private RoadTypes LoadRoadTypes(string fileName)
        {
            rwLock.EnterWriteLock(false);
            try
            {
                using (Stream stream = File.Open(fileName, FileMode.Open, FileAccess.Read))
                {
                    return ReadRoadTypes(stream);
                }
            }
            finally
            {
                rwLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Deserializes road types from XML without taking the lock itself.
        /// </summary>
        private RoadTypes ReadRoadTypes(Stream stream)
        {
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(RoadTypes));
                return (RoadTypes)serializer.Deserialize(stream);
            }
            finally
            {
                // The stream is closed whether or not deserialization succeeds.
                if (stream != null)
                    stream.Close();
            }
        }
    }
}
