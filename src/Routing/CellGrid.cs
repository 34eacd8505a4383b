using System;
using System.Collections.Generic;

using Resources;
using RenroRo.Network;
using RenroRo.Shared;

namespace Routing
{
    /// <summary>
    /// This class is used to map a bounding box into a grid, which indexes will be stored inside an array
    /// </summary>
    internal class CellGrid
    {
        /// <summary>
        /// Indexed [column, row], x first. A newly allocated array is all Empty, which FloodFill
        /// treats as not yet classified.
        /// </summary>
        private CellState[,] cells;

        private int columns;

        private int rows;

        /// <summary>
        /// Reset only by Initialize and Classify. Classify counts Blocked cells. FloodFill adds one
        /// for every cell that matches its fill state, whichever state that is, and never resets
        /// it.
        /// </summary>
        private int blockedCount;

        private double minX;

        private double minY;

        private double maxX;

        private double maxY;

        private double cellWidth;

        private double cellHeight;

        private Bounds bounds;

        /// <summary>
        /// Number of cells of the grid that have already been defined
        /// </summary>
        public int BlockedCount() { return blockedCount; }

        /// <summary>
        /// Number of cells not yet defined
        /// </summary>
        public int OpenCount() { return columns * rows - blockedCount; }

        public double MaxY() { return this.maxY; }

        public void MaxY(double value) { this.maxY = value; }

        public double MaxX() { return this.maxX; }

        public void MaxX(double value) { this.maxX = value; }

        public double MinY() { return this.minY; }

        public void MinY(double value) { this.minY = value; }

        public double MinX() { return this.minX; }

        public void MinX(double value) { this.minX = value; }

        public int Width() { return this.columns; }

        public int Height() { return this.rows; }

        /// <summary>
        /// Initializes a new CellGrid object.
        /// </summary>
        /// <param name="map">Parent map (used to define the retangle that must be mapped)</param>
        public CellGrid(Bounds map)
        {
            // The cell side is the map-unit length of 2 km at the map's center latitude. Divisions
            // are 1 + extent / side, truncated, so a 10-unit width with a 2-unit side gives 6
            // columns, each 10 / 6 ≈ 1.67 units wide.
            double cellSize = map.GetCoordinateLength(2.0, Unit.Kilometer);
            int horizontalDivisions = (int) (1.0 + map.Width / cellSize);
            int verticalDivisions = (int) (1.0 + map.Height / cellSize);
            // Each axis is capped on its own at 1000, well under the 10000 that Initialize
            // rejects, so capping only one axis makes the cells non-square.
            if (horizontalDivisions > 1000)
            {
                horizontalDivisions = 1000;
            }
            if (verticalDivisions > 1000)
            {
                verticalDivisions = 1000;
            }
            Initialize(map, horizontalDivisions, verticalDivisions, map.MinX, map.MinY, map.MaxX, map.MaxY);
        }

        /// <summary>
        /// Initializes a new CellGrid object.
        /// </summary>
        /// <param name="map">Parent map (used to define the retangle that must be mapped)</param>
        /// <param name="horizontalDivisions">number of horizontal divisions of the grid</param>
        /// <param name="verticalDivisions">number of vertical divisions of the grid</param>
        public CellGrid(Bounds map, int horizontalDivisions, int verticalDivisions)
        {
            Initialize(map, horizontalDivisions, verticalDivisions, map.MinX, map.MinY, map.MaxX, map.MaxY);
        }

        /// <summary>
        /// Initializes a new CellGrid object.
        /// </summary>
        /// <param name="map">Parent map (used to define the retangle that must be mapped)</param>
        /// <param name="cellSize">Size of a cell side in kilometers</param>
        public CellGrid(Bounds map, double cellSize)
        {
            // cellSize is divided straight into map.Width, so it must be in the map's own units.
            // There is no cap here: a size small enough to need more than 10000 divisions makes
            // Initialize throw.
            int horizontalDivisions = (int) (1.0 + map.Width / cellSize);
            int verticalDivisions = (int) (1.0 + map.Height / cellSize);
            Initialize(map, horizontalDivisions, verticalDivisions, map.MinX, map.MinY, map.MaxX, map.MaxY);
        }

        /// <summary>
        /// Initializes a new CellGrid object.
        /// </summary>
        /// <param name="map">Parent map (used to define the retangle that must be mapped)</param>
        /// <param name="horizontalDivisions">number of horizontal divisions of the grid</param>
        /// <param name="verticalDivisions">number of vertical divisions of the grid</param>
        public CellGrid(Bounds map, int horizontalDivisions, int verticalDivisions, double minX, double minY, double maxX, double maxY)
        {
            Initialize(map, horizontalDivisions, verticalDivisions, minX, minY, maxX, maxY);
        }

        private void Initialize(Bounds map, int horizontalDivisions, int verticalDivisions, double minX, double minY, double maxX, double maxY)
        {
            // Accepts 1 to 10000 divisions per axis. The upper limit also keeps every index below
            // 65536, which the packed column << 16 | row values in FloodFill and
            // ClearInteriorCells depend on.
            if (horizontalDivisions < 1 || verticalDivisions < 1)
            {
                throw new InvalidArgumentRouteException(StringTable.GetString0());
            }
            if (horizontalDivisions > 10000 || verticalDivisions > 10000)
            {
                throw new InvalidArgumentRouteException(StringTable.GetString1());
            }
            this.bounds = map;
            this.columns = horizontalDivisions;
            this.rows = verticalDivisions;
            this.cells = new CellState[horizontalDivisions, verticalDivisions];
            this.minX = minX;
            this.maxX = maxX;
            this.minY = minY;
            this.maxY = maxY;
            // Example: minX 0, maxX 12 and 6 columns give cellWidth 2.0, so column 2 spans 4.0 to
            // 6.0.
            this.cellWidth = (maxX - minX) / horizontalDivisions;
            this.cellHeight = (maxY - minY) / verticalDivisions;
            this.blockedCount = 0;
        }

        /// <summary>
        /// X coordinate of a given grid cell
        /// </summary>
        public int ColumnAt(double x)
        {
            // Truncates toward zero, then clamps, so points left of or beyond the grid map to the
            // edge columns. With 6 columns over 0..12, x = 5 gives 2, and x = 12 gives 6, which is
            // clamped to 5.
            int column = (int) (this.columns * (x - this.minX) / (this.maxX - this.minX));
            if (column >= this.columns)
            {
                column = this.columns - 1;
            }
            else if (column < 0)
            {
                column = 0;
            }
            return column;
        }

        /// <summary>
        /// Y coordinate of a given grid cell
        /// </summary>
        public int RowAt(double y)
        {
            // Same rule as ColumnAt; y = maxY lands in the last row.
            int row = (int) (this.rows * (y - this.minY) / (this.maxY - this.minY));
            if (row >= this.rows)
            {
                row = this.rows - 1;
            }
            else if (row < 0)
            {
                row = 0;
            }
            return row;
        }

        /// <summary>
        /// X coordinate at the center of grid.
        /// </summary>
        /// <param name="i">Grid Index</param>
        public double CenterX(int i) { return this.minX + (i + 0.5) * this.cellWidth; }

        /// <summary>
        /// Y coordinate at the center of grid.
        /// </summary>
        /// <param name="j">Grid Index</param>
        public double CenterY(int j) { return this.minY + (j + 0.5) * this.cellHeight; }

        /// <summary>
        /// Retrieves the bounds of a grid cell
        /// </summary>
        public void GetCellBounds(int i, int j, out double x1, out double y1, out double x2, out double y2)
        {
            // Cell i + 1 starts exactly where cell i ends, so adjacent cells share their borders.
            // There is no range check on i or j.
            x1 = this.minX + i * this.cellWidth;
            y1 = this.minY + j * this.cellHeight;
            x2 = this.minX + (i + 1) * this.cellWidth;
            y2 = this.minY + (j + 1) * this.cellHeight;
        }

        /// <summary>
        /// Retrieves a value of auxiliary information stored on the grid.
        /// </summary>
        /// <param name="i">Horizontal Index</param>
        /// <param name="j">Vertical Index</param>
        public CellState Item(int i, int j) { return this.cells[i, j]; }

        /// <summary>
        /// Update the grid array.
        /// </summary>
        /// <param name="value">Information to be stored</param>
        /// <param name="i">Horizontal Index</param>
        /// <param name="j">Vertical Index</param>
        public void Item(int i, int j, CellState value)
        {
            this.cells[i, j] = value;
        }

        /// <summary>
        /// Retrieves a value stored on the grid, from a given coordinate
        /// </summary>
        /// <param name="x">X coordinate</param>
        /// <param name="y">Y coordinate</param>
        public CellState CellAtPoint(double x, double y)
        {
            if (this.cells == null)
            {
                throw new InvalidOperationRouteException(StringTable.GetString2());
            }
            // Coordinates are clamped, so points outside the grid never throw here, unlike
            // out-of-range indices passed to CellAt.
            return this.cells[this.ColumnAt(x), this.RowAt(y)];
        }

        public CellState CellAt(int i, int j)
        {
            if (this.cells == null)
            {
                throw new InvalidOperationRouteException(StringTable.GetString2());
            }
            return this.cells[i, j];
        }

        /// <summary>
        /// Returns the live array. Writes made through it bypass blockedCount.
        /// </summary>
        public CellState[,] Cells() { return this.cells; }

        /// <summary>
        /// Get the point (center of the cell) given a grid index
        /// </summary>
        public List<PointD> CellCentersOf(CellState state)
        {
            // Column-major order: all rows of column 0 come first. The list is empty when no cell
            // matches.
            List<PointD> centers = new List<PointD>();
            for (int i = 0; i < this.columns; i++)
            {
                for (int j = 0; j < this.rows; j++)
                {
                    if (this.cells[i, j] == state)
                    {
                        centers.Add(new PointD(this.CenterX(i), this.CenterY(j)));
                    }
                }
            }
            return centers;
        }

        /// <summary>
        /// Used for the experimental approach.
        /// The Graph Vectorization Algorithm stores the impossible areas as zone of value 'k'.
        /// Then are searched for passable areas completely surrounded by zone 'k'. Those areas are
        /// simplified by setting them back to possible passage (value 0).
        /// </summary>
        public void ClearInteriorCells(CellState state)
        {
            // Cells are collected first and cleared only after the scan, so clearing one cell
            // cannot change the neighbour test of a later one.
            List<int> interior = new List<int>();
            for (int i = 0; i < this.columns; i++)
            {
                for (int j = 0; j < this.rows; j++)
                {
                    // A cell counts as interior when all eight neighbours share its state.
                    // Neighbours off the grid count as matching, so a grid filled entirely with
                    // state is cleared completely.
                    if (this.cells[i, j] == state)
                    {
                        if (j == 0 || this.cells[i, j - 1] == state)
                        {
                            if (j == this.rows - 1 || this.cells[i, j + 1] == state)
                            {
                                if (i == 0 || j == 0 || this.cells[i - 1, j - 1] == state)
                                {
                                    if (i == this.columns - 1 || j == 0 || this.cells[i + 1, j - 1] == state)
                                    {
                                        if (i == 0 || this.cells[i - 1, j] == state)
                                        {
                                            if (i == this.columns - 1 || this.cells[i + 1, j] == state)
                                            {
                                                if (i == this.columns - 1 || j == this.rows - 1 || this.cells[i + 1, j + 1] == state)
                                                {
                                                    if (i == 0 || j == this.rows - 1 || this.cells[i - 1, j + 1] == state)
                                                    {
                                                        // Column goes in the high 16 bits and row in the low
                                                        // 16; both stay below 10000, so they never overlap.
                                                        // Example: column 3, row 5 packs to 196613.
                                                        interior.Add(i << 16 | j);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            for (int k = 0; k < interior.Count; k++)
            {
                int x = interior[k] >> 16;
                int y = interior[k] & 65535;
                // Cleared cells become Empty, not Open, and blockedCount is left unchanged.
                this.cells[x, y] = CellState.Empty;
            }
        }

        /// <summary>
        /// Uses an explicit stack instead of recursion, so a large region cannot overflow the call
        /// stack. Spreads from the cell holding (x, y) through 4-connected neighbours only;
        /// diagonals are not followed.
        /// </summary>
        public void FloodFill(CellState state, double x, double y)
        {
            int[] stack = new int[10000];
            int count = 0;
            int column = this.ColumnAt(x);
            int row = this.RowAt(y);
            // Packed as column << 16 | row, the same layout as ClearInteriorCells.
            stack[count++] = (row | column << 16);
            while (count > 0)
            {
                column = (stack[--count] >> 16);
                row = (stack[count] & 65535);
                // A cell can be pushed twice before it is popped; this test skips copies that are
                // already classified.
                if (this.cells[column, row] == CellState.Empty)
                {
                    // Cells are tested against the map one rectangle at a time and only while
                    // Empty, so states set earlier are kept.
                    if (this.bounds.IsOpenArea(column * this.cellWidth + this.minX, row * this.cellHeight + this.minY, (column + 1) * this.cellWidth + this.minX, (row + 1) * this.cellHeight + this.minY))
                    {
                        this.cells[column, row] = CellState.Open;
                    }
                    else
                    {
                        this.cells[column, row] = CellState.Blocked;
                    }
                    // Cells of the other state are classified but do not spread, so they form the
                    // border of the fill.
                    if (this.cells[column, row] == state)
                    {
                        this.blockedCount++;
                        // Up to four pushes follow, so the stack grows first; 10000 slots become
                        // 15000.
                        if (count + 4 >= stack.Length)
                        {
                            Array.Resize<int>(ref stack, (int) (stack.Length * 1.5));
                        }
                        if (column < this.columns - 1 && this.cells[column + 1, row] == CellState.Empty)
                        {
                            stack[count++] = ((column + 1) << 16 | row);
                        }
                        if (column > 0 && this.cells[column - 1, row] == CellState.Empty)
                        {
                            stack[count++] = ((column - 1) << 16 | row);
                        }
                        if (row < this.rows - 1 && this.cells[column, row + 1] == CellState.Empty)
                        {
                            stack[count++] = (column << 16 | (row + 1));
                        }
                        if (row > 0 && this.cells[column, row - 1] == CellState.Empty)
                        {
                            stack[count++] = (column << 16 | (row - 1));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Maps a rectangle according to the map defined during initialization.
        /// </summary>
        public void Classify()
        {
            // These are the same values as cellWidth and cellHeight.
            double width = (this.maxX - this.minX) / this.columns;
            double height = (this.maxY - this.minY) / this.rows;
            // Resets the counter and reclassifies every cell, overwriting whatever FloodFill or
            // ClearInteriorCells left.
            this.blockedCount = 0;
            for (int i = 0; i < this.columns; i++)
            {
                for (int j = 0; j < this.rows; j++)
                {
                    if (this.bounds.IsOpenArea(i * width + this.minX, j * height + this.minY, (i + 1) * width + this.minX, (j + 1) * height + this.minY))
                    {
                        this.cells[i, j] = CellState.Open;
                    }
                    else
                    {
                        this.cells[i, j] = CellState.Blocked;
                        this.blockedCount++;
                    }
                }
            }
        }

        /// <summary>
        /// Empty must stay the first member (value 0), because it is the state of a freshly
        /// allocated array.
        /// </summary>
        public enum CellState : byte
        {
            Empty,
            Open,
            Blocked
        }
    }
}
