/*
 * Keeps the road graph's parallel node and link arrays, its per-node adjacency lists and the
 * managed heap in step. Each node stores its link count in Marker and its first links in Row,
 * Column and Section. When a node has exactly four links, Index holds the fourth one; with five or
 * more, Index points into AdjacencyPool, where the remaining links sit as one contiguous block of
 * Marker - 3 entries. Removal, compaction, appending and resizing keep the optional per-node and
 * per-link arrays, which are null when unused, aligned with Nodes and Links, and each resize hands
 * the old array to the collection policy. Compaction runs purge, renumbering, pool rebuild,
 * optional trimming and validation in that order.
 */
using System;
using Resources;
using RenroRo.Network;
using RenroRo.Shared;

namespace App.Routing
{
    internal sealed partial class RoadGraph
    {
        /// <summary>
        /// Detaches linkIndex from nodeIndex's list and, when removeFromOtherEnd is set, from the
        /// link's other endpoint too. The switch on the current count picks the layout. Up to four
        /// links, all are inline: later inline slots move up one place and the last used one
        /// becomes -1. At five, both pool entries are pulled inline and freed. Above five, the list
        /// stays pooled and the block shrinks by one. A link that is not found throws before Marker
        /// changes.
        /// </summary>
        private void RemoveLinkFromNode(int linkIndex, int nodeIndex, bool removeFromOtherEnd)
        {
            rwLock.EnterWriteLock(false);
            try
            {
                CheckNodeAndLinkIndex(nodeIndex, linkIndex);
                // Worked out before anything changes, so the call for the other end below knows
                // which node to search.
                int otherNode = nodeIndex == Links[linkIndex].FromNode ? Links[linkIndex].ToNode : Links[linkIndex].FromNode;
                // Marker is a byte holding the link count. Zero means there is nothing to remove,
                // so that case throws.
                byte linkCount = Nodes[nodeIndex].Marker;
                switch (linkCount)
                {
                    case 0:
                        throw new InvalidOperationRouteException(StringTable.CachedString666() + linkIndex + StringTable.CachedString667() + nodeIndex);
                    case 1:
                        // With one link only Row is in use. The slot keeps its old value, and only
                        // Marker drops to zero.
                        if (Nodes[nodeIndex].Row != linkIndex)
                        {
                            throw new InvalidOperationRouteException(StringTable.CachedString666() + linkIndex + StringTable.CachedString667() + nodeIndex);
                        }
                        break;
                    case 2:
                        // Removing Row moves Column up into it, while removing Column needs no
                        // shift. Either way Column is then freed as -1.
                        if (Nodes[nodeIndex].Row == linkIndex)
                        {
                            Nodes[nodeIndex].Row = Nodes[nodeIndex].Column;
                        }
                        else if (Nodes[nodeIndex].Column != linkIndex)
                        {
                            throw new InvalidOperationRouteException(StringTable.CachedString666() + linkIndex + StringTable.CachedString667() + nodeIndex);
                        }
                        Nodes[nodeIndex].Column = -1;
                        break;
                    case 3:
                        // Same pattern with three slots: everything after the removed slot moves
                        // up one place, and Section is freed.
                        if (Nodes[nodeIndex].Row == linkIndex)
                        {
                            Nodes[nodeIndex].Row = Nodes[nodeIndex].Column;
                            Nodes[nodeIndex].Column = Nodes[nodeIndex].Section;
                        }
                        else if (Nodes[nodeIndex].Column == linkIndex)
                        {
                            Nodes[nodeIndex].Column = Nodes[nodeIndex].Section;
                        }
                        else if (Nodes[nodeIndex].Section != linkIndex)
                        {
                            throw new InvalidOperationRouteException(StringTable.CachedString666() + linkIndex + StringTable.CachedString667() + nodeIndex);
                        }
                        Nodes[nodeIndex].Section = -1;
                        break;
                    // Only at this count does Index hold a link id directly instead of a pool
                    // offset.
                    case 4:
                        if (Nodes[nodeIndex].Row == linkIndex)
                        {
                            Nodes[nodeIndex].Row = Nodes[nodeIndex].Column;
                            Nodes[nodeIndex].Column = Nodes[nodeIndex].Section;
                            Nodes[nodeIndex].Section = Nodes[nodeIndex].Index;
                        }
                        else if (Nodes[nodeIndex].Column == linkIndex)
                        {
                            Nodes[nodeIndex].Column = Nodes[nodeIndex].Section;
                            Nodes[nodeIndex].Section = Nodes[nodeIndex].Index;
                        }
                        else if (Nodes[nodeIndex].Section == linkIndex)
                        {
                            Nodes[nodeIndex].Section = Nodes[nodeIndex].Index;
                        }
                        else if (Nodes[nodeIndex].Index != linkIndex)
                        {
                            throw new InvalidOperationRouteException(StringTable.CachedString666() + linkIndex + StringTable.CachedString667() + nodeIndex);
                        }
                        Nodes[nodeIndex].Index = -1;
                        break;
                    case 5:
                        // Here Index points at a two-entry pool block holding the fourth and fifth
                        // links. After removal four links remain, so both pool entries move inline
                        // and the block is released. Example: Row, Column, Section = 10, 11, 12
                        // and pool = 13, 14; removing 11 leaves 10, 12, 13, with 14 now stored in
                        // Index itself.
                        int poolIndex = Nodes[nodeIndex].Index;
                        int pooledFirst = AdjacencyPool[Nodes[nodeIndex].Index];
                        int pooledSecond = AdjacencyPool[Nodes[nodeIndex].Index + 1];
                        if (Nodes[nodeIndex].Row == linkIndex)
                        {
                            Nodes[nodeIndex].Row = Nodes[nodeIndex].Column;
                            Nodes[nodeIndex].Column = Nodes[nodeIndex].Section;
                            Nodes[nodeIndex].Section = pooledFirst;
                            Nodes[nodeIndex].Index = pooledSecond;
                        }
                        else if (Nodes[nodeIndex].Column == linkIndex)
                        {
                            Nodes[nodeIndex].Column = Nodes[nodeIndex].Section;
                            Nodes[nodeIndex].Section = pooledFirst;
                            Nodes[nodeIndex].Index = pooledSecond;
                        }
                        else if (Nodes[nodeIndex].Section == linkIndex)
                        {
                            Nodes[nodeIndex].Section = pooledFirst;
                            Nodes[nodeIndex].Index = pooledSecond;
                        }
                        else if (pooledFirst == linkIndex)
                        {
                            // Removing the first pooled link keeps the second one in Index.
                            Nodes[nodeIndex].Index = pooledSecond;
                        }
                        else if (pooledSecond == linkIndex)
                        {
                            // Removing the second pooled link keeps the first one in Index.
                            Nodes[nodeIndex].Index = pooledFirst;
                        }
                        else
                        {
                            throw new InvalidOperationRouteException(StringTable.CachedString666() + linkIndex + StringTable.CachedString667() + nodeIndex);
                        }
                        // Freed pool entries are set to -1 so that compaction, which counts only
                        // entries of zero or more, leaves no room for them in the rebuilt pool.
                        AdjacencyPool[poolIndex] = -1;
                        AdjacencyPool[poolIndex + 1] = -1;
                        break;
                    default:
                        // Six or more links: afterwards the list is still pooled, with Marker - 4
                        // entries. removedInline records whether the gap is in the inline slots
                        // and so must be filled from the first pool entry.
                        bool removedInline = true;
                        if (Nodes[nodeIndex].Row == linkIndex)
                        {
                            Nodes[nodeIndex].Row = Nodes[nodeIndex].Column;
                            Nodes[nodeIndex].Column = Nodes[nodeIndex].Section;
                        }
                        else if (Nodes[nodeIndex].Column == linkIndex)
                        {
                            Nodes[nodeIndex].Column = Nodes[nodeIndex].Section;
                        }
                        else if (Nodes[nodeIndex].Section != linkIndex)
                        {
                            removedInline = false;
                            int shift = 0;
                            // The bound is re-read on every pass. Once the link is found, shift
                            // becomes 1 and the bound drops by one; a link in the block's last slot
                            // has nothing after it to copy. Example: Marker 7 means four pool
                            // entries; removing the second one copies the third and fourth down one
                            // place.
                            for (int i = Nodes[nodeIndex].Index; i < Nodes[nodeIndex].Index + Nodes[nodeIndex].Marker - (3 + shift); i++)
                            {
                                if (AdjacencyPool[i] == linkIndex)
                                {
                                    shift = 1;
                                }
                                if (shift > 0 && i + shift < Nodes[nodeIndex].Index + Nodes[nodeIndex].Marker - 3)
                                {
                                    AdjacencyPool[i] = AdjacencyPool[i + shift];
                                }
                            }
                            // The link was in neither the inline slots nor the pool block.
                            if (shift == 0)
                            {
                                throw new InvalidOperationRouteException(StringTable.CachedString666() + linkIndex + StringTable.CachedString667() + nodeIndex);
                            }
                            // After the shift, the block's last entry is either a copy of its left
                            // neighbour or the removed link itself, so it is freed.
                            AdjacencyPool[Nodes[nodeIndex].Index + Nodes[nodeIndex].Marker - 4] = -1;
                        }
                        // Inline removal: the first pool entry moves into Section and the rest of
                        // the block slides down one place. Example with Marker 6 and pool 20, 21,
                        // 22: Section becomes 20, the block becomes 21, 22, and the third entry is
                        // freed.
                        if (removedInline)
                        {
                            Nodes[nodeIndex].Section = AdjacencyPool[Nodes[nodeIndex].Index];
                            for (int i = Nodes[nodeIndex].Index; i < Nodes[nodeIndex].Index + Nodes[nodeIndex].Marker - 4; i++)
                            {
                                AdjacencyPool[i] = AdjacencyPool[i + 1];
                            }
                            AdjacencyPool[Nodes[nodeIndex].Index + Nodes[nodeIndex].Marker - 4] = -1;
                        }
                        break;
                }
                // Lowered only after the layout change, because each branch above uses the old
                // count to locate the end of the block.
                Nodes[nodeIndex].Marker--;
                // The other endpoint is searched first, so if the link is already gone there the
                // call is skipped instead of throwing. The nested call passes false, which stops
                // the recursion after one hop.
                if (removeFromOtherEnd)
                {
                    for (int slot = 0; slot < Nodes[otherNode].Marker; slot++)
                    {
                        if (GetNodeLinkId(otherNode, slot) == linkIndex)
                        {
                            RemoveLinkFromNode(linkIndex, otherNode, false);
                            // Returning here still runs the finally below, so this call's lock
                            // entry is matched by an exit.
                            return;
                        }
                    }
                }
            }
            finally
            {
                rwLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Drops every deleted link from nodeIndex's list and from the far end of each such link.
        /// The method takes no lock of its own, but each RemoveLinkFromNode call takes the write
        /// lock.
        /// </summary>
        private void PurgeDeletedLinks(int nodeIndex)
        {
            CheckNodeIndex(nodeIndex);
            for (int slot = 0; slot < Nodes[nodeIndex].Marker; slot++)
            {
                int linkIndex = GetNodeLinkId(nodeIndex, slot);
                if (Links[linkIndex].LinkStatus == LinkState.Deleted)
                {
                    RemoveLinkFromNode(linkIndex, nodeIndex, true);
                    // Removal moves later links down into this slot and lowers Marker, so the same
                    // slot is read again.
                    slot--;
                }
            }
        }

        /// <summary>
        /// Scans every active node linearly, using the calculator's distance to the point. With no
        /// active node it returns -1 and a distance of double.MaxValue. On a tie the lowest index
        /// wins, since only a strictly smaller distance replaces the best.
        /// </summary>
        public int FindNearestNode(double x, double y, out double distance)
        {
            double bestDistance = double.MaxValue;
            int bestNode = -1;
            for (int node = 0; node < NodeCount; node++)
            {
                if (IsNodeActive(node))
                {
                    double nodeDistance = calculator.GetDistanceToPoint(this, node, x, y);
                    if (nodeDistance < bestDistance)
                    {
                        bestDistance = nodeDistance;
                        bestNode = node;
                    }
                }
            }
            distance = bestDistance;
            return bestNode;
        }

        /// <summary>
        /// Treats the link's shape points as consecutive segments, where segment i runs from point
        /// i to point i + 1. It returns the segment with the smallest GetSquaredDistanceToSegment
        /// value, puts that value in distance and the closest point on the segment in nearestX and
        /// nearestY. With fewer than two points the loop never runs, so the result is -1,
        /// double.MaxValue and a zero point.
        /// </summary>
        internal int FindNearestSegment(double scaleRatio, int linkIndex, double x, double y, out double nearestX, out double nearestY, out double distance)
        {
            CheckLinkIndex(linkIndex);
            PointD[] points = GetLinkPoints(linkIndex);
            double segmentX, segmentY;
            double segmentDistance = 0d;
            nearestX = nearestY = 0d;
            int bestSegment = -1;
            distance = double.MaxValue;
            for (int segment = 0; segment < points.Length - 1; segment++)
            {
                segmentDistance = calculator.GetSquaredDistanceToSegment(scaleRatio, x, y, points[segment].X, points[segment].Y, points[segment + 1].X, points[segment + 1].Y, out segmentX, out segmentY);
                if (segmentDistance < distance)
                {
                    distance = segmentDistance;
                    nearestX = segmentX;
                    nearestY = segmentY;
                    bestSegment = segment;
                }
            }
            return bestSegment;
        }

        /// <summary>
        /// Finds the active link whose shape passes closest to (x, y), then reports how far along
        /// that link the closest point lies. Links are compared by the values FindNearestSegment
        /// returns. The returned distance is recomputed at the end with GetPlanarDistance. fraction
        /// is the path length from the link's first point to the nearest point, divided by the
        /// link's whole path length.
        /// </summary>
        public int FindNearestLocation(double x, double y, out double distance, out double fraction, out double nearestX, out double nearestY)
        {
            distance = double.MaxValue;
            int bestLink = -1;
            int bestSegment = -1;
            // Taken once at the query point and reused for every link, so all links are compared
            // on the same scale.
            double scaleRatio = calculator.GetScaleRatio(x, y);
            nearestX = nearestY = 0d;
            PointD[] points;
            double lengthBefore, lengthAfter;
            for (int link = 0; link < LinkCount; link++)
            {
                if (IsLinkActive(link))
                {
                    double linkX, linkY, linkDistance;
                    int segment = FindNearestSegment(scaleRatio, link, x, y, out linkX, out linkY, out linkDistance);
                    if (linkDistance < distance)
                    {
                        distance = linkDistance;
                        nearestX = linkX;
                        nearestY = linkY;
                        bestSegment = segment;
                        bestLink = link;
                    }
                }
            }
            // lengthBefore will hold the path from the link's first point to the nearest point,
            // and lengthAfter the path from the nearest point to the last point.
            points = GetLinkPoints(bestLink);
            lengthBefore = 0d;
            lengthAfter = 0d;
            lengthBefore += calculator.GetPlanarDistance(nearestX, nearestY, points[bestSegment].X, points[bestSegment].Y);
            lengthAfter += calculator.GetPlanarDistance(nearestX, nearestY, points[bestSegment + 1].X, points[bestSegment + 1].Y);
            // Adds the segments before the chosen one, walking back from point bestSegment to
            // point 0.
            for (int point = bestSegment; point > 0; point--)
            {
                lengthBefore += calculator.GetPlanarDistance(points[point].X, points[point].Y, points[point - 1].X, points[point - 1].Y);
            }
            // Adds the segments after the chosen one, starting at point bestSegment + 1.
            for (int point = bestSegment + 1; point < points.Length - 1; point++)
            {
                lengthAfter += calculator.GetPlanarDistance(points[point].X, points[point].Y, points[point + 1].X, points[point + 1].Y);
            }
            // Example with points (0,0), (10,0), (10,10), nearest point (10,5) on segment 1, and
            // planar distance taken as straight-line length: lengthBefore = 5 + 10 = 15,
            // lengthAfter = 5, so fraction = 0.75.
            fraction = lengthBefore / (lengthBefore + lengthAfter);
            // Replaces the comparison value with the planar distance between the query point and
            // the nearest point.
            distance = calculator.GetPlanarDistance(x, y, nearestX, nearestY);
            return bestLink;
        }

        /// <summary>
        /// Grows node and link storage to exact sizes, with headroom of 10000 nodes and 20000
        /// links. Storage is never shrunk here, because the capacity helpers act only when the
        /// request reaches the current capacity. Example: with node capacity 50000, a request for
        /// 45000 nodes asks for 55000 and grows storage to exactly 55000.
        /// </summary>
        public void ReserveCapacity(int nodes, int links)
        {
            rwLock.EnterWriteLock(false);
            try
            {
                EnsureNodeCapacity(nodes + 10000, true);
                EnsureLinkCapacity(links + 20000, true);
            }
            finally
            {
                rwLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Resizes every allocated array to the live counts, trimming spare room or growing as
        /// needed. It then sets NodeCapacity and LinkCapacity equal to the counts, which keeps
        /// ValidateIntegrity's length checks true. Optional arrays that are null stay null, and
        /// each resize hands the old array to CollectGarbageFor.
        /// </summary>
        public void SyncArrayLengths()
        {
            rwLock.EnterWriteLock(false);
            try
            {
                if (Nodes.Length != NodeCount)
                {
                    // Nodes and Links are read without a null check, so storage has to exist when
                    // this runs.
                    ResizeArray<NodeRecord>(ref Nodes, NodeCount);
                }
                if (NodeX != null && NodeX.Length != NodeCount)
                {
                    ResizeArray<double>(ref NodeX, NodeCount);
                }
                if (NodeY != null && NodeY.Length != NodeCount)
                {
                    ResizeArray<double>(ref NodeY, NodeCount);
                }
                if (NodeCosts != null && NodeCosts.Length != NodeCount)
                {
                    ResizeArray<double>(ref NodeCosts, NodeCount);
                }
                if (ExtraNodeData != null && ExtraNodeData.Length != NodeCount)
                {
                    ResizeArray<object>(ref ExtraNodeData, NodeCount);
                }
                if (NodeFlags != null && NodeFlags.Length != NodeCount)
                {
                    ResizeArray<int>(ref NodeFlags, NodeCount);
                }
                NodeCapacity = NodeCount;
                // The pool is only ever trimmed here, never grown. It keeps adjacencyPoolLength
                // entries.
                if (AdjacencyPool.Length > adjacencyPoolLength)
                {
                    ResizeArray<int>(ref AdjacencyPool, adjacencyPoolLength);
                }
                if (Links.Length != LinkCount)
                {
                    ResizeArray<LinkRecord>(ref Links, LinkCount);
                }
                if (ExtraLinkData != null && ExtraLinkData.Length != LinkCount)
                {
                    ResizeArray<object>(ref ExtraLinkData, LinkCount);
                }
                if (LinkNames != null && LinkNames.Length != LinkCount)
                {
                    ResizeArray<char[]>(ref LinkNames, LinkCount);
                }
                if (LinkShapes != null && LinkShapes.Length != LinkCount)
                {
                    ResizeArray<PointD[]>(ref LinkShapes, LinkCount);
                }
                if (LinkBits != null && LinkBits.Length != LinkCount)
                {
                    ResizeArray<int>(ref LinkBits, LinkCount);
                }
                if (LinkRoadTypes != null && LinkRoadTypes.Length != LinkCount)
                {
                    ResizeArray<BaseRoadType>(ref LinkRoadTypes, LinkCount);
                }
                LinkCapacity = LinkCount;
            }
            finally
            {
                rwLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Drops all storage and resets the counters, including the peak memory figure in
        /// peakMegabytes, then runs the memory check with collection enabled. Nodes and Links stay
        /// null until storage grows again.
        /// </summary>
        public void Clear()
        {
            rwLock.EnterWriteLock(false);
            try
            {
                Nodes = null;
                NodeX = null;
                NodeY = null;
                NodeCosts = null;
                ExtraNodeData = null;
                NodeFlags = null;
                AdjacencyPool = null;
                Links = null;
                ExtraLinkData = null;
                LinkNames = null;
                LinkShapes = null;
                LinkBits = null;
                LinkRoadTypes = null;
                hasAttributeData = hasFlags = hasExtraFlags = false;
                LinkCount = 0;
                NodeCount = 0;
                DeletedLinkCount = 0;
                DeletedNodeCount = 0;
                NodeCapacity = 0;
                LinkCapacity = 0;
                adjacencyPoolLength = 0;
                isLogging = false;
                if (changeLog != null)
                {
                    changeLog.Clear();
                }
                changeLog = null;
                if (linkNameTable != null)
                {
                    linkNameTable.Clear();
                }
                linkNameTable = null;
                roadTypes = null;
                // peakMegabytes is zeroed first, so the reading taken by CheckMemoryUsage becomes
                // the new peak.
                peakMegabytes = 0;
                CheckMemoryUsage(true);
            }
            finally
            {
                rwLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Called with an array that has just been replaced. It updates peakMegabytes, which holds
        /// the highest megabyte figure seen. Above the memoryLimitMegabytes limit it follows the tiered
        /// policy. Otherwise it collects the old array's generation only when that is generation 1
        /// or higher. Returns whether a collection was requested.
        /// </summary>
        internal bool CollectGarbageFor(object target)
        {
            // 1048576 is 1024 × 1024, so this is the heap size in whole megabytes, truncated.
            // GetTotalMemory(false) reads the size without forcing a collection.
            int usedMegabytes = (int)(GC.GetTotalMemory(false) / 1048576L);
            if (usedMegabytes > peakMegabytes)
            {
                peakMegabytes = usedMegabytes;
            }
            if (memoryLimitMegabytes > 0 && usedMegabytes > memoryLimitMegabytes)
            {
                return CollectGarbageIfOverLimit(usedMegabytes);
            }
            // A null target, for example when a resize created an array that did not exist before,
            // counts as generation 0 and triggers nothing.
            int generation = target == null ? 0 : GC.GetGeneration(target);
            if (generation >= 1)
            {
                // Collects that generation and all younger ones; Optimized mode lets the runtime
                // skip the collection. The size measured afterwards becomes the baseline for the
                // tenth-of-limit rule.
                GC.Collect(generation, GCCollectionMode.Optimized);
                memoryAfterCollect = (int)(GC.GetTotalMemory(false) / 1048576L);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Tiered collection against memoryLimitMegabytes, used as a limit in megabytes; zero or less turns it
        /// off. Nothing happens unless memory grew by at least a tenth of the limit since the last
        /// collection. Example with a limit of 1000 and 900 after the last collection: 950 does
        /// nothing, 1100 forces a generation 1 collection, 1600 requests an optimized generation 0
        /// collection and 2100 runs a full collection. With 600 after the last collection, 800
        /// requests an optimized generation 1 collection.
        /// </summary>
        private bool CollectGarbageIfOverLimit(int usedMegabytes)
        {
            if (usedMegabytes > peakMegabytes)
            {
                peakMegabytes = usedMegabytes;
            }
            if (memoryLimitMegabytes <= 0)
            {
                return false;
            }
            // The baseline is memoryAfterCollect, the size measured after the last collection made
            // here or in CollectGarbageFor.
            if (usedMegabytes - memoryAfterCollect < memoryLimitMegabytes / 10)
            {
                return false;
            }
            // The tiers are tested from largest to smallest, so only the highest tier reached
            // acts. GC.Collect() with no argument blocks and collects every generation.
            if (usedMegabytes > 2 * memoryLimitMegabytes)
            {
                GC.Collect();
                memoryAfterCollect = (int)(GC.GetTotalMemory(false) / 1048576L);
                return true;
            }
            if (usedMegabytes > (int)(1.5 * memoryLimitMegabytes))
            {
                GC.Collect(0, GCCollectionMode.Optimized);
                memoryAfterCollect = (int)(GC.GetTotalMemory(false) / 1048576L);
                return true;
            }
            if (usedMegabytes > memoryLimitMegabytes)
            {
                GC.Collect(1, GCCollectionMode.Forced);
                memoryAfterCollect = (int)(GC.GetTotalMemory(false) / 1048576L);
                return true;
            }
            // This tier is reached only through CheckMemoryUsage, because CollectGarbageFor calls
            // this method only when usage already exceeds the limit.
            if (usedMegabytes > (int)(0.75 * memoryLimitMegabytes))
            {
                GC.Collect(1, GCCollectionMode.Optimized);
                memoryAfterCollect = (int)(GC.GetTotalMemory(false) / 1048576L);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Array.Resize allocates an array of newSize, copies the overlapping elements and replaces
        /// the reference. A null array simply becomes a new one. The old array's generation then
        /// decides what CollectGarbageFor does.
        /// </summary>
        private void ResizeArray<T>(ref T[] array, int newSize)
        {
            object oldArray = array;
            Array.Resize<T>(ref array, newSize);
            CollectGarbageFor(oldArray);
        }

        /// <summary>
        /// Returns the current heap size in megabytes and raises peakMegabytes when needed. A
        /// collection can run only when collect is true and a positive limit is set. Even then it
        /// runs only past the tiers in CollectGarbageIfOverLimit.
        /// </summary>
        public int CheckMemoryUsage(bool collect)
        {
            int usedMegabytes = (int)(GC.GetTotalMemory(false) / 1048576L);
            if (usedMegabytes > peakMegabytes)
            {
                peakMegabytes = usedMegabytes;
            }
            if (collect && memoryLimitMegabytes > 0)
            {
                CollectGarbageIfOverLimit(usedMegabytes);
            }
            return usedMegabytes;
        }

        /// <summary>
        /// Closes a gap of count links at start by moving every later link and its optional
        /// per-link data down by count, then lowers LinkCount. Example: with LinkCount 10, start 2
        /// and count 3, links 5 to 9 move to 2 to 6 and LinkCount becomes 7. Adjacency lists are
        /// not touched, and the slots past the new count keep their old contents.
        /// </summary>
        private void RemoveLinkRange(int start, int count)
        {
            CheckLinkIndex(start);
            if (start + count > LinkCount || start < 0 || count < 0)
            {
                throw new InternalErrorRouteException(StringTable.CachedString668());
            }
            if (count == 0)
            {
                return;
            }
            int end = start + count;
            for (int i = end; i < LinkCount; i++)
            {
                Links[i - count] = Links[i];
            }
            if (ExtraLinkData != null)
            {
                for (int i = end; i < LinkCount; i++)
                {
                    ExtraLinkData[i - count] = ExtraLinkData[i];
                }
            }
            if (LinkNames != null)
            {
                for (int i = end; i < LinkCount; i++)
                {
                    LinkNames[i - count] = LinkNames[i];
                }
            }
            if (LinkShapes != null)
            {
                for (int i = end; i < LinkCount; i++)
                {
                    LinkShapes[i - count] = LinkShapes[i];
                }
            }
            if (LinkBits != null)
            {
                for (int i = end; i < LinkCount; i++)
                {
                    LinkBits[i - count] = LinkBits[i];
                }
            }
            if (LinkRoadTypes != null)
            {
                for (int i = end; i < LinkCount; i++)
                {
                    LinkRoadTypes[i - count] = LinkRoadTypes[i];
                }
            }
            LinkCount -= count;
        }

        /// <summary>
        /// Copies node source's record and each allocated per-node value onto target, leaving
        /// source as it was. The record's adjacency fields are copied unchanged, including a pool
        /// offset in Index. NodeY is copied under NodeX's null check, so the two are expected to be
        /// allocated together.
        /// </summary>
        private void CopyNode(int source, int target)
        {
            CheckNodeIndexes(source, target);
            Nodes[target] = Nodes[source];
            if (NodeX != null)
            {
                NodeX[target] = NodeX[source];
                NodeY[target] = NodeY[source];
            }
            if (NodeCosts != null)
            {
                NodeCosts[target] = NodeCosts[source];
            }
            if (ExtraNodeData != null)
            {
                ExtraNodeData[target] = ExtraNodeData[source];
            }
            if (NodeFlags != null)
            {
                NodeFlags[target] = NodeFlags[source];
            }
        }

        /// <summary>
        /// Copies link source's record and each allocated per-link value onto target. Array-valued
        /// entries such as names and shapes are copied by reference, so both indices share one
        /// array afterwards.
        /// </summary>
        private void CopyLink(int source, int target)
        {
            CheckLinkIndexes(source, target);
            Links[target] = Links[source];
            if (ExtraLinkData != null)
            {
                ExtraLinkData[target] = ExtraLinkData[source];
            }
            if (LinkNames != null)
            {
                LinkNames[target] = LinkNames[source];
            }
            if (LinkShapes != null)
            {
                LinkShapes[target] = LinkShapes[source];
            }
            if (LinkBits != null)
            {
                LinkBits[target] = LinkBits[source];
            }
            if (LinkRoadTypes != null)
            {
                LinkRoadTypes[target] = LinkRoadTypes[source];
            }
        }

        /// <summary>
        /// The node counterpart of RemoveLinkRange, shifting all per-node arrays in a single loop.
        /// Link endpoints are not renumbered, so they still hold the old node indices.
        /// </summary>
        private void RemoveNodeRange(int start, int count)
        {
            CheckNodeIndex(start);
            if (start + count > NodeCount || start < 0 || count < 0)
            {
                throw new InternalErrorRouteException(StringTable.CachedString669());
            }
            if (count == 0)
            {
                return;
            }
            for (int i = start + count; i < NodeCount; i++)
            {
                Nodes[i - count] = Nodes[i];
                if (NodeX != null)
                {
                    NodeX[i - count] = NodeX[i];
                    NodeY[i - count] = NodeY[i];
                }
                if (NodeCosts != null)
                {
                    NodeCosts[i - count] = NodeCosts[i];
                }
                if (ExtraNodeData != null)
                {
                    ExtraNodeData[i - count] = ExtraNodeData[i];
                }
                if (NodeFlags != null)
                {
                    NodeFlags[i - count] = NodeFlags[i];
                }
            }
            NodeCount -= count;
        }

        /// <summary>
        /// Copies count links from source, starting at sourceStart, into this graph at targetStart.
        /// Storage is grown first with the growth policy. Optional per-link arrays that source has
        /// and this graph lacks are then created at LinkCapacity, so their length matches Links.
        /// LinkCount is not changed, and endpoint node indices are copied as they are.
        /// </summary>
        private void AppendLinksFrom(RoadGraph source, int sourceStart, int targetStart, int count, bool copyNames)
        {
            EnsureLinkCapacity(targetStart + count, false);
            if (source.ExtraLinkData != null && ExtraLinkData == null)
            {
                ExtraLinkData = new object[LinkCapacity];
            }
            if (source.LinkNames != null && LinkNames == null)
            {
                // Created whenever source has names, even when copyNames is false; in that case
                // the new entries stay null.
                LinkNames = new char[LinkCapacity][];
            }
            if (source.LinkShapes != null && LinkShapes == null)
            {
                LinkShapes = new PointD[LinkCapacity][];
            }
            if (source.LinkBits != null && LinkBits == null)
            {
                LinkBits = new int[LinkCapacity];
            }
            if (source.LinkRoadTypes != null && LinkRoadTypes == null)
            {
                LinkRoadTypes = new BaseRoadType[LinkCapacity];
            }
            for (int i = 0; i < count; i++)
            {
                Links[targetStart + i] = source.Links[sourceStart + i];
            }
            if (source.ExtraLinkData != null)
            {
                for (int i = 0; i < count; i++)
                {
                    ExtraLinkData[targetStart + i] = source.ExtraLinkData[sourceStart + i];
                }
            }
            // The non-short-circuit & evaluates both sides, which for two bools gives the same
            // result as &&. Copied names are array references shared with source.
            if (source.LinkNames != null & copyNames)
            {
                for (int i = 0; i < count; i++)
                {
                    LinkNames[targetStart + i] = source.LinkNames[sourceStart + i];
                }
            }
            if (source.LinkShapes != null)
            {
                for (int i = 0; i < count; i++)
                {
                    LinkShapes[targetStart + i] = source.LinkShapes[sourceStart + i];
                }
            }
            if (source.LinkBits != null)
            {
                for (int i = 0; i < count; i++)
                {
                    LinkBits[targetStart + i] = source.LinkBits[sourceStart + i];
                }
            }
            if (source.LinkRoadTypes != null)
            {
                for (int i = 0; i < count; i++)
                {
                    LinkRoadTypes[targetStart + i] = source.LinkRoadTypes[sourceStart + i];
                }
            }
            // Applies the tiered memory policy once, after the bulk copy.
            CheckMemoryUsage(true);
        }

        /// <summary>
        /// The node counterpart of AppendLinksFrom. Node records are copied as they are, adjacency
        /// fields and pool offsets included, while AdjacencyPool itself is not touched. NodeCount
        /// is not changed.
        /// </summary>
        private void AppendNodesFrom(RoadGraph source, int sourceStart, int targetStart, int count)
        {
            EnsureNodeCapacity(targetStart + count, false);
            if (source.NodeX != null && NodeX == null)
            {
                NodeX = new double[NodeCapacity];
            }
            if (source.NodeY != null && NodeY == null)
            {
                NodeY = new double[NodeCapacity];
            }
            if (source.NodeCosts != null && NodeCosts == null)
            {
                NodeCosts = new double[NodeCapacity];
            }
            if (source.ExtraNodeData != null && ExtraNodeData == null)
            {
                ExtraNodeData = new object[NodeCapacity];
            }
            if (source.NodeFlags != null && NodeFlags == null)
            {
                NodeFlags = new int[NodeCapacity];
            }
            for (int i = 0; i < count; i++)
            {
                Nodes[targetStart + i] = source.Nodes[sourceStart + i];
            }
            if (source.NodeX != null)
            {
                for (int i = 0; i < count; i++)
                {
                    NodeX[targetStart + i] = source.NodeX[sourceStart + i];
                }
            }
            if (source.NodeY != null)
            {
                for (int i = 0; i < count; i++)
                {
                    NodeY[targetStart + i] = source.NodeY[sourceStart + i];
                }
            }
            if (source.NodeCosts != null)
            {
                for (int i = 0; i < count; i++)
                {
                    NodeCosts[targetStart + i] = source.NodeCosts[sourceStart + i];
                }
            }
            if (source.ExtraNodeData != null)
            {
                for (int i = 0; i < count; i++)
                {
                    ExtraNodeData[targetStart + i] = source.ExtraNodeData[sourceStart + i];
                }
            }
            if (source.NodeFlags != null)
            {
                for (int i = 0; i < count; i++)
                {
                    NodeFlags[targetStart + i] = source.NodeFlags[sourceStart + i];
                }
            }
            CheckMemoryUsage(true);
        }

        /// <summary>
        /// Checks the whole graph under the read lock and throws at the first breach. Each
        /// allocated array must match its capacity, and Nodes and Links must exist. For every node
        /// slot, the link id and both endpoints must be in range, the endpoints must differ and
        /// include this node, and a deleted node may hold only deleted links. The far node may have
        /// no -1 slot, no two slots may reach the same neighbour, and adjacency must hold both
        /// ways. Live links are checked next, and the deleted tallies must match the counters.
        /// </summary>
        public void ValidateIntegrity()
        {
            rwLock.EnterReadLock();
            try
            {
                int deletedNodes, deletedLinks;
                int[] neighbours;
                foreach (Array array in GetNodeArrays())
                {
                    if (array != null && array.Length != NodeCapacity)
                    {
                        throw new InternalErrorRouteException(StringTable.CachedString670() + array.Length);
                    }
                }
                foreach (Array array in GetLinkArrays())
                {
                    if (array != null && array.Length != LinkCapacity)
                    {
                        throw new InternalErrorRouteException(StringTable.CachedString670() + array.Length);
                    }
                }
                if (Nodes == null || Links == null)
                {
                    throw new InternalErrorRouteException(StringTable.CachedString671());
                }
                deletedNodes = 0;
                deletedLinks = 0;
                // Marker is a byte, so a node has at most 255 slots. The array is reused across
                // nodes without clearing; only entries below the current slot are read, and those
                // were written for the current node.
                neighbours = new int[255];
                for (int node = 0; node < NodeCount; node++)
                {
                    if (Nodes[node].NodeStatus == NodeState.Deleted)
                    {
                        deletedNodes++;
                    }
                    for (int slot = 0; slot < Nodes[node].Marker; slot++)
                    {
                        int link = GetNodeLinkId(node, slot);
                        if (link < 0 || link >= LinkCount)
                        {
                            throw new InternalErrorRouteException(StringTable.CachedString652() + node + StringTable.CachedString672() + slot + StringTable.CachedString673() + link);
                        }
                        int fromNode = Links[link].FromNode;
                        int toNode = Links[link].ToNode;
                        if (fromNode < 0 || fromNode >= NodeCount)
                        {
                            throw new InternalErrorRouteException(StringTable.CachedString666() + link + StringTable.CachedString674() + fromNode);
                        }
                        if (toNode < 0 || toNode >= NodeCount)
                        {
                            throw new InternalErrorRouteException(StringTable.CachedString666() + link + StringTable.CachedString675() + toNode);
                        }
                        if (fromNode == toNode)
                        {
                            throw new InternalErrorRouteException(StringTable.CachedString666() + link + StringTable.CachedString676());
                        }
                        if (fromNode != node && toNode != node)
                        {
                            throw new InternalErrorRouteException(StringTable.CachedString652() + node + StringTable.CachedString677() + link + StringTable.CachedString678());
                        }
                        if (Nodes[node].NodeStatus == NodeState.Deleted && Links[link].LinkStatus != LinkState.Deleted)
                        {
                            throw new InternalErrorRouteException(StringTable.CachedString652() + node + StringTable.CachedString679());
                        }
                        int otherNode = node == fromNode ? toNode : fromNode;
                        for (int otherSlot = 0; otherSlot < Nodes[otherNode].Marker; otherSlot++)
                        {
                            // Each far node's whole slot list is scanned for the -1 free marker.
                            if (GetNodeLinkId(otherNode, otherSlot) == -1)
                            {
                                throw new InternalErrorRouteException(StringTable.CachedString652() + otherNode + StringTable.CachedString680() + otherSlot);
                            }
                        }
                        for (int previous = 0; previous < slot; previous++)
                        {
                            if (otherNode == neighbours[previous])
                            {
                                throw new InternalErrorRouteException(StringTable.CachedString652() + node + StringTable.CachedString681() + otherNode);
                            }
                        }
                        neighbours[slot] = otherNode;
                        if (!AreNodesAdjacent(fromNode, toNode) || !AreNodesAdjacent(toNode, fromNode))
                        {
                            throw new InternalErrorRouteException(StringTable.CachedString682() + fromNode + StringTable.CachedString638() + toNode + StringTable.CachedString683());
                        }
                    }
                }
                for (int link = 0; link < LinkCount; link++)
                {
                    if (Links[link].LinkStatus == LinkState.Deleted)
                    {
                        deletedLinks++;
                    }
                    else
                    {
                        if (Nodes[Links[link].FromNode].NodeStatus == NodeState.Deleted || Nodes[Links[link].ToNode].NodeStatus == NodeState.Deleted)
                        {
                            throw new InternalErrorRouteException(StringTable.CachedString666() + link + StringTable.CachedString684());
                        }
                        if (Links[link].FromNode < 0 || Links[link].FromNode >= NodeCount)
                        {
                            throw new InternalErrorRouteException(StringTable.CachedString666() + link + StringTable.CachedString685() + Links[link].FromNode);
                        }
                        if (Links[link].ToNode < 0 || Links[link].ToNode >= NodeCount)
                        {
                            throw new InternalErrorRouteException(StringTable.CachedString666() + link + StringTable.CachedString686() + Links[link].ToNode);
                        }
                        if (Links[link].FromNode == Links[link].ToNode)
                        {
                            throw new InternalErrorRouteException(StringTable.CachedString666() + link + StringTable.CachedString687() + Links[link].FromNode);
                        }
                        // With attribute data present, a live link's Flags must be positive. Every
                        // live link also needs a positive Length.
                        if (hasAttributeData && Links[link].Flags <= 0)
                        {
                            throw new InternalErrorRouteException(StringTable.CachedString666() + link + StringTable.CachedString688() + Links[link].Flags);
                        }
                        if (Links[link].Length <= 0d)
                        {
                            throw new InternalErrorRouteException(StringTable.CachedString666() + link + StringTable.CachedString689() + Links[link].Length);
                        }
                    }
                }
                if (deletedNodes != DeletedNodeCount)
                {
                    throw new InternalErrorRouteException(StringTable.CachedString690() + deletedNodes + StringTable.CachedString691() + DeletedNodeCount + StringTable.CachedString692());
                }
                if (deletedLinks != DeletedLinkCount)
                {
                    throw new InternalErrorRouteException(StringTable.CachedString693() + deletedLinks + StringTable.CachedString691() + DeletedLinkCount + StringTable.CachedString694());
                }
                CheckMemoryUsage(true);
                return;
            }
            catch (Exception ex)
            {
                // Every failure, including this method's own exceptions, is rethrown wrapped with
                // a prefix, so the original message ends up inside the new one.
                throw new InternalErrorRouteException(StringTable.CachedString695() + ex.Message, ex);
            }
            finally
            {
                rwLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Compacts with array trimming and discards the index maps.
        /// </summary>
        public bool TryCompact()
        {
            int[] nodeMap, linkMap;
            return CompactCore(out nodeMap, out linkMap, true);
        }

        /// <summary>
        /// Runs the same compaction but returns the maps, so callers can renumber the indices they
        /// hold.
        /// </summary>
        public bool TryCompactWithMaps(out int[] nodeMap, out int[] linkMap)
        {
            return CompactCore(out nodeMap, out linkMap, true);
        }

        /// <summary>
        /// Removes deleted nodes and links and renumbers the survivors, keeping their relative
        /// order. nodeMap and linkMap give each old index its new one, with -1 for removed items.
        /// nodeMap stays null when no node was deleted, linkMap when nothing was. An empty graph
        /// returns false without raising any progress events.
        /// </summary>
        public bool CompactCore(out int[] nodeMap, out int[] linkMap, bool shrinkArrays)
        {
            // The whole compaction holds the write lock. SyncArrayLengths and ValidateIntegrity
            // enter the lock again from inside it.
            rwLock.EnterWriteLock(false);
            try
            {
                bool changed = false;
                nodeMap = null;
                linkMap = null;
                if (NodeCount == 0)
                {
                    return false;
                }
                if (progressReporter != null)
                {
                    progressReporter.RaiseEvent(this, StringTable.CachedString696(), 0d, false, null);
                }
                try
                {
                    int removed;
                    // Step one: deleted nodes drop their adjacency through ClearNodeLinksByIndex,
                    // and every node drops its deleted links from both ends. After this, no list
                    // names a link that is about to be removed.
                    if (DeletedLinkCount > 0 || DeletedNodeCount > 0)
                    {
                        for (int node = 0; node < NodeCount; node++)
                        {
                            if (Nodes[node].NodeStatus == NodeState.Deleted)
                            {
                                ClearNodeLinksByIndex(node);
                            }
                            PurgeDeletedLinks(node);
                        }
                    }
                    if (progressReporter != null)
                    {
                        progressReporter.RaiseEvent(this, StringTable.CachedString696(), 0.1, false, null);
                    }
                    removed = 0;
                    // Step two: survivors slide down over deleted nodes in one pass, and removed
                    // counts the deletions seen so far, which gives each survivor's new index.
                    // Example: statuses live, deleted, live, deleted, live give nodeMap 0, -1, 1,
                    // -1, 2 and NodeCount 3.
                    if (DeletedNodeCount > 0)
                    {
                        nodeMap = new int[NodeCount];
                        for (int node = 0; node < NodeCount; node++)
                        {
                            // A NonExistant status aborts the compaction partway through; the lock
                            // is still released and the final progress event still raised.
                            if (Nodes[node].NodeStatus == NodeState.NonExistant)
                            {
                                throw new InvalidOperationRouteException(StringTable.CachedString652() + node + StringTable.CachedString697());
                            }
                            if (Nodes[node].NodeStatus == NodeState.Deleted)
                            {
                                removed++;
                                nodeMap[node] = -1;
                            }
                            else
                            {
                                if (removed > 0)
                                {
                                    CopyNode(node, node - removed);
                                }
                                nodeMap[node] = node - removed;
                            }
                        }
                        NodeCount -= removed;
                        DeletedNodeCount = 0;
                        changed = true;
                    }
                    if (progressReporter != null)
                    {
                        progressReporter.RaiseEvent(this, StringTable.CachedString696(), 0.2, false, null);
                    }
                    // Step three also runs when only nodes were removed, because every link's
                    // endpoints must be renumbered. As a result, linkMap exists whenever nodeMap
                    // does.
                    if (DeletedLinkCount > 0 || nodeMap != null)
                    {
                        removed = 0;
                        linkMap = new int[LinkCount];
                        for (int link = 0; link < LinkCount; link++)
                        {
                            if (Links[link].LinkStatus == LinkState.NonExistant)
                            {
                                throw new InvalidOperationRouteException(StringTable.CachedString666() + link + StringTable.CachedString698());
                            }
                            if (Links[link].LinkStatus == LinkState.Deleted)
                            {
                                removed++;
                                linkMap[link] = -1;
                            }
                            else
                            {
                                if (removed > 0)
                                {
                                    CopyLink(link, link - removed);
                                }
                                linkMap[link] = link - removed;
                                // The endpoints are rewritten on the record's new slot, after the
                                // copy.
                                if (nodeMap != null)
                                {
                                    int newLink = link - removed;
                                    if (Links[newLink].LinkStatus == LinkState.Deleted)
                                    {
                                        throw new InternalErrorRouteException(StringTable.CachedString699() + link);
                                    }
                                    // A surviving link may not end at a removed node.
                                    if (nodeMap[Links[newLink].FromNode] == -1 || nodeMap[Links[newLink].ToNode] == -1)
                                    {
                                        throw new InternalErrorRouteException(StringTable.CachedString700() + link);
                                    }
                                    Links[newLink].FromNode = nodeMap[Links[newLink].FromNode];
                                    Links[newLink].ToNode = nodeMap[Links[newLink].ToNode];
                                }
                            }
                        }
                        LinkCount -= removed;
                        DeletedLinkCount = 0;
                        changed = true;
                    }
                    if (progressReporter != null)
                    {
                        progressReporter.RaiseEvent(this, StringTable.CachedString696(), 0.5, false, null);
                    }
                    // Step four rebuilds the adjacency: inline slots are remapped through linkMap,
                    // and each pooled block is copied, remapped, to the next free place in node
                    // order, so -1 entries and gaps disappear. The new pool is sized by counting
                    // the entries that are zero or more.
                    if (linkMap != null)
                    {
                        int usedPoolEntries = 0;
                        int poolLength = 0;
                        int[] newPool;
                        for (int i = 0; i < adjacencyPoolLength; i++)
                        {
                            if (AdjacencyPool[i] >= 0)
                            {
                                usedPoolEntries++;
                            }
                        }
                        newPool = new int[usedPoolEntries];
                        for (int node = 0; node < NodeCount; node++)
                        {
                            // Only slots below the count are remapped, since unused slots can hold
                            // -1, which is not a valid linkMap index.
                            if (Nodes[node].Marker > 0)
                            {
                                Nodes[node].Row = linkMap[Nodes[node].Row];
                            }
                            if (Nodes[node].Marker > 1)
                            {
                                Nodes[node].Column = linkMap[Nodes[node].Column];
                            }
                            if (Nodes[node].Marker > 2)
                            {
                                Nodes[node].Section = linkMap[Nodes[node].Section];
                            }
                            // With exactly four links, Index holds a link, not a pool offset.
                            if (Nodes[node].Marker == 4)
                            {
                                Nodes[node].Index = linkMap[Nodes[node].Index];
                            }
                            if (Nodes[node].Marker > 4)
                            {
                                // Example: a node with Marker 6 whose block sat at 40 to 42 gets
                                // its three entries at the current poolLength onward, and Index
                                // takes that starting value.
                                int oldIndex = Nodes[node].Index;
                                Nodes[node].Index = poolLength;
                                for (int i = oldIndex; i < oldIndex + Nodes[node].Marker - 3; i++)
                                {
                                    newPool[poolLength++] = linkMap[AdjacencyPool[i]];
                                }
                            }
                        }
                        // When no node uses the pool any more, the old pool and
                        // adjacencyPoolLength are kept.
                        if (poolLength > 0)
                        {
                            AdjacencyPool = newPool;
                            adjacencyPoolLength = poolLength;
                        }
                    }
                    if (progressReporter != null)
                    {
                        progressReporter.RaiseEvent(this, StringTable.CachedString696(), 0.7, false, null);
                    }
                    // Bounds are invalidated only when nodes were removed and some nodes remain.
                    if (bounds != null && nodeMap != null && NodeCount > 0)
                    {
                        bounds.Invalidate();
                    }
                    // The change log is emptied on every compaction of a non-empty graph, whether
                    // or not anything was removed.
                    if (changeLog != null)
                    {
                        changeLog.Clear();
                    }
                    // With trimming, array lengths and capacities are set to the counts; without
                    // it they stay as they were. ValidateIntegrity then checks the result, so an
                    // inconsistent graph throws here.
                    if (shrinkArrays)
                    {
                        SyncArrayLengths();
                    }
                    ValidateIntegrity();
                    CheckMemoryUsage(true);
                    return changed;
                }
                finally
                {
                    // The completion event, with value 1 and the true flag, is raised whether the
                    // compaction returns or throws.
                    if (progressReporter != null)
                    {
                        progressReporter.RaiseEvent(this, StringTable.CachedString696(), 1d, true, null);
                    }
                }
            }
            finally
            {
                rwLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Gives the growth target used when a request is not exact: ten percent headroom plus
        /// 25000. Example: 100000 gives 135000, and 0 gives 25000.
        /// </summary>
        private int GetGrowthSize(int required)
        {
            return (int)(required * 1.1) + 25000;
        }

        /// <summary>
        /// Grows Links and each allocated optional per-link array when required reaches the current
        /// capacity; equality alone also triggers growth. With exact set, the new capacity is
        /// required as given; otherwise it comes from GetGrowthSize. Capacity never shrinks here,
        /// and null arrays stay null.
        /// </summary>
        private void EnsureLinkCapacity(int required, bool exact)
        {
            if (required >= LinkCapacity)
            {
                if (exact)
                {
                    LinkCapacity = required;
                }
                else
                {
                    LinkCapacity = GetGrowthSize(required);
                }
                ResizeArray<LinkRecord>(ref Links, LinkCapacity);
                if (ExtraLinkData != null)
                {
                    ResizeArray<object>(ref ExtraLinkData, LinkCapacity);
                }
                if (LinkNames != null)
                {
                    ResizeArray<char[]>(ref LinkNames, LinkCapacity);
                }
                if (LinkShapes != null)
                {
                    ResizeArray<PointD[]>(ref LinkShapes, LinkCapacity);
                }
                if (LinkBits != null)
                {
                    ResizeArray<int>(ref LinkBits, LinkCapacity);
                }
                if (LinkRoadTypes != null)
                {
                    ResizeArray<BaseRoadType>(ref LinkRoadTypes, LinkCapacity);
                }
            }
        }

        /// <summary>
        /// The node counterpart of EnsureLinkCapacity, with the same trigger, sizing and null
        /// handling.
        /// </summary>
        private void EnsureNodeCapacity(int required, bool exact)
        {
            if (required >= NodeCapacity)
            {
                if (exact)
                {
                    NodeCapacity = required;
                }
                else
                {
                    NodeCapacity = GetGrowthSize(required);
                }
                ResizeArray<NodeRecord>(ref Nodes, NodeCapacity);
                if (NodeX != null)
                {
                    ResizeArray<double>(ref NodeX, NodeCapacity);
                }
                if (NodeY != null)
                {
                    ResizeArray<double>(ref NodeY, NodeCapacity);
                }
                if (NodeCosts != null)
                {
                    ResizeArray<double>(ref NodeCosts, NodeCapacity);
                }
                if (ExtraNodeData != null)
                {
                    ResizeArray<object>(ref ExtraNodeData, NodeCapacity);
                }
                if (NodeFlags != null)
                {
                    ResizeArray<int>(ref NodeFlags, NodeCapacity);
                }
            }
        }

        /// <summary>
        /// Hashes only the two counts, so any two graphs that Equals accepts, which needs equal
        /// counts, hash alike. Example: 10 nodes and 20 links give 42.3449 + 42.4493454 = 84.79,
        /// truncated to 84.
        /// </summary>
        public override int GetHashCode()
        {
            return (int)(NodeCount * 4.23449 + LinkCount * 2.12246727);
        }

        public override string ToString()
        {
            return StringTable.CachedString701() + Storage.Name + StringTable.CachedString575() + NodeCount + StringTable.CachedString702() + LinkCount + StringTable.CachedString703();
        }

        /// <summary>
        /// Compares the two graphs entry by entry under this graph's read lock only; the other
        /// graph is read without its lock. For nodes it compares status, costs, flags, slot count,
        /// each slot's link id and the coordinates. For links it compares status, endpoints,
        /// Length, Lanes, Flags and ExtraLinkData entries by reference. Names, shapes, bits, road
        /// types and ExtraNodeData contents are not compared.
        /// </summary>
        public override bool Equals(object obj)
        {
            rwLock.EnterReadLock();
            try
            {
                RoadGraph other = obj as RoadGraph;
                if (other == null)
                {
                    return false;
                }
                if (NodeCount != other.NodeCount)
                {
                    return false;
                }
                if (LinkCount != other.LinkCount)
                {
                    return false;
                }
                if ((ExtraNodeData == null) != (other.ExtraNodeData == null))
                {
                    return false;
                }
                for (int node = 0; node < NodeCount; node++)
                {
                    if (Nodes[node].NodeStatus != other.Nodes[node].NodeStatus)
                    {
                        return false;
                    }
                    // These presence checks sit inside the loop, so they are skipped when there
                    // are no nodes.
                    if ((NodeCosts == null) != (other.NodeCosts == null))
                    {
                        return false;
                    }
                    if ((NodeFlags == null) != (other.NodeFlags == null))
                    {
                        return false;
                    }
                    if (NodeCosts != null && NodeCosts[node] != other.NodeCosts[node])
                    {
                        return false;
                    }
                    if (NodeFlags != null && NodeFlags[node] != other.NodeFlags[node])
                    {
                        return false;
                    }
                    if (Nodes[node].Marker != other.Nodes[node].Marker)
                    {
                        return false;
                    }
                    for (int slot = 0; slot < Nodes[node].Marker; slot++)
                    {
                        if (GetNodeLinkId(node, slot) != other.GetNodeLinkId(node, slot))
                        {
                            return false;
                        }
                    }
                    if ((NodeX == null) != (other.NodeX == null))
                    {
                        return false;
                    }
                    if (NodeX != null)
                    {
                        // Coordinates are compared exactly. NodeY is read whenever NodeX exists.
                        if (NodeX[node] != other.NodeX[node] || NodeY[node] != other.NodeY[node])
                        {
                            return false;
                        }
                    }
                }
                if ((ExtraLinkData == null) != (other.ExtraLinkData == null))
                {
                    return false;
                }
                for (int link = 0; link < LinkCount; link++)
                {
                    if (Links[link].LinkStatus != other.Links[link].LinkStatus)
                    {
                        return false;
                    }
                    if (Links[link].ToNode != other.Links[link].ToNode)
                    {
                        return false;
                    }
                    if (Links[link].FromNode != other.Links[link].FromNode)
                    {
                        return false;
                    }
                    if (Links[link].Length != other.Links[link].Length)
                    {
                        return false;
                    }
                    if (Links[link].Lanes != other.Links[link].Lanes)
                    {
                        return false;
                    }
                    if (Links[link].Flags != other.Links[link].Flags)
                    {
                        return false;
                    }
                    if (ExtraLinkData != null && ExtraLinkData[link] != other.ExtraLinkData[link])
                    {
                        return false;
                    }
                }
                return true;
            }
            finally
            {
                rwLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Returns the coordinates of the two endpoint nodes, not the ends of the shape, and needs
        /// NodeX and NodeY to be allocated.
        /// </summary>
        public void GetLinkCoordinates(int linkIndex, out double fromX, out double fromY, out double toX, out double toY)
        {
            CheckLinkIndex(linkIndex);
            int fromNode = Links[linkIndex].FromNode;
            int toNode = Links[linkIndex].ToNode;
            fromX = NodeX[fromNode];
            fromY = NodeY[fromNode];
            toX = NodeX[toNode];
            toY = NodeY[toNode];
        }

        /// <summary>
        /// A null point array is passed on with a count of zero.
        /// </summary>
        public void SetLinkShape(int linkIndex, PointD[] points)
        {
            CheckLinkIndex(linkIndex);
            SetLinkGeometryFromPoints(linkIndex, points, 0, points == null ? 0 : points.Length);
        }
    }
}
