using System;
using System.Collections.Generic;
using App.Routing;
using RenroRo.Network;
using RenroRo.Shared;

namespace Routing
{
    /// <summary>
    /// The extent of a RoadGraph and a spatial index of its active nodes over a grid of equal
    /// cells. Nodes outside the extent are kept in the nearest edge cell, so every active node
    /// with coordinates can be found. The index reads the graph's coordinate arrays; it is
    /// built on first use, because it may be created before the graph has any arrays.
    /// Node queries by box or radius work in coordinate units, nearest queries in the
    /// calculator's distance unit.
    /// </summary>
    internal class Bounds
    {
        // Cells per side of a new grid; later extents keep the cell size.
        private const int Divisions = 64;
        private const int MaxDivisions = 1024;

        private readonly RoadGraph graph;
        private readonly DistanceCalculator calculator;
        private readonly object sync = new object();
        private double minX, minY, maxX, maxY;
        private double cellWidth, cellHeight;
        private int columns, rows;
        // Lower bound of the distance covered by one cell step, in distance units.
        private double cellDistance;
        private int[][] cellNodes;
        private int[] cellCounts;
        // The cell of each node, -1 when the node is not indexed.
        private int[] nodeCells;
        private volatile bool stale = true;
        // Half the longest link, so a link found through its end nodes can't be missed.
        private double linkReach = -1;
        private int linkReachCount = -1;

        public Bounds(RoadGraph graph, DistanceCalculator calculator, double minX, double minY, double maxX, double maxY)
        {
            this.graph = graph;
            this.calculator = calculator;
            double width = Math.Abs(maxX - minX);
            double height = Math.Abs(maxY - minY);
            cellWidth = width > 0 ? width / Divisions : 1d;
            cellHeight = height > 0 ? height / Divisions : 1d;
            SetExtent(minX, minY, maxX, maxY);
        }

        public double MinX { get { return minX; } }
        public double MinY { get { return minY; } }
        public double MaxX { get { return maxX; } }
        public double MaxY { get { return maxY; } }
        public double Width { get { return maxX - minX; } }
        public double Height { get { return maxY - minY; } }
        public double CellWidth { get { return cellWidth; } }
        public double CellHeight { get { return cellHeight; } }

        /// <summary>
        /// Width and height of the extent in the calculator's distance unit.
        /// </summary>
        public double MapWidth { get { return GetWidth(calculator.GetDistanceUnit()); } }
        public double MapHeight { get { return GetHeight(calculator.GetDistanceUnit()); } }

        /// <summary>
        /// The width measured across the middle of the extent, in the given unit.
        /// </summary>
        public double GetWidth(Unit unit)
        {
            double middleY = (minY + maxY) / 2d;
            return calculator.GetDistanceInUnit(unit, minX, middleY, maxX, middleY);
        }

        public double GetHeight(Unit unit)
        {
            double middleX = (minX + maxX) / 2d;
            return calculator.GetDistanceInUnit(unit, middleX, minY, middleX, maxY);
        }

        /// <summary>
        /// The length in coordinate units that covers the given distance along X at the middle
        /// of the extent.
        /// </summary>
        public double GetCoordinateLength(double distance, Unit unit)
        {
            double xScale, yScale;
            calculator.GetScalesFor(this, out xScale, out yScale);
            return calculator.ConvertDistance(distance, unit, calculator.GetDistanceUnit()) / Math.Abs(xScale);
        }

        public bool Contains(double x, double y)
        {
            return x >= minX && x <= maxX && y >= minY && y <= maxY;
        }

        public bool Contains(PointD point)
        {
            return Contains(point.X, point.Y);
        }

        #region Upkeep

        public void AddNode(int index)
        {
            if (stale)
                return;
            Remove(index);
            if (graph.IsNodeActive(index) && HasCoordinates(index))
                Insert(index);
        }

        public void RemoveNode(int index)
        {
            if (!stale)
                Remove(index);
        }

        /// <summary>
        /// Moves the node to the cell of its current position. Active nodes not yet indexed are
        /// added, inactive ones are dropped.
        /// </summary>
        public void UpdateNode(int index)
        {
            AddNode(index);
            linkReach = -1;
        }

        public bool ContainsNode(int index)
        {
            EnsureIndex();
            return index >= 0 && index < nodeCells.Length && nodeCells[index] >= 0;
        }

        /// <summary>
        /// Empties the index; the extent stays. Nodes come back through AddNode or Invalidate.
        /// </summary>
        public void Clear()
        {
            lock (sync)
            {
                Allocate();
                stale = false;
            }
        }

        /// <summary>
        /// Node indices changed: the index is rebuilt from the graph on next use.
        /// </summary>
        public void Invalidate()
        {
            stale = true;
            linkReach = -1;
        }

        /// <summary>
        /// Takes a new extent, keeping the cell size, and reindexes every node.
        /// </summary>
        public void Update(double minX, double minY, double maxX, double maxY)
        {
            SetExtent(minX, minY, maxX, maxY);
        }

        /// <summary>
        /// Takes a new extent like Update. Returns false when the extent is unchanged and the
        /// index was kept, so nodes added since must be added by the caller.
        /// </summary>
        public bool UpdateGridCells(double minX, double minY, double maxX, double maxY)
        {
            if (minX == this.minX && minY == this.minY && maxX == this.maxX && maxY == this.maxY)
                return false;
            SetExtent(minX, minY, maxX, maxY);
            return true;
        }

        private void SetExtent(double x1, double y1, double x2, double y2)
        {
            lock (sync)
            {
                minX = Math.Min(x1, x2);
                maxX = Math.Max(x1, x2);
                minY = Math.Min(y1, y2);
                maxY = Math.Max(y1, y2);
                columns = (int)Math.Ceiling((maxX - minX) / cellWidth - 1e-9);
                rows = (int)Math.Ceiling((maxY - minY) / cellHeight - 1e-9);
                if (columns > MaxDivisions)
                {
                    cellWidth = (maxX - minX) / MaxDivisions;
                    columns = MaxDivisions;
                }
                if (rows > MaxDivisions)
                {
                    cellHeight = (maxY - minY) / MaxDivisions;
                    rows = MaxDivisions;
                }
                columns = Math.Max(1, columns);
                rows = Math.Max(1, rows);
                cellDistance = Math.Min(cellWidth, cellHeight);
                if (calculator != null)
                {
                    double xScale, yScale;
                    if (calculator.GetCoordinateUnit() == Unit.LatLong)
                    {
                        // Scales shrink away from the equator, so the smaller end is the bound.
                        xScale = Math.Min(calculator.GetEastScaleAt(minY), calculator.GetEastScaleAt(maxY));
                        yScale = Math.Min(calculator.GetNorthScaleAt(minY), calculator.GetNorthScaleAt(maxY));
                    }
                    else
                    {
                        calculator.GetScalesAt(minX, minY, out xScale, out yScale);
                    }
                    cellDistance = 0.9 * Math.Min(cellWidth * Math.Abs(xScale), cellHeight * Math.Abs(yScale));
                }
                stale = true;
                linkReach = -1;
            }
        }

        private void Allocate()
        {
            cellNodes = new int[columns * rows][];
            cellCounts = new int[columns * rows];
            nodeCells = new int[Math.Max(16, graph.NodeCount)];
            ArrayMethods.Fill(nodeCells, -1);
        }

        private void EnsureIndex()
        {
            if (!stale)
                return;
            lock (sync)
            {
                if (!stale)
                    return;
                Allocate();
                if (graph.NodeX != null && graph.NodeY != null)
                {
                    for (int i = 0; i < graph.NodeCount; i++)
                    {
                        if (graph.IsNodeActive(i) && HasCoordinates(i))
                            Insert(i);
                    }
                }
                stale = false;
            }
        }

        private bool HasCoordinates(int index)
        {
            return graph.NodeX != null && graph.NodeY != null && index >= 0 && index < graph.NodeX.Length && index < graph.NodeY.Length;
        }

        private int ColumnOf(double x)
        {
            double column = Math.Floor((x - minX) / cellWidth);
            if (!(column > 0))
                return 0;
            return column >= columns ? columns - 1 : (int)column;
        }

        private int RowOf(double y)
        {
            double row = Math.Floor((y - minY) / cellHeight);
            if (!(row > 0))
                return 0;
            return row >= rows ? rows - 1 : (int)row;
        }

        private void Insert(int index)
        {
            if (index >= nodeCells.Length)
            {
                int oldLength = nodeCells.Length;
                Array.Resize(ref nodeCells, Math.Max(index + 1, oldLength * 2));
                for (int i = oldLength; i < nodeCells.Length; i++)
                    nodeCells[i] = -1;
            }
            int cell = RowOf(graph.NodeY[index]) * columns + ColumnOf(graph.NodeX[index]);
            if (cellNodes[cell] == null)
                cellNodes[cell] = new int[4];
            else if (cellCounts[cell] == cellNodes[cell].Length)
                Array.Resize(ref cellNodes[cell], cellCounts[cell] * 2);
            cellNodes[cell][cellCounts[cell]++] = index;
            nodeCells[index] = cell;
        }

        private void Remove(int index)
        {
            if (index < 0 || index >= nodeCells.Length || nodeCells[index] < 0)
                return;
            int cell = nodeCells[index];
            int[] nodes = cellNodes[cell];
            for (int i = 0; i < cellCounts[cell]; i++)
            {
                if (nodes[i] == index)
                {
                    nodes[i] = nodes[--cellCounts[cell]];
                    break;
                }
            }
            nodeCells[index] = -1;
        }

        #endregion

        #region Queries

        /// <summary>
        /// Puts the indexed nodes inside the box, edges included, into result (grown when too
        /// small) and returns how many there are.
        /// </summary>
        public int GetObjects(ref int[] result, double x1, double y1, double x2, double y2)
        {
            return Collect(ref result, Math.Min(x1, x2), Math.Min(y1, y2), Math.Max(x1, x2), Math.Max(y1, y2), double.NaN, 0d, 0d, false);
        }

        /// <summary>
        /// Puts the indexed nodes within radius of (x, y), in coordinate units, into result and
        /// returns how many there are.
        /// </summary>
        public int GetObjects(ref int[] result, double x, double y, double radius)
        {
            return Collect(ref result, x - radius, y - radius, x + radius, y + radius, radius, x, y, false);
        }

        public bool HasObjects(double x1, double y1, double x2, double y2)
        {
            int[] none = null;
            return Collect(ref none, Math.Min(x1, x2), Math.Min(y1, y2), Math.Max(x1, x2), Math.Max(y1, y2), double.NaN, 0d, 0d, true) > 0;
        }

        /// <summary>
        /// True when no node lies in the box.
        /// </summary>
        public bool IsOpenArea(double x1, double y1, double x2, double y2)
        {
            return !HasObjects(x1, y1, x2, y2);
        }

        public NetworkNode[] FindNodes(double x1, double y1, double x2, double y2)
        {
            int[] indices = null;
            int count = GetObjects(ref indices, x1, y1, x2, y2);
            NetworkNode[] nodes = new NetworkNode[count];
            for (int i = 0; i < count; i++)
                nodes[i] = NetworkNode.Create(graph, indices[i]);
            return nodes;
        }

        /// <summary>
        /// The node nearest to (x, y) within tolerance in coordinate units, or -1.
        /// </summary>
        public int FindNodeAt(double x, double y, double tolerance)
        {
            int[] indices = null;
            int count = GetObjects(ref indices, x, y, tolerance);
            int found = -1;
            double best = double.MaxValue;
            for (int i = 0; i < count; i++)
            {
                double dx = graph.NodeX[indices[i]] - x;
                double dy = graph.NodeY[indices[i]] - y;
                if (dx * dx + dy * dy < best)
                {
                    best = dx * dx + dy * dy;
                    found = indices[i];
                }
            }
            return found;
        }

        /// <summary>
        /// The index of the active node nearest to (x, y), or -1 when there is none.
        /// </summary>
        public int FindNearest(double x, double y)
        {
            return FindNearest(x, y, false);
        }

        /// <summary>
        /// With linkedOnly, nodes without links are passed over unless no other node exists.
        /// </summary>
        public int FindNearest(double x, double y, bool linkedOnly)
        {
            double distance = double.MaxValue;
            int found = Nearest(x, y, linkedOnly, ref distance);
            if (found < 0 && linkedOnly)
            {
                distance = double.MaxValue;
                found = Nearest(x, y, false, ref distance);
            }
            return found;
        }

        public NetworkNode FindNearestNode(double x, double y, bool linkedOnly)
        {
            return NetworkNode.Create(graph, FindNearest(x, y, linkedOnly));
        }

        /// <summary>
        /// The node nearest to (x, y) no farther than radius, or -1. radius is set to the distance
        /// of the node found.
        /// </summary>
        public int Search(double x, double y, ref double radius)
        {
            return Nearest(x, y, false, ref radius);
        }

        /// <summary>
        /// The link nearest to (x, y), with fraction the position of its nearest point along the
        /// link from its start (0) to its end (1). Null when the graph has no links.
        /// </summary>
        public RouteLink FindNearest(double x, double y, out double fraction)
        {
            fraction = 0d;
            EnsureIndex();
            double reach = GetLinkReach();
            int found = -1, foundSegment = -1;
            double best = double.MaxValue, foundX = 0d, foundY = 0d;
            HashSet<int> seen = new HashSet<int>();
            int column = ColumnOf(x), row = RowOf(y);
            int lastRing = Math.Max(columns, rows);
            for (int ring = 0; ring <= lastRing; ring++)
            {
                if (found >= 0 && RingDistance(ring) > best + reach)
                    break;
                foreach (int node in RingNodes(column, row, ring))
                {
                    for (int j = 0; j < graph.GetNodeLinkCount(node); j++)
                    {
                        int link = graph.GetNodeLinkId(node, j);
                        if (link < 0 || !seen.Add(link) || graph.GetLinkState(link) == LinkState.Deleted)
                            continue;
                        int segment;
                        double nearX, nearY;
                        double distance = calculator.FindNearestOnSegments(graph, x, y, link, out segment, out nearX, out nearY);
                        if (segment >= 0 && distance < best)
                        {
                            best = distance;
                            found = link;
                            foundSegment = segment;
                            foundX = nearX;
                            foundY = nearY;
                        }
                    }
                }
            }
            if (found < 0)
                return null;
            fraction = graph.ComputeShareAtNode(found, foundSegment, foundX, foundY);
            if (double.IsNaN(fraction))
                fraction = 0d;
            return RouteLink.FromId(graph, found);
        }

        private int Collect(ref int[] result, double x1, double y1, double x2, double y2, double radius, double x, double y, bool firstOnly)
        {
            EnsureIndex();
            int count = 0;
            int firstColumn = ColumnOf(x1), lastColumn = ColumnOf(x2);
            int firstRow = RowOf(y1), lastRow = RowOf(y2);
            for (int row = firstRow; row <= lastRow; row++)
            {
                for (int column = firstColumn; column <= lastColumn; column++)
                {
                    int cell = row * columns + column;
                    for (int i = 0; i < cellCounts[cell]; i++)
                    {
                        int node = cellNodes[cell][i];
                        double nodeX = graph.NodeX[node], nodeY = graph.NodeY[node];
                        if (nodeX < x1 || nodeX > x2 || nodeY < y1 || nodeY > y2)
                            continue;
                        if (!double.IsNaN(radius) && (nodeX - x) * (nodeX - x) + (nodeY - y) * (nodeY - y) > radius * radius)
                            continue;
                        if (firstOnly)
                            return 1;
                        if (result == null || count == result.Length)
                            Array.Resize(ref result, Math.Max(16, count * 2));
                        result[count++] = node;
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// Rings of cells around the start cell are searched outward until no node of the next
        /// ring can be nearer than the best one found.
        /// </summary>
        private int Nearest(double x, double y, bool linkedOnly, ref double maxDistance)
        {
            EnsureIndex();
            int found = -1;
            double best = maxDistance;
            int column = ColumnOf(x), row = RowOf(y);
            int lastRing = Math.Max(columns, rows);
            for (int ring = 0; ring <= lastRing; ring++)
            {
                if (RingDistance(ring) > best)
                    break;
                foreach (int node in RingNodes(column, row, ring))
                {
                    if (linkedOnly && graph.GetNodeLinkCount(node) == 0)
                        continue;
                    double distance = calculator != null
                        ? calculator.GetPlanarDistance(x, y, graph.NodeX[node], graph.NodeY[node])
                        : Math.Sqrt((graph.NodeX[node] - x) * (graph.NodeX[node] - x) + (graph.NodeY[node] - y) * (graph.NodeY[node] - y));
                    if (distance < best || found < 0 && distance <= best)
                    {
                        best = distance;
                        found = node;
                    }
                }
            }
            if (found >= 0)
                maxDistance = best;
            return found;
        }

        private double RingDistance(int ring)
        {
            return ring <= 1 ? 0d : (ring - 1) * cellDistance;
        }

        private IEnumerable<int> RingNodes(int column, int row, int ring)
        {
            for (int r = row - ring; r <= row + ring; r++)
            {
                if (r < 0 || r >= rows)
                    continue;
                // Inner rows of the ring hold only its left and right cells.
                int step = r == row - ring || r == row + ring ? 1 : Math.Max(1, 2 * ring);
                for (int c = column - ring; c <= column + ring; c += step)
                {
                    if (c < 0 || c >= columns)
                        continue;
                    int cell = r * columns + c;
                    for (int i = 0; i < cellCounts[cell]; i++)
                        yield return cellNodes[cell][i];
                }
            }
        }

        private double GetLinkReach()
        {
            lock (sync)
            {
                if (linkReach < 0 || linkReachCount != graph.LinkCount)
                {
                    double reach = 0d;
                    for (int i = 0; i < graph.LinkCount; i++)
                    {
                        if (graph.GetLinkState(i) == LinkState.Deleted)
                            continue;
                        double length = graph.GetLinkLength(i);
                        int start = graph.GetStartNode(i), end = graph.GetEndNode(i);
                        if (HasCoordinates(start) && HasCoordinates(end))
                            length = Math.Max(length, calculator.GetPlanarDistance(graph.NodeX[start], graph.NodeY[start], graph.NodeX[end], graph.NodeY[end]));
                        reach = Math.Max(reach, length / 2d);
                    }
                    linkReach = reach;
                    linkReachCount = graph.LinkCount;
                }
                return linkReach;
            }
        }

        #endregion
    }
}
