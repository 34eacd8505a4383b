/*
 * Rasterises a road graph's node values, and optionally its link shapes, into a padded grid of
 * cells. It then traces contour rings per value band or per node group, fills enclosed regions by
 * interpolation or blur, and paints cells into a 4-byte-per-pixel buffer. Generate must run first:
 * it allocates the cells, writes node and link values, and marks the region reachable from
 * outside. Fill (or ClearUnvisited) may follow, then BuildContours and RenderBitmap read the
 * finished grid. When an executor is set, the rasterise, blur, fill and colour passes split into
 * TaskJobs that share the one cells array, each job taking a stride of nodes or columns, or a
 * strip of output columns.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using Resources;
using Routing;
using RenroRo.Shared;
using RenroRo.Tasks;

namespace App.Routing;

[DefaultMember("Item")]
internal sealed class ContourGrid : ContourBase, IDisposable, IProgressProducer
{
	/// <summary>
	/// Plain record of a segment between two grid points with its level, group and point list; it
	/// carries no behaviour of its own.
	/// </summary>
	public class LineSegment
	{
		public int StartX;

		public int StartY;

		public int EndX;

		public int EndY;

		public int Level;

		public int Group;

		public PointD[] Points;
	}

	/// <summary>
	/// Work slice for RasterizeWorker: a job handles indices Start, Start+Step, Start+2·Step and so
	/// on of NodeIds and LinkIds, so with three jobs job 1 takes indices 1, 4, 7 and no index is
	/// handled twice.
	/// </summary>
	private class RasterArgs
	{
		public int Start;

		public int Step;

		public int NodeCount;

		public int LinkCount;

		public int[] NodeIds;

		public int[] LinkIds;

		public bool IncludeLinks;
	}

	/// <summary>
	/// Empty marks a cell Generate has not touched, Line a cell holding a rasterised value, Blocked
	/// a barrier, Open a cell reachable from outside or from an inactive node, Marked a cell
	/// written by ExtendBorder and Smoothed a cell written by a fill or blur. The values start at
	/// 1, so a zeroed Cell has a Kind that matches none of them.
	/// </summary>
	internal enum CellKind : short
	{
		Empty = 1,
		Line,
		Blocked,
		Open,
		Marked,
		Smoothed
	}

	/// <summary>
	/// Cells are stored as cells[column][row]; IndexX and IndexY repeat the position so that copies
	/// sorted into lists, as SmoothFill makes, still know where they came from.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 4)]
	internal struct Cell
	{
		public double Value;

		/// <summary>
		/// Counts the active nodes rasterised into this cell; RasterizeWorker stops incrementing at
		/// 65000, below the ushort limit.
		/// </summary>
		public ushort HitCount;

		/// <summary>
		/// Stored as short, so a grid wider or taller than 32767 cells would not keep its indices
		/// here.
		/// </summary>
		public short IndexX;

		public short IndexY;

		public CellKind Kind;

		public int Group;
	}

	/// <summary>
	/// Solid is Average: every cell of an enclosed region gets the mean of the region's edge.
	/// </summary>
	internal enum FillMode : int
	{
		None,
		/// <summary>
		/// Linear fills like Inverse, but also makes CollectRegion reject any region that reaches a
		/// Blocked cell.
		/// </summary>
		Linear,
		Inverse,
		Nearest,
		Average,
		Smooth,
		Solid = Average
	}

	/// <summary>
	/// Byte order of a rendered pixel: Rgba writes B, G, R, A; Argb, also called Bgra, writes A,
	/// R, G, B.
	/// </summary>
	internal enum ColorFormat : int
	{
		/// <summary>
		/// Starts at 1, so a zero format falls through to the exception in ColorWorker.
		/// </summary>
		Argb = 1,
		Rgba,
		Bgra = Argb
	}

	/// <summary>
	/// One vertical strip of grid columns [StartX, EndX) by rows [StartY, EndY); Width, Height and
	/// the offsets describe the whole output buffer that every strip shares, and HitCount returns
	/// this strip's total.
	/// </summary>
	private class ColorFillArgs
	{
		public int StartX;

		public int EndX;

		public int HitCount;

		public int StartY;

		public int EndY;

		public int Width;

		public int Height;

		/// <summary>
		/// Grid column and row that map to the first pixel column and the bottom pixel row of the
		/// buffer.
		/// </summary>
		public int OffsetX;

		public int OffsetY;

		public ColorFormat Format;

		public DrawColor Color;

		public double Opacity;

		public bool Contrast;

		public byte[] Pixels;
	}

	/// <summary>
	/// TaskIndex picks which columns a blur job handles, taking every parallelTasks-th column;
	/// Columns holds the row-sorted Line and Blocked cells of each column, built by SmoothFill and
	/// only read by the jobs.
	/// </summary>
	private class BlurArgs
	{
		public int TaskIndex;

		public double Radius;

		public Cell[][] Columns;

		public BlurArgs(int taskIndex, double radius, Cell[][] columns)
		{
			TaskIndex = taskIndex;
			Radius = radius;
			Columns = columns;
		}
	}

	/// <summary>
	/// Arguments for one FillWorker job; every job gets the same Visited grid so a region is
	/// claimed only once.
	/// </summary>
	private class FillArgs
	{
		public FillMode Mode;

		public int TaskIndex;

		public int SampleCount;

		/// <summary>
		/// Shared between all fill jobs; CollectRegion sets it under a lock when more than one task
		/// runs.
		/// </summary>
		public BoolGrid Visited;
	}

	/// <summary>
	/// Relative neighbour position with its squared distance, used by ExtendBorder to spread values
	/// outwards in order of distance.
	/// </summary>
	private struct Offset
	{
		public int Dx;

		public int Dy;

		public int DistanceSquared;
	}

	/// <summary>
	/// Orders by squared distance, then Dx, then Dy, giving a total order: after (0,0) come (-1,0),
	/// (0,-1), (0,1), (1,0).
	/// </summary>
	private class OffsetComparer : IComparer<Offset>
	{
		public int Compare(Offset a, Offset b)
		{
			if (a.DistanceSquared < b.DistanceSquared)
			{
				return -1;
			}
			if (a.DistanceSquared > b.DistanceSquared)
			{
				return 1;
			}
			if (a.Dx < b.Dx)
			{
				return -1;
			}
			if (a.Dx > b.Dx)
			{
				return 1;
			}
			if (a.Dy < b.Dy)
			{
				return -1;
			}
			if (a.Dy > b.Dy)
			{
				return 1;
			}
			return 0;
		}
	}

	/// <summary>
	/// Heading of the corner walk in TraceGroupOutline; each case first steps one corner in its own
	/// direction and then chooses the next heading.
	/// </summary>
	private enum Direction
	{
		Up = 1,
		Left,
		Right,
		Down
	}

	/// <summary>
	/// A hole ring held back until every outline is traced; Level is its band index, used to find
	/// the level it belongs to.
	/// </summary>
	private struct SpacingEntry
	{
		public Polyline2 Line;

		public int Level;
	}

	/// <summary>
	/// Supplies node coordinates, links and their shape points, planar distances and the task
	/// dispatch.
	/// </summary>
	private RoadGraph graph;

	/// <summary>
	/// Supplies node values, the group of each node (Sequence), the thresholds used by ClampValues
	/// and the bounds used by the blur.
	/// </summary>
	private RouteGroupAnalyzer.ThresholdNodeGroup nodeGroup;

	/// <summary>
	/// Jagged by column and null until Generate; worker jobs lock a single column array when they
	/// update node cells.
	/// </summary>
	private Cell[][] cells;

	/// <summary>
	/// Column count including the margin on both sides, as set by Initialize.
	/// </summary>
	private int gridWidth;

	private int gridHeight;

	private int parallelTasks;

	/// <summary>
	/// Number of cells FloodSet has converted; FilledRatio subtracts it from the total, and
	/// ClearUnvisited resets it to 0.
	/// </summary>
	private int openCellCount;

	/// <summary>
	/// Target number of boundary cells sampled per filled cell by the interpolators.
	/// </summary>
	private int sampleCount;

	/// <summary>
	/// Initialize overwrites these defaults; Fill raises negative values to 0.
	/// </summary>
	private int innerLayers = 5;

	private int outerLayers;

	/// <summary>
	/// Padding in cells added on every side of the requested area.
	/// </summary>
	private int margin;

	/// <summary>
	/// Minimum point count a hole ring needs in BuildContours; the next field is the minimum for an
	/// outline ring.
	/// </summary>
	private int minCellsForLine = 10;

	private int minCellsForSmallLine = 14;

	private int smoothPasses = 1;

	/// <summary>
	/// Inclusive cell range inside which CollectRegion lists cells to fill; Initialize sets it to
	/// the grid without its margin, and SetClampRange can change it.
	/// </summary>
	private int clampMinX = -1;

	private int clampMinY = -1;

	private int clampMaxX = -1;

	private int clampMaxY = -1;

	/// <summary>
	/// Exclusive-max cell window for the blur, set by ComputeBlurBounds before each SmoothFill.
	/// </summary>
	private int blurMinX;

	private int blurMinY;

	private int blurMaxX;

	private int blurMaxY;

	private double minX;

	private double minY;

	private double maxX;

	private double maxY;

	private double cellWidth;

	private double cellHeight;

	private double halfCellWidth;

	private double halfCellHeight;

	/// <summary>
	/// -1 means not computed; FilledRatio caches its result here, and only Initialize resets it.
	/// </summary>
	private double filledRatio;

	/// <summary>
	/// Blur radius in cells; when 0, Fill derives it from FilledRatio before blurring.
	/// </summary>
	private double searchRadius;

	private double inverseCellWidth;

	private double inverseCellHeight;

	private double maxNodeValue = -1.0;

	/// <summary>
	/// Cut-off used by ExtendBorder and InverseDistance interpolation; 1.1 times this value is what
	/// barriers and the closed border count as.
	/// </summary>
	private double threshold;

	private double gridWidthDistance;

	/// <summary>
	/// Set by BuildContours to half and to one and a half times the planar length of one cell
	/// diagonal at the grid centre.
	/// </summary>
	private double minSegmentLength = -1.0;

	private double maxSegmentLength = -1.0;

	private double lineWeight = 1.0;

	private string title = StringTable.GetEntry845();

	/// <summary>
	/// When set, work is split into TaskJobs enqueued on its Worker; null means everything runs on
	/// the calling thread.
	/// </summary>
	private SingleInstanceGuard executor;

	private IRouteProgress progress;

	private bool disposed;

	private bool hasBorder = true;

	private bool smoothEdges;

	private bool outsideIsOpen = true;

	private bool markBoundary = true;

	private bool exactLevels;

	private bool useCustomBreaks;

	private bool dirty;

	/// <summary>
	/// Seed points for extra flood fills in Generate; nothing here removes them, so they apply to
	/// every later Generate.
	/// </summary>
	private List<PointD> extraPoints = new List<PointD>();

	/// <summary>
	/// Read by FillWorker as consecutive bands from 0 to the first entry, then entry to entry, with
	/// the last entry as the top.
	/// </summary>
	private double[] breaks;

	private int generatingThreadId;

	/// <summary>
	/// Direction d steps by (directionDx[d], directionDy[d]) and has angle 45·d degrees; 90 degrees
	/// steps to row − 1.
	/// </summary>
	private int[] directionDx = new int[8] { 1, 1, 0, -1, -1, -1, 0, 1 };

	private int[] directionDy = new int[8] { 0, -1, -1, -1, 0, 1, 1, 1 };

	private int[] directionAngles = new int[8] { 0, 45, 90, 135, 180, 225, 270, 315 };

	/// <summary>
	/// Sorted neighbour offsets from BuildOffsets; offsetRadius records the radius they were built
	/// for so a repeat call can skip the rebuild, and Generate sets it to -1 to force one.
	/// </summary>
	private Offset[] offsets;

	private int offsetCount;

	private int offsetRadius = -1;

	/// <summary>
	/// Side of the square weight table: weightCache holds 128 × 128 entries indexed dx·128+dy, and
	/// a 0 entry means the weight has not been computed yet. The table is static, so every instance
	/// shares it.
	/// </summary>
	private const int WeightCacheSize = 128;

	private static double[] weightCache = new double[16384];

	/// <summary>
	/// Builds a grid that always runs single-threaded, with no executor.
	/// </summary>
	public ContourGrid(RoadGraph roadGraph, RouteGroupAnalyzer.ThresholdNodeGroup group, int columns, int rows, double left, double bottom, double right, double top, bool openOutside, bool boundaryLinks, bool border, int inner, int outer, int samples)
	{
		Initialize(null, 1, roadGraph, group, columns, rows, left, bottom, right, top, openOutside, boundaryLinks, border, inner, outer, samples, null);
	}

	/// <summary>
	/// Same setup as the reporter overload but without a progress reporter.
	/// </summary>
	public ContourGrid(SingleInstanceGuard guard, int tasks, RoadGraph roadGraph, RouteGroupAnalyzer.ThresholdNodeGroup group, int columns, int rows, double left, double bottom, double right, double top, bool openOutside, bool boundaryLinks, bool border, int inner, int outer, int samples)
	{
		Initialize(guard, tasks, roadGraph, group, columns, rows, left, bottom, right, top, openOutside, boundaryLinks, border, inner, outer, samples, null);
	}

	public ContourGrid(SingleInstanceGuard guard, int tasks, RoadGraph roadGraph, RouteGroupAnalyzer.ThresholdNodeGroup group, int columns, int rows, double left, double bottom, double right, double top, bool openOutside, bool boundaryLinks, bool border, int inner, int outer, int samples, IRouteProgress reporter)
	{
		Initialize(guard, tasks, roadGraph, group, columns, rows, left, bottom, right, top, openOutside, boundaryLinks, border, inner, outer, samples, reporter);
	}

	/// <summary>
	/// Cell size comes from the unpadded bounds and counts, and the grid is then widened by margin
	/// cells on every side. For example, 100 columns over 0..1000 give a cellWidth of 10. With
	/// openOutside, a border, inner 5 and outer 3, the margin is 9 cells, so the grid has 118
	/// columns spanning -90..1090 and a clamp range of columns 9..108.
	/// </summary>
	private void Initialize(SingleInstanceGuard guard, int tasks, RoadGraph roadGraph, RouteGroupAnalyzer.ThresholdNodeGroup group, int columns, int rows, double left, double bottom, double right, double top, bool openOutside, bool boundaryLinks, bool border, int inner, int outer, int samples, IRouteProgress reporter)
	{
		cellWidth = (right - left) / columns;
		cellHeight = (top - bottom) / rows;
		inverseCellWidth = 1.0 / cellWidth;
		inverseCellHeight = 1.0 / cellHeight;
		halfCellWidth = cellWidth / 2.0;
		halfCellHeight = cellHeight / 2.0;
		filledRatio = -1.0;
		// Measured across the unpadded width along the vertical centre line.
		gridWidthDistance = roadGraph.DistanceGrid.GetPlanarDistance(left, (bottom + top) / 2.0, right, (bottom + top) / 2.0);
		// A border needs either an open outside or boundary links, so without both it is switched
		// off.
		if (!openOutside && !boundaryLinks)
		{
			border = false;
		}
		// With an open outside the margin must hold the inner and outer layers plus one empty
		// ring, so the flood from corner (0,0) can reach around everything.
		if (border)
		{
			hasBorder = true;
			innerLayers = inner;
			outerLayers = outer;
			if (openOutside)
			{
				margin = inner + outer + 1;
			}
			else
			{
				margin = 1;
			}
		}
		else
		{
			hasBorder = false;
			innerLayers = 0;
			outerLayers = 0;
			margin = 1;
		}
		// Bounds and counts grow together, so cellWidth and cellHeight stay the sizes computed
		// above.
		left -= cellWidth * margin;
		right += cellWidth * margin;
		bottom -= cellHeight * margin;
		top += cellHeight * margin;
		columns += 2 * margin;
		rows += 2 * margin;
		gridWidth = columns;
		gridHeight = rows;
		minX = left;
		maxX = right;
		minY = bottom;
		maxY = top;
		graph = roadGraph;
		nodeGroup = group;
		progress = reporter;
		sampleCount = samples;
		outsideIsOpen = openOutside;
		markBoundary = boundaryLinks;
		exactLevels = false;
		// The default fill range is the requested area without the margin.
		clampMinX = margin;
		clampMinY = margin;
		clampMaxX = columns - margin - 1;
		clampMaxY = rows - margin - 1;
		// Assigned through the properties so their tracing runs; Executor must be set before
		// ParallelTasks because setting Executor to null resets the task count to 1.
		if (guard != null)
		{
			Executor = guard;
			ParallelTasks = tasks;
		}
		else
		{
			executor = null;
			parallelTasks = 1;
		}
	}

	[SpecialName]
	public string Title()
	{
		return title;
	}

	[SpecialName]
	public void Title(string value)
	{
		title = value;
	}

	/// <summary>
	/// Used both as the number of jobs and as the stride each worker steps by.
	/// </summary>
	public int ParallelTasks
	{
		get
		{
			return parallelTasks;
		}
		set
		{
			Diagnostics2.Trace(Title(), value, parallelTasks, executor);
			parallelTasks = value;
		}
	}

	/// <summary>
	/// Clearing the executor also forces single-task work.
	/// </summary>
	public SingleInstanceGuard Executor
	{
		get
		{
			return executor;
		}
		set
		{
			Diagnostics2.Trace(value);
			if (value == null)
			{
				parallelTasks = 1;
			}
			executor = value;
		}
	}

	/// <summary>
	/// Only detaches the executor; the cell arrays stay usable.
	/// </summary>
	public void Dispose()
	{
		Dispose(disposing: true);
		GC.SuppressFinalize(this);
	}

	private void Dispose(bool disposing)
	{
		if (!disposed)
		{
			disposed = true;
			if (disposing)
			{
				Executor = null;
			}
		}
	}

	[SpecialName]
	public double MaxY()
	{
		return maxY;
	}

	[SpecialName]
	public double MaxX()
	{
		return maxX;
	}

	[SpecialName]
	public double MinY()
	{
		return minY;
	}

	[SpecialName]
	public double MinX()
	{
		return minX;
	}

	public double Threshold
	{
		get
		{
			return threshold;
		}
		set
		{
			threshold = value;
		}
	}

	public int GridHeight2
	{
		get
		{
			return gridHeight;
		}
	}

	public int GridWidth2
	{
		get
		{
			return gridWidth;
		}
	}

	public int Margin
	{
		get
		{
			return margin;
		}
	}

	[SpecialName]
	public double CellHeight()
	{
		return cellHeight;
	}

	[SpecialName]
	public double CellWidth()
	{
		return cellWidth;
	}

	public int MinCellsForLine
	{
		get
		{
			return minCellsForLine;
		}
		set
		{
			minCellsForLine = Math.Max(value, 0);
		}
	}

	public int MinCellsForSmallLine
	{
		get
		{
			return minCellsForSmallLine;
		}
		set
		{
			minCellsForSmallLine = Math.Max(value, 0);
		}
	}

	public bool ExactLevels
	{
		get
		{
			return exactLevels;
		}
		set
		{
			exactLevels = value;
		}
	}

	[SpecialName]
	public IRouteProgress Progress()
	{
		return progress;
	}

	[SpecialName]
	public void Progress(IRouteProgress value)
	{
		progress = value;
	}

	public bool HasBorder
	{
		get
		{
			return hasBorder;
		}
	}

	public bool UseCustomBreaks
	{
		get
		{
			return useCustomBreaks;
		}
		set
		{
			useCustomBreaks = value;
		}
	}

	public double[] Breaks
	{
		get
		{
			return breaks;
		}
		set
		{
			breaks = value;
		}
	}

	/// <summary>
	/// Cell is a struct, so the caller gets a copy and changing it does not touch the grid.
	/// </summary>
	[SpecialName]
	public Cell GetCell(int column, int row)
	{
		return cells[column][row];
	}

	/// <summary>
	/// Coordinates outside the grid map to the nearest edge cell through ColumnAt and RowAt.
	/// </summary>
	[SpecialName]
	public Cell GetCellAt(double x, double y)
	{
		return cells[ColumnAt(x)][RowAt(y)];
	}

	public bool Dirty
	{
		get
		{
			return dirty;
		}
		set
		{
			dirty = value;
		}
	}

	public bool SmoothEdges
	{
		get
		{
			return smoothEdges;
		}
		set
		{
			smoothEdges = value;
		}
	}

	public int SmoothPasses
	{
		get
		{
			return smoothPasses;
		}
		set
		{
			smoothPasses = value;
		}
	}

	public double LineWeight
	{
		get
		{
			return lineWeight;
		}
		set
		{
			lineWeight = value;
		}
	}

	/// <summary>
	/// All four bounds are inclusive cell indices; they limit which cells CollectRegion lists for
	/// filling.
	/// </summary>
	public void SetClampRange(int minColumn, int minRow, int maxColumn, int maxRow)
	{
		clampMinX = minColumn;
		clampMinY = minRow;
		clampMaxX = maxColumn;
		clampMaxY = maxRow;
	}

	/// <summary>
	/// Truncates the scaled position and clamps it to the grid. For example, with minX 0, maxX 100
	/// and 10 columns, x = 37 gives column 3 and x = 100 gives 10, clamped to 9.
	/// </summary>
	public int ColumnAt(double x)
	{
		int column = (int)(gridWidth * (x - minX) / (maxX - minX));
		if (column >= gridWidth)
		{
			column = gridWidth - 1;
		}
		else if (column < 0)
		{
			column = 0;
		}
		return column;
	}

	public int RowAt(double y)
	{
		int row = (int)(gridHeight * (y - minY) / (maxY - minY));
		if (row >= gridHeight)
		{
			row = gridHeight - 1;
		}
		else if (row < 0)
		{
			row = 0;
		}
		return row;
	}

	public int InnerLayers
	{
		get
		{
			return innerLayers;
		}
	}

	public int OuterLayers
	{
		get
		{
			return outerLayers;
		}
	}

	/// <summary>
	/// With center false this returns the cell's left edge rather than its middle.
	/// </summary>
	public double CellCenterX(int column, bool center)
	{
		if (center)
		{
			return minX + (column + 0.5) * cellWidth;
		}
		return minX + column * cellWidth;
	}

	public double CellCenterY(int row, bool center)
	{
		if (center)
		{
			return minY + (row + 0.5) * cellHeight;
		}
		return minY + row * cellHeight;
	}

	public void GetCellBounds(int column, int row, out double left, out double bottom, out double right, out double top)
	{
		left = cellWidth * column + minX;
		bottom = cellHeight * row + minY;
		right = cellWidth * (column + 1) + minX;
		top = cellHeight * (row + 1) + minY;
	}

	/// <summary>
	/// Counts Line and Blocked cells inside the margin, but divides by every cell that FloodSet did
	/// not open, margin included. For example, in a 20 × 20 grid with 36 such cells and 300 opened
	/// cells the ratio is 36 / 100 = 0.36. The first result is cached, and cells must already
	/// exist.
	/// </summary>
	[SpecialName]
	public double FilledRatio()
	{
		if (filledRatio == -1.0)
		{
			int count = 0;
			for (int i = margin; i < gridWidth - margin; i++)
			{
				for (int j = margin; j < gridHeight - margin; j++)
				{
					if (cells[i][j].Kind == CellKind.Line || cells[i][j].Kind == CellKind.Blocked)
					{
						count++;
					}
				}
			}
			filledRatio = (double)count / (gridWidth * gridHeight - openCellCount);
		}
		return filledRatio;
	}

	[SpecialName]
	public double SearchRadius()
	{
		return searchRadius;
	}

	[SpecialName]
	public void SearchRadius(double value)
	{
		searchRadius = value;
	}

	/// <summary>
	/// Line, Marked and Smoothed all carry a usable value.
	/// </summary>
	public bool IsContour(int column, int row)
	{
		CellKind kind = cells[column][row].Kind;
		if (kind == CellKind.Line || kind == CellKind.Marked || kind == CellKind.Smoothed)
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// Open and Blocked both count here, as cells without a usable value.
	/// </summary>
	public bool IsOpen(int column, int row)
	{
		CellKind kind = cells[column][row].Kind;
		if (kind == CellKind.Open || kind == CellKind.Blocked)
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// Tests the four edge neighbours, and the four corner ones when diagonals is set; positions
	/// off the grid are skipped.
	/// </summary>
	public bool HasNeighbourOfKind(int column, int row, bool diagonals, CellKind kind)
	{
		if (column > 0 && cells[column - 1][row].Kind == kind)
		{
			return true;
		}
		if (column < gridWidth - 1 && cells[column + 1][row].Kind == kind)
		{
			return true;
		}
		if (row > 0 && cells[column][row - 1].Kind == kind)
		{
			return true;
		}
		if (row < gridHeight - 1 && cells[column][row + 1].Kind == kind)
		{
			return true;
		}
		if (diagonals)
		{
			if (column > 0 && row > 0 && cells[column - 1][row - 1].Kind == kind)
			{
				return true;
			}
			if (column < gridWidth - 1 && row > 0 && cells[column + 1][row - 1].Kind == kind)
			{
				return true;
			}
			if (column > 0 && row < gridHeight - 1 && cells[column - 1][row + 1].Kind == kind)
			{
				return true;
			}
			if (column < gridWidth - 1 && row < gridHeight - 1 && cells[column + 1][row + 1].Kind == kind)
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// An Empty neighbour decides first, so it yields true even if an Open neighbour also exists;
	/// an Open neighbour with no Empty one yields false before any value is compared.
	/// </summary>
	public bool HasNeighbourAbove(int column, int row, bool diagonals, double value)
	{
		if (HasNeighbourOfKind(column, row, diagonals, CellKind.Empty))
		{
			return true;
		}
		if (HasNeighbourOfKind(column, row, diagonals, CellKind.Open))
		{
			return false;
		}
		if (column > 0 && cells[column - 1][row].Value > value)
		{
			return true;
		}
		if (column < gridWidth - 1 && cells[column + 1][row].Value > value)
		{
			return true;
		}
		if (row > 0 && cells[column][row - 1].Value > value)
		{
			return true;
		}
		if (row < gridHeight - 1 && cells[column][row + 1].Value > value)
		{
			return true;
		}
		if (diagonals)
		{
			if (column > 0 && row > 0 && cells[column - 1][row - 1].Value > value)
			{
				return true;
			}
			if (column < gridWidth - 1 && row > 0 && cells[column + 1][row - 1].Value > value)
			{
				return true;
			}
			if (column > 0 && row < gridHeight - 1 && cells[column - 1][row + 1].Value > value)
			{
				return true;
			}
			if (column < gridWidth - 1 && row < gridHeight - 1 && cells[column + 1][row + 1].Value > value)
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Positions off the grid are ignored, so a corner cell is judged on only its two or three
	/// neighbours inside the grid.
	/// </summary>
	public bool AllNeighboursOfKind(int column, int row, bool diagonals, CellKind kind)
	{
		if (column > 0 && cells[column - 1][row].Kind != kind)
		{
			return false;
		}
		if (column < gridWidth - 1 && cells[column + 1][row].Kind != kind)
		{
			return false;
		}
		if (row > 0 && cells[column][row - 1].Kind != kind)
		{
			return false;
		}
		if (row < gridHeight - 1 && cells[column][row + 1].Kind != kind)
		{
			return false;
		}
		if (diagonals)
		{
			if (column > 0 && row > 0 && cells[column - 1][row - 1].Kind != kind)
			{
				return false;
			}
			if (column < gridWidth - 1 && row > 0 && cells[column + 1][row - 1].Kind != kind)
			{
				return false;
			}
			if (column > 0 && row < gridHeight - 1 && cells[column - 1][row + 1].Kind != kind)
			{
				return false;
			}
			if (column < gridWidth - 1 && row < gridHeight - 1 && cells[column + 1][row + 1].Kind != kind)
			{
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// True only when this cell is Open or Blocked and at least one neighbour carries a contour
	/// value.
	/// </summary>
	public bool TouchesOpen(int column, int row, bool diagonals)
	{
		if (!IsOpen(column, row))
		{
			return false;
		}
		if (column > 0 && IsContour(column - 1, row))
		{
			return true;
		}
		if (column < gridWidth - 1 && IsContour(column + 1, row))
		{
			return true;
		}
		if (row > 0 && IsContour(column, row - 1))
		{
			return true;
		}
		if (row < gridHeight - 1 && IsContour(column, row + 1))
		{
			return true;
		}
		if (diagonals)
		{
			if (column > 0 && row > 0 && IsContour(column - 1, row - 1))
			{
				return true;
			}
			if (column < gridWidth - 1 && row > 0 && IsContour(column + 1, row - 1))
			{
				return true;
			}
			if (column > 0 && row < gridHeight - 1 && IsContour(column - 1, row + 1))
			{
				return true;
			}
			if (column < gridWidth - 1 && row < gridHeight - 1 && IsContour(column + 1, row + 1))
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Mirror of TouchesOpen: this cell must carry a contour value and a neighbour must be Open or
	/// Blocked.
	/// </summary>
	public bool TouchesContour(int column, int row, bool diagonals)
	{
		if (!IsContour(column, row))
		{
			return false;
		}
		if (column > 0 && IsOpen(column - 1, row))
		{
			return true;
		}
		if (column < gridWidth - 1 && IsOpen(column + 1, row))
		{
			return true;
		}
		if (row > 0 && IsOpen(column, row - 1))
		{
			return true;
		}
		if (row < gridHeight - 1 && IsOpen(column, row + 1))
		{
			return true;
		}
		if (diagonals)
		{
			if (column > 0 && row > 0 && IsOpen(column - 1, row - 1))
			{
				return true;
			}
			if (column < gridWidth - 1 && row > 0 && IsOpen(column + 1, row - 1))
			{
				return true;
			}
			if (column > 0 && row < gridHeight - 1 && IsOpen(column - 1, row + 1))
			{
				return true;
			}
			if (column < gridWidth - 1 && row < gridHeight - 1 && IsOpen(column + 1, row + 1))
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Leaves the outermost ring untouched, so the corner flood in Generate always has a path
	/// around the grid.
	/// </summary>
	private void SetLineCell(int column, int row, double value, int group)
	{
		if (column < 1 || column >= gridWidth - 1 || row < 1 || row >= gridHeight - 1)
		{
			return;
		}
		// Keeps the smallest value per cell: a Line cell is overwritten only by a lower value. A
		// group of -1 keeps the cell's previous group.
		if (value >= 0.0 && (cells[column][row].Kind != CellKind.Line || cells[column][row].Value > value))
		{
			cells[column][row].Value = value;
			cells[column][row].Kind = CellKind.Line;
			if (group != -1)
			{
				cells[column][row].Group = group;
				return;
			}
		}
		// -1 marks a barrier, which never replaces an existing Line cell; other negative values
		// change nothing.
		if (value == -1.0 && cells[column][row].Kind != CellKind.Line)
		{
			cells[column][row].Kind = CellKind.Blocked;
		}
	}

	/// <summary>
	/// Bresenham line between two cells, passing a value that changes linearly from value1 to
	/// value2 and switching from group1 to group2 past the midpoint; SetLineCell discards cells
	/// outside the grid.
	/// </summary>
	private void DrawLine(int x1, int y1, double value1, int group1, int x2, int y2, double value2, int group2)
	{
		int dx = x1 - x2;
		int dy = y1 - y2;
		if (dx < 0)
		{
			dx = -dx;
		}
		if (dy < 0)
		{
			dy = -dy;
		}
		bool steep = false;
		// Swaps axes so the loop always runs along the longer axis; steep then swaps each
		// coordinate back when writing.
		if (dx < dy)
		{
			steep = true;
			int swap = y1;
			y1 = x1;
			x1 = swap;
			swap = y2;
			y2 = x2;
			x2 = swap;
			swap = dx;
			dx = dy;
			dy = swap;
		}
		int error = 2 * dy - dx;
		// Orders the ends so x increases, carrying each end's value and group with it.
		if (x1 > x2)
		{
			int swapX = x1;
			x1 = x2;
			x2 = swapX;
			int swapY = y1;
			y1 = y2;
			y2 = swapY;
			double swapValue = value1;
			value1 = value2;
			value2 = swapValue;
			int swapGroup = group1;
			group1 = group2;
			group2 = swapGroup;
		}
		int x = x1;
		int y = y1;
		// When both ends share a column this is not a finite number, but the loop below does not
		// run, so it is never used.
		double step = (value2 - value1) / (x2 - x);
		int group = group1;
		if (steep)
		{
			SetLineCell(y, x, value1, group);
		}
		else
		{
			SetLineCell(x, y, value1, group);
		}
		while (x < x2)
		{
			x++;
			value1 += step;
			// Switches once the remaining distance is shorter than the distance covered: with x1 0
			// and x2 10, x = 5 keeps group1 and x = 6 takes group2.
			if (group == group1 && x2 - x < x - x1)
			{
				group = group2;
			}
			// On a minor-axis step the cell is written both before and after y moves, so
			// consecutive line cells always share an edge and never touch only at a corner.
			if (error < 0)
			{
				error += 2 * dy;
			}
			else
			{
				if (steep)
				{
					SetLineCell(y, x, value1, group);
				}
				else
				{
					SetLineCell(x, y, value1, group);
				}
				if (y1 < y2)
				{
					y++;
				}
				else
				{
					y--;
				}
				error += 2 * (dy - dx);
			}
			if (steep)
			{
				SetLineCell(y, x, value1, group);
			}
			else
			{
				SetLineCell(x, y, value1, group);
			}
		}
	}

	/// <summary>
	/// Rebuilds the grid from scratch, so every earlier fill, blur or trace result is lost.
	/// </summary>
	public void Generate(bool includeLinks)
	{
		if (progress != null)
		{
			progress.RaiseEvent(this, StringTable.GetEntry846(), 0.0, false, null);
		}
		// Every cell starts Empty with value -1 and group -1.
		cells = new Cell[gridWidth][];
		for (int i = 0; i < gridWidth; i++)
		{
			cells[i] = new Cell[gridHeight];
			for (int j = 0; j < gridHeight; j++)
			{
				cells[i][j].Kind = CellKind.Empty;
				cells[i][j].Value = -1.0;
				cells[i][j].IndexX = (short)i;
				cells[i][j].IndexY = (short)j;
				cells[i][j].HitCount = 0;
				cells[i][j].Group = -1;
			}
		}
		if (progress != null)
		{
			progress.RaiseEvent(this, StringTable.GetEntry846(), 0.1, false, null);
		}
		// A new grid invalidates the cached ExtendBorder offsets.
		offsetRadius = -1;
		generatingThreadId = Thread.CurrentThread.ManagedThreadId;
		int[] nodeIds = nodeGroup.NodeIds;
		int[] linkIds = nodeGroup.GetIndicesOfKind(RouteGroupAnalyzer.NodeKind.Link);
		// Without an executor one RasterArgs covers every node and link with step 1.
		if (executor == null)
		{
			RasterArgs rasterArgs = new RasterArgs();
			rasterArgs.Start = 0;
			rasterArgs.Step = 1;
			rasterArgs.NodeIds = nodeIds;
			rasterArgs.LinkIds = linkIds;
			rasterArgs.NodeCount = nodeIds.Length;
			rasterArgs.LinkCount = linkIds.Length;
			rasterArgs.IncludeLinks = includeLinks;
			RasterizeWorker(rasterArgs);
		}
		else
		{
			// One job per task, each taking a stride of the node and link lists; all jobs are
			// queued and then passed with the executor to graph.ApplySections.
			RasterArgs[] jobArgs = new RasterArgs[parallelTasks];
			List<TaskJob> jobs = new List<TaskJob>();
			for (int k = 0; k < parallelTasks; k++)
			{
				jobArgs[k] = new RasterArgs();
				jobArgs[k].IncludeLinks = includeLinks;
				jobArgs[k].Start = k;
				jobArgs[k].Step = parallelTasks;
				jobArgs[k].NodeIds = nodeIds;
				jobArgs[k].LinkIds = linkIds;
				jobArgs[k].NodeCount = nodeIds.Length;
				jobArgs[k].LinkCount = linkIds.Length;
				TaskJob job = new TaskJob(new TaskDelegateArg(RasterizeWorker), jobArgs[k]);
				jobs.Add(job);
				executor.Worker.Enqueue(job);
			}
			graph.ApplySections(executor, jobs.ToArray());
		}
		BoolGrid visited = null;
		// The corner cell lies in the margin, which rasterisation never writes, so this flood
		// opens every Empty cell connected to the outside.
		if (outsideIsOpen)
		{
			FloodSet(0, 0, CellKind.Open, -1.0);
			if (extraPoints != null && extraPoints.Count > 0)
			{
				for (int l = 0; l < extraPoints.Count; l++)
				{
					int column = ColumnAt(extraPoints[l].X);
					int row = RowAt(extraPoints[l].Y);
					if (cells[column][row].Kind == CellKind.Empty)
					{
						FloodSet(column, row, CellKind.Open, -1.0);
					}
				}
			}
		}
		else
		{
			// Without an open outside the reachable area is only recorded in visited. This must
			// happen before SetBorder, because once the ring is Line the flood from (0,0) would
			// stop at once.
			visited = new BoolGrid(gridWidth, gridHeight);
			FloodMark(0, 0, visited);
			if (extraPoints != null && extraPoints.Count > 0)
			{
				for (int m = 0; m < extraPoints.Count; m++)
				{
					int column = ColumnAt(extraPoints[m].X);
					int row = RowAt(extraPoints[m].Y);
					if (cells[column][row].Kind == CellKind.Empty && !visited[column, row])
					{
						FloodMark(column, row, visited);
					}
				}
			}
			// The outermost ring becomes a wall valued 1.1 times the threshold with a group no
			// node uses.
			SetBorder(CellKind.Line, threshold * 1.1, int.MaxValue);
		}
		// Each end node of a boundary link seeds an Open flood when its cell is Empty, not yet
		// reached and enclosed; IsEnclosed records what it reaches in visited, so a later end in
		// the same region is skipped.
		if (markBoundary && nodeGroup.JunctionCount > 0)
		{
			int[] boundaryLinks = nodeGroup.GetIndicesOfKind(RouteGroupAnalyzer.NodeKind.BoundaryLink);
			if (boundaryLinks != null && boundaryLinks.Length != 0)
			{
				if (visited == null)
				{
					visited = new BoolGrid(gridWidth, gridHeight);
				}
				for (int n = 0; n < boundaryLinks.Length; n++)
				{
					int node = graph.Links[boundaryLinks[n]].FromNode;
					double x = graph.NodeX[node];
					double y = graph.NodeY[node];
					int column = ColumnAt(x);
					int row = RowAt(y);
					if (column >= 0 && column < gridWidth && row >= 0 && row < gridHeight && cells[column][row].Kind == CellKind.Empty && !visited[column, row] && IsEnclosed(column, row, visited))
					{
						FloodSet(column, row, CellKind.Open, -1.0);
					}
					node = graph.Links[boundaryLinks[n]].ToNode;
					x = graph.NodeX[node];
					y = graph.NodeY[node];
					column = ColumnAt(x);
					row = RowAt(y);
					if (column >= 0 && column < gridWidth && row >= 0 && row < gridHeight && cells[column][row].Kind == CellKind.Empty && !visited[column, row] && IsEnclosed(column, row, visited))
					{
						FloodSet(column, row, CellKind.Open, -1.0);
					}
				}
			}
		}
		if (progress != null)
		{
			progress.RaiseEvent(this, StringTable.GetEntry846(), 1.0, true, null);
		}
	}

	/// <summary>
	/// Writes each handled node into its cell, then draws each handled link as cell lines whose
	/// values run between its end nodes' values. Cell indices come from truncation, not ColumnAt,
	/// so they are not clamped.
	/// </summary>
	private object RasterizeWorker(object state)
	{
		RasterArgs args = (RasterArgs)state;
		int nodeCount = args.NodeCount;
		int counter = 0;
		int start = args.Start;
		int step = args.Step;
		int[] nodeIds = args.NodeIds;
		int[] linkIds = args.LinkIds;
		// Only job 0 reports progress, once every 10001 nodes it handles.
		for (int i = start; i < nodeCount; i += step)
		{
			int node = nodeIds[i];
			if (start == 0 && progress != null)
			{
				if (counter == 10000)
				{
					progress.RaiseEvent(this, StringTable.GetEntry846(), 0.1 + 0.4 * node / nodeCount, false, null);
					counter = 0;
				}
				else
				{
					counter++;
				}
			}
			double x = graph.NodeX[node];
			double y = graph.NodeY[node];
			int column = (int)((x - minX) * inverseCellWidth);
			int row = (int)((y - minY) * inverseCellHeight);
			// Nodes outside the grid or on its outermost ring are ignored.
			if (column < 1 || column >= gridWidth - 1 || row < 1 || row >= gridHeight - 1)
			{
				continue;
			}
			double value = nodeGroup.GetNodeValue(node);
			if (value > maxNodeValue)
			{
				maxNodeValue = value;
			}
			// Nodes without a value, or inactive ones, open an Empty cell and never override a
			// Line cell.
			if (value == -1.0 || !graph.IsNodeActive(node))
			{
				if (cells[column][row].Kind == CellKind.Empty)
				{
					cells[column][row].Kind = CellKind.Open;
				}
				continue;
			}
			// Several jobs may hit the same cell, so updates lock that cell's column array.
			lock (cells[column])
			{
				if (cells[column][row].HitCount < 65000)
				{
					cells[column][row].HitCount++;
				}
				// The lowest value wins and brings its node's group along.
				if (value < cells[column][row].Value || cells[column][row].Kind != CellKind.Line)
				{
					cells[column][row].Kind = CellKind.Line;
					cells[column][row].Value = value;
					cells[column][row].Group = nodeGroup.Sequence[node];
				}
			}
		}
		// Links follow the nodes, so line cells drawn here only replace node cells that hold a
		// higher value.
		if (args.IncludeLinks)
		{
			int linkCount = args.LinkCount;
			counter = 0;
			for (int j = start; j < linkCount; j += step)
			{
				int link = linkIds[j];
				if (counter == 10000 && start == 0)
				{
					if (progress != null)
					{
						progress.RaiseEvent(this, StringTable.GetEntry846(), 0.5 + 0.5 * link / graph.LinkCount, false, null);
					}
					counter = 0;
				}
				else
				{
					counter++;
				}
				int fromNode = graph.Links[link].FromNode;
				int toNode = graph.Links[link].ToNode;
				double fromX = graph.NodeX[fromNode];
				double fromY = graph.NodeY[fromNode];
				double toX = graph.NodeX[toNode];
				double toY = graph.NodeY[toNode];
				// A link is skipped only when both ends lie outside the padded bounds.
				if ((fromX < minX || fromX > maxX || fromY < minY || fromY > maxY) && (toX < minX || toX > maxX || toY < minY || toY > maxY))
				{
					continue;
				}
				int fromColumn = (int)((fromX - minX) * inverseCellWidth);
				int fromRow = (int)((fromY - minY) * inverseCellHeight);
				int toColumn = (int)((toX - minX) * inverseCellWidth);
				int toRow = (int)((toY - minY) * inverseCellHeight);
				// Ends in the same or adjacent cells add nothing beyond the node cells themselves.
				if (fromColumn >= toColumn - 1 && fromColumn <= toColumn + 1 && fromRow >= toRow - 1 && fromRow <= toRow + 1)
				{
					continue;
				}
				PointD[] points = graph.GetLinkPoints(link);
				int fromGroup = nodeGroup.Sequence[fromNode];
				int toGroup = nodeGroup.Sequence[toNode];
				// With shape points, each segment's end value is the start value plus the value
				// range times the fraction of the link's length walked so far.
				if (points != null)
				{
					int segmentCount = points.Length - 1;
					double fromValue = nodeGroup.GetNodeValue(fromNode);
					double valueRange = nodeGroup.GetNodeValue(toNode) - fromValue;
					double distance = 0.0;
					double linkLength = graph.Links[link].Length;
					double previousValue = 0.0;
					bool switched = false;
					for (int k = 0; k < segmentCount; k++)
					{
						fromColumn = (int)((points[k].X - minX) * inverseCellWidth);
						fromRow = (int)((points[k].Y - minY) * inverseCellHeight);
						toColumn = (int)((points[k + 1].X - minX) * inverseCellWidth);
						toRow = (int)((points[k + 1].Y - minY) * inverseCellHeight);
						// The last segment uses the link's stored length, so its fraction is
						// exactly 1 and it ends on the to-node's value.
						if (k == segmentCount - 1)
						{
							distance = linkLength;
						}
						else
						{
							distance += graph.DistanceGrid.GetPlanarDistance(points[k].X, points[k].Y, points[k + 1].X, points[k + 1].Y);
						}
						// Segments that stay inside one cell are skipped, but their length still
						// counts, and the next drawn segment starts from the last drawn value.
						if (fromColumn == toColumn && fromRow == toRow && k != segmentCount - 1)
						{
							continue;
						}
						double fraction = distance / linkLength;
						double currentValue = valueRange * fraction;
						// Segments ending before half the length use the from-group; the first one
						// to pass half switches inside DrawLine, and later ones use the to-group.
						// For example, cumulative fractions 0.3, 0.6 and 1.0 give from, mixed, to.
						if (fraction < 0.5)
						{
							DrawLine(fromColumn, fromRow, previousValue + fromValue, fromGroup, toColumn, toRow, currentValue + fromValue, fromGroup);
						}
						else if (switched)
						{
							DrawLine(fromColumn, fromRow, previousValue + fromValue, toGroup, toColumn, toRow, currentValue + fromValue, toGroup);
						}
						else
						{
							DrawLine(fromColumn, fromRow, previousValue + fromValue, fromGroup, toColumn, toRow, currentValue + fromValue, toGroup);
							switched = true;
						}
						previousValue = currentValue;
					}
				}
				else
				{
					// Without shape points the link is one straight cell line between its node
					// cells.
					DrawLine(fromColumn, fromRow, nodeGroup.GetNodeValue(fromNode), fromGroup, toColumn, toRow, nodeGroup.GetNodeValue(toNode), toGroup);
				}
			}
		}
		return null;
	}

	/// <summary>
	/// Sorts copied cells by row so FindInRange can binary-search them.
	/// </summary>
	private int CompareByRow(Cell a, Cell b)
	{
		if (a.IndexY < b.IndexY)
		{
			return -1;
		}
		if (a.IndexY > b.IndexY)
		{
			return 1;
		}
		return 0;
	}

	/// <summary>
	/// Binary search over row-sorted cells for any entry whose row lies in [fromRow, toRow]; it
	/// returns some match, not the first, and -1 when none exists. The array must not be empty. For
	/// example, rows 2, 5, 9, 14 with range 8..12 return index 2.
	/// </summary>
	private int FindInRange(Cell[] column, int fromRow, int toRow)
	{
		int low = 0;
		int high = column.Length - 1;
		do
		{
			// Addition binds tighter than the shift, so this is (low + high) / 2.
			int middle = low + high >> 1;
			int row = column[middle].IndexY;
			if (row > toRow)
			{
				high = middle - 1;
			}
			else
			{
				// A row in range ends the search; a row below the range moves the search upwards.
				if (row >= fromRow)
				{
					return middle;
				}
				low = middle + 1;
			}
		}
		while (low <= high);
		return -1;
	}

	/// <summary>
	/// Added points take effect at the next Generate.
	/// </summary>
	public void AddPoint(double x, double y)
	{
		extraPoints.Add(new PointD(x, y));
	}

	/// <summary>
	/// Pairs are taken up to the length of xs, so ys must be at least as long.
	/// </summary>
	public void AddPoints(double[] xs, double[] ys)
	{
		if (xs != null && ys != null)
		{
			for (int i = 0; i < xs.Length; i++)
			{
				AddPoint(xs[i], ys[i]);
			}
		}
	}

	public void AddPoints(PointD[] points)
	{
		if (points != null)
		{
			for (int i = 0; i < points.Length; i++)
			{
				AddPoint(points[i].X, points[i].Y);
			}
		}
	}

	/// <summary>
	/// Run after the blur: values are capped at MaxThreshold, cells at or above MinThreshold become
	/// Line, and all others become Blocked with -1, so Smoothed cells no longer remain.
	/// </summary>
	private void ClampValues()
	{
		for (int i = 0; i < gridWidth; i++)
		{
			for (int j = 0; j < gridHeight; j++)
			{
				// A cell still at -1 becomes Blocked unless MinThreshold is at most -1.
				if (cells[i][j].Value > nodeGroup.MaxThreshold)
				{
					cells[i][j].Value = nodeGroup.MaxThreshold;
				}
				if (cells[i][j].Value >= nodeGroup.MinThreshold)
				{
					cells[i][j].Kind = CellKind.Line;
				}
				else
				{
					cells[i][j].Kind = CellKind.Blocked;
					cells[i][j].Value = -1.0;
				}
			}
		}
	}

	/// <summary>
	/// Shifts a cell-centre coordinate towards where level is crossed between this cell and a lower
	/// neighbour along one axis; scale is the inverse cell size, so the shift comes out in
	/// coordinate units.
	/// </summary>
	private double InterpolateEdge(int column, int row, double before, double value, double after, double position, double level, double scale)
	{
		// A missing value counts as lying above the level.
		if (value == -1.0)
		{
			value = level * 1.1;
		}
		if (value < level)
		{
			return position;
		}
		// Neighbours that are both missing or both above the level leave nothing to interpolate
		// against.
		if ((before == -1.0 || before > level) && (after == -1.0 || after > level))
		{
			return position;
		}
		// Equal values would make a divisor zero, so the position is returned unchanged.
		if (before == value)
		{
			return position;
		}
		if (before == after)
		{
			return position;
		}
		if (value == after)
		{
			return position;
		}
		// Only the before side lies below the level. For example, with value 12, before 8, level
		// 10 and scale 0.5, the shift is -2 / (4 × 0.5) = -1, one unit towards the before
		// neighbour.
		if (before != -1.0 && before < level && (after == -1.0 || after > level))
		{
			return position + (level - value) / ((value - before) * scale);
		}
		if ((before == -1.0 || before > level) && after != -1.0 && after < level)
		{
			return position + (level - value) / ((after - value) * scale);
		}
		// Both sides lie below the level, so the two one-sided shifts are averaged.
		if (before != -1.0 && before < level && after != -1.0 && after < level)
		{
			return position + 0.5 * ((level - value) / ((value - before) * scale) + (level - value) / ((after - value) * scale));
		}
		return position;
	}

	/// <summary>
	/// Planar length of cellCount cells along one axis, measured from the grid centre.
	/// </summary>
	public double MeasureAlong(double cellCount, bool horizontal)
	{
		double centerX = (maxX + minX) / 2.0;
		double centerY = (maxY + minY) / 2.0;
		if (horizontal)
		{
			return graph.DistanceGrid.GetPlanarDistance(centerX, centerY, centerX + cellCount * cellWidth, centerY);
		}
		return graph.DistanceGrid.GetPlanarDistance(centerX, centerY, centerX, centerY + cellCount * cellHeight);
	}

	/// <summary>
	/// Inverse of MeasureAlong: if one cell spans 250 units at the centre, 1000 units give 4 cells.
	/// </summary>
	public double ScaleMeasure(double distance, bool horizontal)
	{
		double centerX = (maxX + minX) / 2.0;
		double centerY = (maxY + minY) / 2.0;
		if (horizontal)
		{
			return distance / graph.DistanceGrid.GetPlanarDistance(centerX, centerY, centerX + cellWidth, centerY);
		}
		return distance / graph.DistanceGrid.GetPlanarDistance(centerX, centerY, centerX, centerY + cellHeight);
	}

	/// <summary>
	/// The four Leads tests check the four cell edges meeting at corner (column, row), the
	/// lower-left corner of that cell. An edge counts when exactly one of its two cells lies in
	/// [lower, upper) on a fixed side, or when only that cell has the group. This one compares
	/// cells (column − 1, row) and (column, row), and the grid edge counts as leading.
	/// </summary>
	private bool LeadsLeft(int column, int row, double lower, double upper, int group)
	{
		if (column > 0)
		{
			if ((cells[column - 1][row].Value >= lower && cells[column - 1][row].Value < upper && !(cells[column][row].Value >= lower && cells[column][row].Value < upper)) || (cells[column - 1][row].Group == group && cells[column][row].Group != group))
			{
				return true;
			}
			return false;
		}
		return true;
	}

	/// <summary>
	/// Compares cells (column, row) and (column, row − 1); at row 0 it always leads.
	/// </summary>
	private bool LeadsRight(int column, int row, double lower, double upper, int group)
	{
		if (row > 0)
		{
			if ((cells[column][row].Value >= lower && cells[column][row].Value < upper && !(cells[column][row - 1].Value >= lower && cells[column][row - 1].Value < upper)) || (cells[column][row].Group == group && cells[column][row - 1].Group != group))
			{
				return true;
			}
			return false;
		}
		return true;
	}

	/// <summary>
	/// Compares cells (column, row − 1) and (column − 1, row − 1); on the left edge it leads only
	/// above row 0.
	/// </summary>
	private bool LeadsUp(int column, int row, double lower, double upper, int group)
	{
		if (column > 0 && row > 0)
		{
			if ((cells[column][row - 1].Value >= lower && cells[column][row - 1].Value < upper && !(cells[column - 1][row - 1].Value >= lower && cells[column - 1][row - 1].Value < upper)) || (cells[column][row - 1].Group == group && cells[column - 1][row - 1].Group != group))
			{
				return true;
			}
			return false;
		}
		return row > 0;
	}

	/// <summary>
	/// Compares cells (column − 1, row − 1) and (column − 1, row); on the bottom edge it leads only
	/// right of column 0.
	/// </summary>
	private bool LeadsDown(int column, int row, double lower, double upper, int group)
	{
		if (column > 0 && row > 0)
		{
			if ((cells[column - 1][row - 1].Value >= lower && cells[column - 1][row - 1].Value < upper && !(cells[column - 1][row].Value >= lower && cells[column - 1][row].Value < upper)) || (cells[column - 1][row - 1].Group == group && cells[column - 1][row].Group != group))
			{
				return true;
			}
			return false;
		}
		return column > 0;
	}

	/// <summary>
	/// Walks cell corners along the edge of a band or group region, starting at the given corner
	/// heading Right, until it returns to the start. It records one point per corner and counts
	/// corners already in visited. It returns 0 if the walk gets stuck, and otherwise the point
	/// count with isOutline telling the ring's orientation.
	/// </summary>
	private int TraceGroupOutline(BoolGrid visited, double lower, double upper, ref PointD[] points, int startColumn, int startRow, int group, out int revisits, out bool isOutline)
	{
		int column = startColumn;
		int row = startRow;
		int leftmostIndex = -1;
		int count = 0;
		Direction direction = Direction.Right;
		revisits = 0;
		isOutline = false;
		double leftmostX = double.MaxValue;
		while (true)
		{
			bool moved = true;
			if (points.Length <= count)
			{
				Array.Resize(ref points, count * 2);
			}
			// Each case moves one corner and then tries the turns in a fixed order, so the band
			// keeps to one side of the walk.
			switch (direction)
			{
			case Direction.Left:
				row++;
				if (LeadsDown(column, row, lower, upper, group))
				{
					direction = Direction.Down;
					break;
				}
				if (LeadsLeft(column, row, lower, upper, group))
				{
					direction = Direction.Left;
					break;
				}
				if (LeadsRight(column, row, lower, upper, group))
				{
					direction = Direction.Right;
					break;
				}
				moved = false;
				break;
			case Direction.Down:
				column--;
				if (LeadsUp(column, row, lower, upper, group))
				{
					direction = Direction.Up;
					break;
				}
				if (LeadsDown(column, row, lower, upper, group))
				{
					direction = Direction.Down;
					break;
				}
				if (LeadsLeft(column, row, lower, upper, group))
				{
					direction = Direction.Left;
					break;
				}
				moved = false;
				break;
			case Direction.Right:
				column++;
				if (LeadsLeft(column, row, lower, upper, group))
				{
					direction = Direction.Left;
					break;
				}
				if (LeadsRight(column, row, lower, upper, group))
				{
					direction = Direction.Right;
					break;
				}
				if (LeadsUp(column, row, lower, upper, group))
				{
					direction = Direction.Up;
					break;
				}
				moved = false;
				break;
			case Direction.Up:
				row--;
				if (LeadsRight(column, row, lower, upper, group))
				{
					direction = Direction.Right;
					break;
				}
				if (LeadsUp(column, row, lower, upper, group))
				{
					direction = Direction.Up;
					break;
				}
				if (LeadsDown(column, row, lower, upper, group))
				{
					direction = Direction.Down;
					break;
				}
				moved = false;
				break;
			}
			// No edge continues from this corner, so the ring is abandoned.
			if (!moved)
			{
				return 0;
			}
			PointD point;
			point.X = column * cellWidth + minX;
			point.Y = row * cellHeight + minY;
			int here = cells[column][row].Group;
			int below = cells[column][row - 1].Group;
			int left = cells[column - 1][row].Group;
			int belowLeft = cells[column - 1][row - 1].Group;
			// Marks a corner fixed when distinct groups meet there. Two groups facing each other
			// diagonally, three distinct groups around the corner, or four groups with at least
			// five differing pairs all count; for example, groups A, A, B, C give 5 differences,
			// while A, A, B, B give 4 and stay free.
			if (here == belowLeft && below == left && here != -1 && below != -1 && here != below)
			{
				point.IsFixed = true;
			}
			else
			{
				int groupCount = 0;
				int differences = 0;
				if (here != -1)
				{
					groupCount++;
				}
				if (below != -1)
				{
					groupCount++;
				}
				if (left != -1)
				{
					groupCount++;
				}
				if (belowLeft != -1)
				{
					groupCount++;
				}
				if (groupCount == 3)
				{
					point.IsFixed = false;
					if (here == -1)
					{
						point.IsFixed = below != left && below != belowLeft && left != belowLeft;
					}
					else if (left == -1)
					{
						point.IsFixed = here != below && here != belowLeft && below != belowLeft;
					}
					else if (below == -1)
					{
						point.IsFixed = here != left && here != belowLeft && left != belowLeft;
					}
					else if (belowLeft == -1)
					{
						point.IsFixed = here != left && here != below && left != below;
					}
				}
				else if (groupCount == 4)
				{
					// Counts unequal pairs among the six pairs of the four surrounding groups.
					if (here != below)
					{
						differences++;
					}
					if (here != left)
					{
						differences++;
					}
					if (here != belowLeft)
					{
						differences++;
					}
					if (below != left)
					{
						differences++;
					}
					if (below != belowLeft)
					{
						differences++;
					}
					if (left != belowLeft)
					{
						differences++;
					}
					point.IsFixed = differences > 4;
				}
				else
				{
					point.IsFixed = false;
				}
			}
			points[count++] = point;
			if (point.X < leftmostX)
			{
				leftmostX = point.X;
				leftmostIndex = count - 1;
			}
			// A corner the walk passes again counts as a revisit; BuildContours drops rings where
			// revisits reach half the points.
			if (visited[column, row])
			{
				revisits++;
			}
			else
			{
				visited[column, row] = true;
			}
			// The ring closes when the walk is back at its start corner.
			if (startColumn == column && startRow == row)
			{
				break;
			}
		}
		// Orientation test: the first leftmost point is always convex, so the turn there, taken
		// between the nearest earlier and later points with a different X, gives the ring's
		// direction.
		if (count > 2)
		{
			double leftX = points[leftmostIndex].X;
			double leftY = points[leftmostIndex].Y;
			int index = leftmostIndex;
			double x;
			while (true)
			{
				index--;
				if (index < 0)
				{
					index = count - 1;
				}
				if (index == leftmostIndex)
				{
					isOutline = true;
					return 0;
				}
				x = points[index].X;
				if (x != leftX)
				{
					break;
				}
			}
			double previousX = points[index].X;
			double previousY = points[index].Y;
			index = leftmostIndex;
			do
			{
				index++;
				if (index >= count)
				{
					index = 0;
				}
				x = points[index].X;
			}
			while (x == leftX);
			double nextX = points[index].X;
			double nextY = points[index].Y;
			// Twice the signed area of the triangle (leftmost, previous, next); a negative value
			// means previous, leftmost, next run counterclockwise, so the ring is counterclockwise
			// and counts as an outline.
			double cross = leftX * previousY - previousX * leftY + (nextX * leftY - leftX * nextY) + (previousX * nextY - nextX * previousY);
			isOutline = cross < 0.0;
		}
		return count;
	}

	/// <summary>
	/// Follows, in eight directions, the cells just outside the band, meaning cells with no value
	/// or a value above upper, around a region that includes every lower band. Each point is a cell
	/// centre, and the return value follows the same rules as TraceGroupOutline.
	/// </summary>
	private int TraceOutline(BoolGrid visited, double lower, double upper, ref PointD[] points, int startColumn, int startRow, out int revisits, out bool isOutline)
	{
		int column = startColumn;
		int row = startRow;
		int leftmostIndex = int.MaxValue;
		int count = 0;
		int angle = 90;
		int direction = angle / 45;
		// The start cell's value serves as the level for edge interpolation.
		double level = cells[startColumn][startRow].Value;
		double leftmostX = double.MaxValue;
		revisits = 0;
		isOutline = false;
		visited[startColumn, startRow] = true;
		while (true)
		{
			bool moved = false;
			// Each search starts 135 degrees back from the last heading and turns through all
			// eight directions, so the walk hugs the region.
			direction = angle / 45 - 3;
			if (direction < 0)
			{
				direction += 8;
			}
			for (int k = 0; k < 8; k++)
			{
				int nextColumn = column + directionDx[direction];
				int nextRow = row + directionDy[direction];
				if (nextColumn >= 0 && nextColumn < gridWidth && nextRow >= 0 && nextRow < gridHeight)
				{
					double value = cells[nextColumn][nextRow].Value;
					bool outside = value == -1.0 || value > upper;
					// A diagonal step is allowed only when at least one of the two cells it cuts
					// past lies outside (lower, upper], so the walk cannot slip between two
					// touching band cells.
					bool noDiagonalLeak = (direction & 1) == 0 || cells[nextColumn][row].Value > upper || cells[nextColumn][row].Value <= lower || cells[column][nextRow].Value > upper || cells[column][nextRow].Value <= lower;
					if (points.Length <= count)
					{
						Array.Resize(ref points, count * 2);
					}
					if (outside && noDiagonalLeak)
					{
						PointD point;
						point.X = nextColumn * cellWidth + minX + halfCellWidth;
						point.Y = nextRow * cellHeight + minY + halfCellHeight;
						point.IsFixed = false;
						// Edge smoothing moves the point along only one axis, the one whose shift
						// is larger after weighting by cell size; cells on the grid edge are not
						// moved.
						if (nextColumn > 0 && nextColumn < gridWidth - 1 && nextRow > 0 && nextRow < gridHeight - 1 && smoothEdges)
						{
							double x = InterpolateEdge(nextColumn, nextRow, cells[nextColumn - 1][nextRow].Value, value, cells[nextColumn + 1][nextRow].Value, point.X, level, inverseCellWidth);
							double y = InterpolateEdge(nextColumn, nextRow, cells[nextColumn][nextRow - 1].Value, value, cells[nextColumn][nextRow + 1].Value, point.Y, level, inverseCellHeight);
							if (Math.Abs(x - point.X) * cellWidth > Math.Abs(y - point.Y) * cellHeight)
							{
								point.X = x;
							}
							else
							{
								point.Y = y;
							}
						}
						points[count] = point;
						int lookBack = 1;
						moved = true;
						// With lookBack 1 only the point just added is tested as the new leftmost.
						for (int l = 0; l < lookBack; l++)
						{
							if (count - l >= 0 && points[count - l].X < leftmostX)
							{
								leftmostX = points[count - l].X;
								leftmostIndex = count - l;
							}
						}
						count++;
						if (visited[nextColumn, nextRow])
						{
							revisits++;
						}
						else
						{
							visited[nextColumn, nextRow] = true;
						}
						column = nextColumn;
						row = nextRow;
						angle = directionAngles[direction];
						break;
					}
				}
				direction++;
				if (direction > 7)
				{
					direction -= 8;
				}
			}
			// No outside neighbour in any direction: the ring is abandoned.
			if (!moved)
			{
				return 0;
			}
			if (startColumn == column && startRow == row)
			{
				break;
			}
		}
		// Same orientation test as in TraceGroupOutline; a ring whose points all share one X
		// returns 0 with isOutline set.
		if (count > 2)
		{
			double leftX = points[leftmostIndex].X;
			double leftY = points[leftmostIndex].Y;
			int index = leftmostIndex;
			double x;
			while (true)
			{
				index--;
				if (index < 0)
				{
					index = count - 1;
				}
				if (index == leftmostIndex)
				{
					isOutline = true;
					return 0;
				}
				x = points[index].X;
				if (x != leftX)
				{
					break;
				}
			}
			double previousX = points[index].X;
			double previousY = points[index].Y;
			index = leftmostIndex;
			do
			{
				index++;
				if (index >= count)
				{
					index = 0;
				}
				x = points[index].X;
			}
			while (x == leftX);
			double nextX = points[index].X;
			double nextY = points[index].Y;
			double cross = leftX * previousY - previousX * leftY + (nextX * leftY - leftX * nextY) + (previousX * nextY - nextX * previousY);
			isOutline = cross < 0.0;
		}
		return count;
	}

	/// <summary>
	/// Scans every column upwards and starts a ring trace wherever the band drops, producing one
	/// ContourLevel per level, or per group path when levels are exact. The outlines of band b
	/// enclose every cell up to levels[b], and lower levels' outlines become holes of the next
	/// level, so each level describes a ring between consecutive levels.
	/// </summary>
	public ContourCollection BuildContours(double[] levels, bool includeHoles)
	{
		if (levels == null || levels.Length == 0)
		{
			return null;
		}
		// Bands are held in short variables, so the level count is capped.
		if (levels.Length > 32000)
		{
			throw new InvalidOperationRouteException(StringTable.GetEntry847());
		}
		// Exact levels trace group outlines against a single level.
		if (exactLevels && levels.Length != 1)
		{
			throw new InvalidOperationRouteException(StringTable.GetEntry848());
		}
		bool allZero = true;
		for (int i = 0; i < levels.Length; i++)
		{
			if (levels[i] != 0.0)
			{
				allZero = false;
			}
		}
		// Only-zero levels give an empty collection rather than null.
		if (allZero)
		{
			return new ContourCollection();
		}
		// Sorts the caller's array in place.
		Array.Sort(levels);
		// Half and one and a half times the planar length of one cell diagonal at the grid centre.
		minSegmentLength = graph.DistanceGrid.GetPlanarDistance((maxX + minX) / 2.0, (maxY + minY) / 2.0, cellWidth + (maxX + minX) / 2.0, cellHeight + (maxY + minY) / 2.0) / 2.0;
		maxSegmentLength = graph.DistanceGrid.GetPlanarDistance((maxX + minX) / 2.0, (maxY + minY) / 2.0, cellWidth + (maxX + minX) / 2.0, cellHeight + (maxY + minY) / 2.0) * 1.5;
		// Levels count as uniform while MyMath.Diff finds no difference between the first level
		// and each gap, as with 5, 10, 15; then a band is found by dividing by the first level
		// instead of searching.
		bool uniform = true;
		bool byGroup = exactLevels;
		double firstLevel = levels[0];
		for (int j = 1; j < levels.Length; j++)
		{
			if (MyMath.Diff(firstLevel, levels[j] - levels[j - 1]))
			{
				uniform = false;
				break;
			}
		}
		// For levels 5, 10, 15 a value of 12 gives (short)(12 × 0.2) = 2, the band (10, 15].
		double inverseStep = 1.0 / firstLevel;
		ContourCollection contours = new ContourCollection();
		// One visited grid per level or per group path, so each ring is traced once per level.
		BoolGrid[] grids = (byGroup ? new BoolGrid[nodeGroup.PathIndices.Length] : new BoolGrid[levels.Length]);
		for (int k = 0; k < grids.Length; k++)
		{
			ContourLevel contourLevel = new ContourLevel();
			grids[k] = new BoolGrid(gridWidth, gridHeight);
			if (byGroup)
			{
				contourLevel.SetMinValue(0.0);
				contourLevel.SetMaxValue(levels[0]);
				contourLevel.SetGroup(nodeGroup.PathIndices[k]);
			}
			else
			{
				contourLevel.SetMinValue((k == 0) ? 0.0 : levels[k - 1]);
				contourLevel.SetMaxValue(levels[k]);
			}
			contours.Add(contourLevel);
		}
		List<SpacingEntry> pending = new List<SpacingEntry>();
		// Gives a cell the group of the cell below when none of its four neighbours shares its
		// group, removing one-cell islands; it runs in place, so earlier changes affect later
		// cells.
		if (byGroup)
		{
			for (int l = 1; l < gridWidth - 1; l++)
			{
				Cell[] current = cells[l];
				Cell[] previous = cells[l - 1];
				Cell[] next = cells[l + 1];
				for (int m = 1; m < gridHeight - 1; m++)
				{
					int cellGroup = current[m].Group;
					// Compares against all four edge neighbours, including ones already changed in
					// this pass.
					if (current[m - 1].Group != cellGroup && current[m + 1].Group != cellGroup && previous[m].Group != cellGroup && next[m].Group != cellGroup)
					{
						current[m].Group = current[m - 1].Group;
					}
				}
			}
		}
		int group = -1;
		int levelCount = (short)levels.Length;
		int revisits = 0;
		int count = 0;
		bool isOutline = false;
		SpacingEntry entry = default(SpacingEntry);
		PointD[] buffer = new PointD[5000];
		// Columns run left to right and rows bottom to top; previousBand and previousKind describe
		// the cell just below.
		for (int column = 0; column < gridWidth; column++)
		{
			int previousBand = -1;
			int previousGroup = -1;
			Cell[] columnCells = cells[column];
			CellKind previousKind = CellKind.Empty;
			for (int row = 0; row < gridHeight; row++)
			{
				if (byGroup)
				{
					group = columnCells[row].Group;
				}
				double value = columnCells[row].Value;
				CellKind kind = columnCells[row].Kind;
				int previousRow = row - 1;
				int band;
				// A cell without a value has band -1 and never starts a trace.
				if (value == -1.0)
				{
					band = -1;
				}
				else if (uniform)
				{
					band = (short)(value * inverseStep);
					// A value not above the level below that band drops one band, as TraceOutline
					// counts it: the value 10 gives 2, then band 1.
					if (band > 0 && band <= levelCount && value <= levels[band - 1])
					{
						band--;
					}
				}
				else
				{
					// Non-uniform levels: the band is the first level at or above the value, or
					// levelCount when the value is above them all.
					band = levelCount;
					if (value <= levels[levelCount - 1])
					{
						for (short b = 0; b < levelCount; b++)
						{
							if (value <= levels[b])
							{
								band = b;
								break;
							}
						}
					}
				}
				// A trace starts only from the third row upwards and only on a cell with a band.
				if (previousRow > 0 && band >= 0)
				{
					int bandEnd = -1;
					BoolGrid grid = null;
					// A drop from missing or higher values starts traces for every level the edge
					// crosses. For example, with levels 5, 10, 15, going from 13 up to 7 traces
					// only level 10, while going from 20 or an Open cell to 3 traces 5, 10 and 15.
					if (band >= 0 && band < levelCount && (previousBand == -1 || previousBand > band))
					{
						if (previousKind == CellKind.Open || previousBand >= levelCount)
						{
							bandEnd = levelCount;
						}
						else if (previousBand > band)
						{
							bandEnd = previousBand;
						}
						else
						{
							bandEnd = band + 1;
						}
					}
					else if (byGroup && group >= 0 && previousGroup != group)
					{
						// With exact levels a change of group also starts a trace for the single
						// level.
						bandEnd = levelCount;
					}
					if (bandEnd > 0)
					{
						if (byGroup)
						{
							for (int p = 0; p < nodeGroup.PathIndices.Length; p++)
							{
								if (group == nodeGroup.PathIndices[p])
								{
									grid = grids[p];
								}
							}
							// A group that is not one of the path indices has no grid, so nothing
							// is traced for it.
							if (grid == null)
							{
								bandEnd = -1;
							}
						}
						for (int b = band; b < bandEnd; b++)
						{
							double lower = ((b > 0) ? levels[b - 1] : 0.0);
							double upper = levels[b];
							if (!byGroup)
							{
								grid = grids[b];
							}
							// The cell trace starts on the cell below, which lies outside the
							// band; the group trace starts at this cell's lower-left corner.
							int startRow = ((group == -1) ? previousRow : row);
							if (startRow < 0)
							{
								continue;
							}
							// A start already marked in this level's grid means the ring was
							// traced from another edge.
							if (group == -1)
							{
								if (!grid[column, startRow])
								{
									count = TraceOutline(grid, lower, upper, ref buffer, column, startRow, out revisits, out isOutline);
								}
								else
								{
									count = -1;
								}
							}
							else if (!grid[column, startRow])
							{
								count = TraceGroupOutline(grid, lower, upper, ref buffer, column, startRow, group, out revisits, out isOutline);
							}
							else
							{
								count = -1;
							}
							// A ring is kept only when fewer than half its points were revisits.
							if (count > 0 && revisits * 2 < count)
							{
								// Hole rings wait in pending until every outline exists.
								if (includeHoles && !isOutline && count >= minCellsForLine)
								{
									Polyline2 line = new Polyline2(buffer, count);
									if (smoothPasses > 0)
									{
										line.Smooth(smoothPasses, ref buffer, group != -1);
									}
									entry.Level = b;
									entry.Line = line;
									if (byGroup)
									{
										entry.Line.SetGroup(group);
									}
									pending.Add(entry);
								}
								else if (isOutline && count >= minCellsForSmallLine)
								{
									// Outline rings are smoothed if requested and added straight
									// to the level whose bounds, or group, match.
									Polyline2 outline = new Polyline2(buffer, count);
									if (smoothPasses > 0)
									{
										outline.Smooth(smoothPasses, ref buffer, group != -1);
									}
									if (byGroup)
									{
										outline.SetGroup(group);
									}
									// The bounds came from the same levels array, so the exact
									// comparison finds the level.
									ContourLevel target = null;
									for (int c = 0; c < contours.Count; c++)
									{
										if ((!byGroup && contours[c].MinValue() == lower && contours[c].MaxValue() == upper) || (byGroup && group == contours[c].Group()))
										{
											target = contours[c];
										}
									}
									target.Outlines().Add(outline);
								}
								else
								{
									// A rejected ring clears its start mark so the same position
									// can be tried again.
									grid[column, startRow] = false;
								}
							}
							else
							{
								grid[column, startRow] = false;
							}
						}
					}
				}
				previousBand = band;
				previousGroup = group;
				previousKind = kind;
			}
		}
		// Each level receives reversed copies of the previous level's outlines as holes, cutting
		// the lower band out of its area.
		if (!byGroup)
		{
			for (int n = 1; n < contours.Count; n++)
			{
				ContourLevel previousLevel = contours[n - 1];
				for (int o = 0; o < previousLevel.Outlines().Count; o++)
				{
					if (previousLevel.Outlines()[o].Count > 0)
					{
						Polyline2 reversed = previousLevel.Outlines()[o].Clone();
						reversed.Reverse();
						contours[n].Holes().Add(reversed);
					}
				}
			}
		}
		// With groups, a hole goes to every level of its group; otherwise it becomes a hole of its
		// level and, reversed, an outline of the next level, but only where those levels already
		// have outlines.
		for (int q = 0; q < pending.Count; q++)
		{
			if (byGroup)
			{
				for (int r = 0; r < contours.Count; r++)
				{
					if (contours[r].Group() == pending[q].Line.Group())
					{
						contours[r].Holes().Add(pending[q].Line);
					}
				}
				continue;
			}
			if (contours[pending[q].Level].Outlines().Count > 0)
			{
				contours[pending[q].Level].Holes().Add(pending[q].Line);
			}
			if (pending[q].Level < contours.Count - 1 && contours[pending[q].Level + 1].Outlines().Count > 0)
			{
				Polyline2 reversedLine = pending[q].Line.Clone();
				reversedLine.Reverse();
				contours[pending[q].Level + 1].Outlines().Add(reversedLine);
			}
		}
		// Rings are ordered by point count, largest first.
		for (int s = 0; s < contours.Count; s++)
		{
			ContourLevel contourLevel = contours[s];
			if (contourLevel.Outlines().Count > 1)
			{
				contourLevel.Outlines().Sort(new Comparison<Polyline2>(CompareBySize));
			}
			if (contourLevel.Holes().Count > 1)
			{
				contourLevel.Holes().Sort(new Comparison<Polyline2>(CompareBySize));
			}
		}
		graph.CheckMemoryUsage(true);
		return contours;
	}

	/// <summary>
	/// Sorts in descending order of point count.
	/// </summary>
	private int CompareBySize(Polyline2 a, Polyline2 b)
	{
		if (a.Count > b.Count)
		{
			return -1;
		}
		if (a.Count < b.Count)
		{
			return 1;
		}
		return 0;
	}

	/// <summary>
	/// Wraps one level in an array; this is the only form accepted when ExactLevels is set.
	/// </summary>
	public ContourCollection BuildUniformContours(double level, bool includeHoles)
	{
		return BuildContours(new double[1] { level }, includeHoles);
	}

	/// <summary>
	/// Allocates a fresh buffer of four bytes per pixel and returns it along with the summed hit
	/// count.
	/// </summary>
	public byte[] RenderBitmap(ColorFormat format, DrawColor color, double opacity, bool contrast, int offsetX, int offsetY, int width, int height, out int hitCount)
	{
		byte[] pixels = new byte[4 * width * height];
		hitCount = RenderBitmap(format, color, opacity, contrast, ref pixels, offsetX, offsetY, width, height);
		return pixels;
	}

	/// <summary>
	/// Colours one strip. Cells with a contour value inside [MinValue, MaxValue] get a gradient
	/// colour, and every other cell gets four zero bytes; the strip's hit count is summed.
	/// </summary>
	private object ColorWorker(object state)
	{
		ColorFillArgs args = (ColorFillArgs)state;
		int index = 0;
		int cachedPosition = -1;
		int position = 0;
		int stepCount = args.Color.NrSteps;
		int startX = args.StartX;
		int endX = args.EndX;
		int startY = args.StartY;
		int endY = args.EndY;
		int width = args.Width;
		int height = args.Height;
		int offsetX = args.OffsetX;
		int offsetY = args.OffsetY;
		double inverseSpan = 0.0;
		double scale = 1.0 / (args.Color.MaxValue - args.Color.MinValue);
		double[] positions = args.Color.Gradient.Positions;
		SimpleColor[] colors = args.Color.Gradient.Colors;
		args.HitCount = 0;
		// Grid positions outside the grid are skipped and leave their pixels as they were.
		for (int x = startX; x < endX; x++)
		{
			if (x < 0 || x >= gridWidth)
			{
				continue;
			}
			Cell[] column = cells[x];
			for (int y = endY - 1; y >= startY; y--)
			{
				if (y < 0 || y >= gridHeight)
				{
					continue;
				}
				// Grid rows grow upwards and buffer rows downwards, so the row is flipped: with
				// height 100 and offsetY 0, grid row 0 lands on buffer row 99.
				index = (height - 1 - (y - offsetY)) * width * 4 + (x - offsetX) * 4;
				if ((column[y].Kind != CellKind.Line && column[y].Kind != CellKind.Smoothed && column[y].Kind != CellKind.Marked) || column[y].Value < args.Color.MinValue || column[y].Value > args.Color.MaxValue)
				{
					args.Pixels[index++] = 0;
					args.Pixels[index++] = 0;
					args.Pixels[index++] = 0;
					args.Pixels[index++] = 0;
					continue;
				}
				args.HitCount += column[y].HitCount;
				// Maps the value linearly onto 0..1 across the colour range.
				double fraction = (column[y].Value - args.Color.MinValue) * scale;
				// Stepwise colour snaps to steps: with 5 steps a fraction of 0.55 becomes 2/4 =
				// 0.5, and 1.0 becomes 1.25, which selects the last colour.
				if (args.Color.StepWise)
				{
					fraction = ((stepCount <= 1) ? 0.0 : ((double)(int)(fraction * stepCount) / (stepCount - 1)));
				}
				byte red;
				byte green;
				byte blue;
				// The first guess for the stop is proportional to the fraction; the loops below
				// then move it until the fraction lies between positions[position] and
				// positions[position + 1].
				if ((position = (int)(positions.Length * fraction)) >= positions.Length)
				{
					red = colors[positions.Length - 1].R;
					green = colors[positions.Length - 1].G;
					blue = colors[positions.Length - 1].B;
				}
				else
				{
					if (positions[position] < fraction)
					{
						for (; positions[position + 1] < fraction; position++)
						{
						}
					}
					else
					{
						while (positions[position] > fraction)
						{
							position--;
						}
					}
					// The reciprocal of the stop spacing is reused while consecutive cells stay in
					// the same stop interval.
					if (cachedPosition != position)
					{
						inverseSpan = 1.0 / (positions[position] - positions[position + 1]);
						cachedPosition = position;
					}
					// Linear blend between the two stops: with stops 0 and 1 in black and white, a
					// fraction of 0.25 gives 0.75 black plus 0.25 white, about 63.
					double weight = (fraction - positions[position + 1]) * inverseSpan;
					double nextWeight = (fraction - positions[position]) * (0.0 - inverseSpan);
					red = (byte)(colors[position].R * weight + colors[position + 1].R * nextWeight);
					green = (byte)(colors[position].G * weight + colors[position + 1].G * nextWeight);
					blue = (byte)(colors[position].B * weight + colors[position + 1].B * nextWeight);
				}
				// Contrast greys only Line cells: average brightness below 75 gives white, above
				// 125 gives black, and in between a ramp, so 100 gives 127.
				if (args.Contrast && column[y].Kind == CellKind.Line)
				{
					double brightness = (red + blue + green) / 3.0;
					if (brightness < 75.0)
					{
						byte shade = byte.MaxValue;
						blue = shade;
						green = shade;
						red = shade;
					}
					else if (brightness > 125.0)
					{
						byte shade = 0;
						blue = shade;
						green = shade;
						red = shade;
					}
					else
					{
						byte shade = (byte)(255.0 * (1.0 - (brightness - 75.0) / 50.0));
						blue = shade;
						green = shade;
						red = shade;
					}
				}
				// Alpha is the opacity scaled to 255.
				switch (args.Format)
				{
				case ColorFormat.Rgba:
					args.Pixels[index++] = blue;
					args.Pixels[index++] = green;
					args.Pixels[index++] = red;
					args.Pixels[index++] = (byte)(255.0 * args.Opacity);
					break;
				case ColorFormat.Argb:
					args.Pixels[index++] = (byte)(255.0 * args.Opacity);
					args.Pixels[index++] = red;
					args.Pixels[index++] = green;
					args.Pixels[index++] = blue;
					break;
				default:
					throw new InvalidOperationRouteException(StringTable.GetEntry849() + (int)args.Format + StringTable.GetEntry850());
				}
			}
		}
		return null;
	}

	/// <summary>
	/// Splits the output width into strips of grid columns, one job each, and returns the summed
	/// hit count of coloured cells. Strips cover different pixel columns, so jobs never write the
	/// same bytes.
	/// </summary>
	public int RenderBitmap(ColorFormat format, DrawColor color, double opacity, bool contrast, ref byte[] pixels, int offsetX, int offsetY, int width, int height)
	{
		// A null buffer or one of the wrong size is replaced, which is why the buffer is passed by
		// ref.
		if (pixels == null || pixels.Length != 4 * width * height)
		{
			pixels = new byte[4 * width * height];
		}
		int hitCount = 0;
		// The colour range must be non-negative with a positive maximum.
		if (color.MaxValue < color.MinValue || color.MaxValue <= 0.0 || color.MinValue < 0.0)
		{
			throw new InvalidArgumentRouteException(StringTable.GetEntry851());
		}
		opacity = Math.Max(0.0, Math.Min(1.0, opacity));
		int stripWidth;
		// For example, a width of 100 with 3 tasks gives strips of 33, 33, 33 and 1 columns, so
		// four jobs.
		if (executor == null || parallelTasks == 1)
		{
			stripWidth = width;
		}
		else
		{
			stripWidth = width / parallelTasks;
		}
		if (stripWidth < 1)
		{
			stripWidth = 1;
		}
		List<TaskJob> jobs = new List<TaskJob>();
		for (int j = offsetX; j < width + offsetX; j += stripWidth)
		{
			ColorFillArgs args = new ColorFillArgs();
			args.Format = format;
			args.StartX = j;
			args.StartY = offsetY;
			args.EndX = Math.Min(j + stripWidth, width + offsetX);
			args.EndY = offsetY + height;
			args.Width = width;
			args.Height = height;
			args.OffsetX = offsetX;
			args.OffsetY = offsetY;
			args.Contrast = contrast;
			args.Opacity = opacity;
			args.Pixels = pixels;
			args.Color = color;
			// Without an executor the strip is the full width, so this single call produces the
			// whole hit count.
			if (executor == null)
			{
				ColorWorker(args);
				hitCount = args.HitCount;
				continue;
			}
			TaskJob job = new TaskJob(new TaskDelegateArg(ColorWorker), args);
			jobs.Add(job);
			executor.Worker.Enqueue(job);
		}
		// Hit counts are summed from every job's arguments after the jobs are handed to
		// ApplySections.
		if (executor != null)
		{
			graph.ApplySections(executor, jobs.ToArray());
			foreach (TaskJob item in jobs)
			{
				hitCount += ((ColorFillArgs)item.State()).HitCount;
			}
		}
		graph.CheckMemoryUsage(true);
		return hitCount;
	}

	/// <summary>
	/// Returns every cell that is neither Line nor Blocked to Empty with -1, removing opened,
	/// marked and filled cells.
	/// </summary>
	public void ClearUnvisited()
	{
		openCellCount = 0;
		for (int i = 0; i < gridWidth; i++)
		{
			for (int j = 0; j < gridHeight; j++)
			{
				if (cells[i][j].Kind != CellKind.Line && cells[i][j].Kind != CellKind.Blocked)
				{
					cells[i][j].Kind = CellKind.Empty;
					cells[i][j].Value = -1.0;
				}
			}
		}
	}

	/// <summary>
	/// Converts the node group's bounds to cell indices and widens them by the radius plus 5 cells,
	/// clamped to the grid; the maxima are exclusive. For example, a left bound 100 units right of
	/// minX with cellWidth 10 and radius 3 gives 10 − 3 − 5 = 2.
	/// </summary>
	private void ComputeBlurBounds(double radius)
	{
		double left = 0.0;
		double bottom = 0.0;
		double right = 0.0;
		double top = 0.0;
		nodeGroup.GetBounds(out left, out bottom, out right, out top);
		blurMinX = (int)Math.Max(0.0, (left - minX) * inverseCellWidth - radius - 5.0);
		blurMinY = (int)Math.Max(0.0, (bottom - minY) * inverseCellHeight - radius - 5.0);
		blurMaxX = (int)Math.Min(gridWidth, radius + gridWidth - (maxX - right) * inverseCellWidth + 5.0);
		blurMaxY = (int)Math.Min(gridHeight, radius + gridHeight - (maxY - top) * inverseCellHeight + 5.0);
	}

	/// <summary>
	/// Inverse-distance blur of Empty cells from nearby Line cells, followed by ClampValues. The
	/// radius is in cells and must be positive.
	/// </summary>
	private void SmoothFill(double radius)
	{
		if (radius <= 0.0)
		{
			throw new InvalidArgumentRouteException(StringTable.GetEntry852() + radius.ToString());
		}
		ComputeBlurBounds(radius);
		if (progress != null)
		{
			progress.RaiseEvent(this, StringTable.GetEntry853(), 0.0, false, null);
		}
		// Copies of Line and Blocked cells inside the blur window, one list per column, keep their
		// row in IndexY so workers can search them.
		Cell[][] columns = new Cell[gridWidth][];
		int[] counts = new int[gridWidth];
		for (int i = blurMinX; i < blurMaxX; i++)
		{
			for (int j = blurMinY; j < blurMaxY; j++)
			{
				Cell cell = cells[i][j];
				if (cell.Kind == CellKind.Line || cell.Kind == CellKind.Blocked)
				{
					if (columns[i] == null)
					{
						columns[i] = new Cell[gridHeight];
					}
					columns[i][counts[i]++] = cell;
				}
			}
		}
		// Lists are trimmed to their counts and sorted by row for FindInRange; columns without
		// such cells stay null.
		for (int k = blurMinX; k < blurMaxX; k++)
		{
			if (columns[k] != null)
			{
				Array.Resize(ref columns[k], counts[k]);
				Array.Sort(columns[k], new Comparison<Cell>(CompareByRow));
			}
		}
		// A missing Worker also forces the single-job path.
		if (executor == null || executor.Worker == null)
		{
			BlurWorker(new BlurArgs(0, radius, columns));
		}
		else
		{
			TaskJob[] jobs = new TaskJob[parallelTasks];
			for (int l = 0; l < parallelTasks; l++)
			{
				BlurArgs blurArgs = new BlurArgs(l, radius, columns);
				jobs[l] = executor.Worker.Enqueue(new TaskJob(new TaskDelegateArg(BlurWorker), blurArgs));
			}
			graph.ApplySections(executor, jobs);
		}
		// Clamping turns the grid into Line and Blocked cells only, including the cells just
		// blurred.
		ClampValues();
		if (progress != null)
		{
			progress.RaiseEvent(this, StringTable.GetEntry854(), 1.0, true, null);
		}
	}

	/// <summary>
	/// Fills each Empty cell in this job's columns with a weighted mean of the Line cells within
	/// the rounded radius. Neighbour values are read only from the prebuilt lists, so cells another
	/// job has just smoothed never feed into a mean.
	/// </summary>
	private object BlurWorker(object state)
	{
		BlurArgs args = (BlurArgs)state;
		// The radius is rounded to whole cells: 2.4 becomes 2 and 2.5 becomes 3.
		int radius = (int)(args.Radius + 0.5);
		int radiusSquared = radius * radius;
		// rowReach[d] is the rounded square root of d, the half-height of the disc for a squared
		// column offset. weights[d] is r² / d, an inverse squared distance; distance 0 cannot
		// occur because the target cell is Empty and the lists hold no Empty cells.
		int[] rowReach = new int[radiusSquared + 1];
		double[] weights = new double[radiusSquared + 1];
		for (int i = 1; i <= radiusSquared; i++)
		{
			rowReach[i] = (int)(Math.Sqrt(i) + 0.5);
			weights[i] = (double)radiusSquared / i;
		}
		// Job k handles columns blurMinX + k, then every parallelTasks-th column after it.
		for (int j = blurMinX + args.TaskIndex; j < blurMaxX; j += parallelTasks)
		{
			if (args.TaskIndex == 0 && j > blurMinX && progress != null)
			{
				progress.RaiseEvent(this, StringTable.GetEntry853(), (double)(j - blurMinX) / (blurMaxX - blurMinX), false, null);
			}
			for (int k = blurMinY; k < blurMaxY; k++)
			{
				// Only Empty cells are written; Line and Blocked cells feed the blur, and Open
				// cells stay as they are.
				if (cells[j][k].Kind != CellKind.Empty)
				{
					continue;
				}
				// The search spans the disc of squared radius r² around the cell, clipped to the
				// blur window, one column at a time.
				int fromColumn = j - radius;
				int toColumn = j + radius;
				if (fromColumn < blurMinX)
				{
					fromColumn = blurMinX;
				}
				if (toColumn >= blurMaxX)
				{
					toColumn = blurMaxX - 1;
				}
				double weightedSum = 0.0;
				double weightSum = 0.0;
				int nearestLine = int.MaxValue;
				int nearestOther = int.MaxValue;
				for (int l = fromColumn; l <= toColumn; l++)
				{
					Cell[] columnCells = args.Columns[l];
					if (columnCells == null)
					{
						continue;
					}
					int dxSquared = (l - j) * (l - j);
					int reach = rowReach[radiusSquared - dxSquared];
					int fromRow = k - reach;
					int toRow = k + reach;
					if (fromRow < blurMinY)
					{
						fromRow = blurMinY;
					}
					if (toRow >= blurMaxY)
					{
						toRow = blurMaxY - 1;
					}
					// Any listed cell in the row window is found first, then the loops below scan
					// down and up from it until rows leave the window.
					int found = FindInRange(columnCells, fromRow, toRow);
					if (found < 0)
					{
						continue;
					}
					for (int m = found - 1; m >= 0 && columnCells[m].IndexY >= fromRow; m--)
					{
						int dy = columnCells[m].IndexY - k;
						int distance = dxSquared + dy * dy;
						if (distance > radiusSquared)
						{
							continue;
						}
						// Line cells add to the weighted mean and track the nearest line; Blocked
						// cells only track the nearest barrier.
						if (columnCells[m].Kind == CellKind.Line)
						{
							if (distance < nearestLine)
							{
								nearestLine = distance;
							}
							double weight = weights[distance];
							weightedSum += weight * columnCells[m].Value;
							weightSum += weight;
						}
						else if (distance < nearestOther)
						{
							nearestOther = distance;
						}
					}
					for (int m = found; m < columnCells.Length && columnCells[m].IndexY <= toRow; m++)
					{
						int dy = columnCells[m].IndexY - k;
						int distance = dxSquared + dy * dy;
						if (distance > radiusSquared)
						{
							continue;
						}
						if (columnCells[m].Kind == CellKind.Line)
						{
							if (distance < nearestLine)
							{
								nearestLine = distance;
							}
							double weight = weights[distance];
							weightedSum += weight * columnCells[m].Value;
							weightSum += weight;
						}
						else if (distance < nearestOther)
						{
							nearestOther = distance;
						}
					}
				}
				// A cell is filled only when some line value is positive and no barrier lies
				// closer than the nearest line. For example, with r = 3 and lines of value 10 at
				// squared distance 4 and 20 at 9, weights 2.25 and 1 give 42.5 / 3.25 ≈ 13.08.
				if (weightedSum > 0.0 && nearestLine <= nearestOther)
				{
					cells[j][k].Value = weightedSum / weightSum;
					cells[j][k].Kind = CellKind.Smoothed;
				}
			}
		}
		return null;
	}

	/// <summary>
	/// Fills enclosed regions, or the whole grid when the mode is Smooth, and reports progress
	/// before and after.
	/// </summary>
	public void Fill(FillMode mode)
	{
		if (mode == FillMode.None)
		{
			return;
		}
		if (mode == FillMode.Smooth)
		{
			// With no radius set, it is 8 divided by the filled ratio and capped at 150: a ratio
			// of 0.1 gives 80 and 0.04 gives 150.
			if (searchRadius == 0.0)
			{
				searchRadius = Math.Min(8.0 / FilledRatio(), 150.0);
			}
			SmoothFill(searchRadius);
			return;
		}
		// Negative layer counts are treated as none.
		if (innerLayers < 0)
		{
			innerLayers = 0;
		}
		if (outerLayers < 0)
		{
			outerLayers = 0;
		}
		// Offsets are needed only when ExtendBorder can run, that is with layers and a border.
		if (innerLayers > 0 || outerLayers > 0)
		{
			if (hasBorder)
			{
				BuildOffsets();
			}
		}
		// One visited grid shared by every fill job, so each region is claimed once.
		BoolGrid visited = new BoolGrid(gridWidth, gridHeight);
		if (progress != null)
		{
			progress.RaiseEvent(this, StringTable.GetEntry855(), 0.0, false, null);
		}
		// Each job scans the whole grid; the shared visited grid decides which job claims each
		// region.
		TaskJob[] jobs = new TaskJob[parallelTasks];
		for (int j = 0; j < parallelTasks; j++)
		{
			FillArgs fillArgs = new FillArgs();
			fillArgs.Mode = mode;
			fillArgs.SampleCount = sampleCount;
			fillArgs.TaskIndex = j;
			fillArgs.Visited = visited;
			if (executor != null)
			{
				jobs[j] = executor.Worker.Enqueue(new TaskJob(new TaskDelegateArg(FillWorker), fillArgs));
			}
			else
			{
				FillWorker(fillArgs);
			}
		}
		if (executor != null)
		{
			graph.ApplySections(executor, jobs);
		}
		graph.CheckMemoryUsage(true);
		if (progress != null)
		{
			progress.RaiseEvent(this, StringTable.GetEntry854(), 1.0, true, null);
		}
	}

	/// <summary>
	/// Scans the grid row by row for unclaimed Empty or Open cells and collects the region around
	/// each one. Regions touching Open cells only extend the border; enclosed ones are interpolated
	/// according to the mode or get a flat value.
	/// </summary>
	private object FillWorker(object state)
	{
		FillArgs args = (FillArgs)state;
		int contourCount = 0;
		int fillCount = 0;
		int column = 0;
		int row = 0;
		short[] contourXs = new short[10000];
		short[] contourYs = new short[10000];
		short[] fillXs = new short[10000];
		short[] fillYs = new short[10000];
		int[] stack = new int[gridWidth * gridHeight];
		BoolGrid visited = args.Visited;
		bool touchesOpen = false;
		double minValue = 0.0;
		double maxValue = 0.0;
		while (true)
		{
			// Claimed cells and cells already carrying a value are stepped over; the job ends
			// after the last row.
			if (visited[column, row] || (cells[column][row].Kind != CellKind.Empty && cells[column][row].Kind != CellKind.Open))
			{
				column++;
				if (column >= gridWidth)
				{
					column = 0;
					row++;
					if (args.TaskIndex == 0 && progress != null)
					{
						progress.RaiseEvent(this, StringTable.GetEntry855(), (double)row / (gridHeight - 1), false, null);
					}
					if (row >= gridHeight)
					{
						return null;
					}
				}
				continue;
			}
			bool found;
			// With several jobs, claiming a region happens under a lock so two jobs cannot take
			// the same cells; interpolation runs outside it.
			if (parallelTasks > 1)
			{
				lock (cells)
				{
					found = !visited[column, row] && CollectRegion(column, row, visited, stack, args.Mode == FillMode.Linear, ref contourXs, ref contourYs, ref fillXs, ref fillYs, out contourCount, out fillCount, out touchesOpen, out minValue, out maxValue);
				}
			}
			else
			{
				found = !visited[column, row] && CollectRegion(column, row, visited, stack, args.Mode == FillMode.Linear, ref contourXs, ref contourYs, ref fillXs, ref fillYs, out contourCount, out fillCount, out touchesOpen, out minValue, out maxValue);
			}
			if (!found)
			{
				continue;
			}
			// Regions reaching the outside are never filled; with layers and a border their
			// boundary spreads into the open area instead.
			if (touchesOpen)
			{
				if (innerLayers <= 0 && outerLayers <= 0)
				{
					continue;
				}
				if (hasBorder)
				{
					ExtendBorder(args.Mode, contourXs, contourYs, contourCount);
				}
				continue;
			}
			bool spansBreaks;
			bool aboveBreaks;
			// Custom breaks require breaks to be set. A region whose lowest bounding value lies
			// above the last break stays unfilled, and one inside a single band gets the flat fill.
			if (useCustomBreaks && !exactLevels && !dirty)
			{
				spansBreaks = true;
				for (int l = 0; l < breaks.Length; l++)
				{
					if (minValue >= ((l == 0) ? 0.0 : breaks[l - 1]) && maxValue <= breaks[l])
					{
						spansBreaks = false;
					}
				}
				aboveBreaks = minValue > breaks[breaks.Length - 1];
			}
			else
			{
				spansBreaks = true;
				aboveBreaks = false;
			}
			// The loop does not advance after a region: the start cell is now marked visited, so
			// the next pass steps past it.
			if (aboveBreaks)
			{
				continue;
			}
			// Smooth and None reach the default case and write nothing here.
			if (spansBreaks)
			{
				switch (args.Mode)
				{
				case FillMode.Linear:
				case FillMode.Inverse:
					InterpolateInverseDistance(contourXs, contourYs, fillXs, fillYs, contourCount, fillCount, args.SampleCount);
					continue;
				case FillMode.Average:
					InterpolateAverage(contourXs, contourYs, fillXs, fillYs, contourCount, fillCount, args.SampleCount);
					continue;
				case FillMode.Nearest:
					InterpolateNearest(contourXs, contourYs, fillXs, fillYs, contourCount, fillCount, args.SampleCount);
					continue;
				default:
					continue;
				}
			}
			// The flat fill uses the midpoint between the lowest and highest boundary line values.
			double mean = (minValue + maxValue) / 2.0;
			for (int m = 0; m < fillCount; m++)
			{
				cells[fillXs[m]][fillYs[m]].Kind = CellKind.Smoothed;
				cells[fillXs[m]][fillYs[m]].Value = mean;
			}
		}
	}

	/// <summary>
	/// Builds every offset in the square of radius inner + outer layers, sorted nearest first, and
	/// skips the work when the radius is 0 or unchanged.
	/// </summary>
	private void BuildOffsets()
	{
		int radius = innerLayers + outerLayers;
		if (radius == 0 || radius == offsetRadius)
		{
			return;
		}
		// The array holds 2(r+1) × 2(r+1) entries, enough for the (2r+1)² offsets: r = 8 gives 324
		// slots for 289 offsets.
		offsets = new Offset[2 * (radius + 1) * (2 * (radius + 1))];
		offsetCount = 0;
		for (int i = -radius; i <= radius; i++)
		{
			for (int j = -radius; j <= radius; j++)
			{
				offsets[offsetCount].Dx = i;
				offsets[offsetCount].Dy = j;
				offsets[offsetCount].DistanceSquared = i * i + j * j;
				offsetCount++;
			}
		}
		OffsetComparer comparer = new OffsetComparer();
		Array.Sort(offsets, 0, offsetCount, comparer);
		offsetRadius = radius;
	}

	/// <summary>
	/// Spreads each boundary line value into nearby Open or Marked cells, in order of distance. Up
	/// to the inner layers a cell gets the source value; beyond that, the value rises with the
	/// fourth power of distance until it reaches 1.1 times the threshold at the outer edge.
	/// </summary>
	private void ExtendBorder(FillMode mode, short[] columns, short[] rows, int count)
	{
		int innerSquared = innerLayers * innerLayers;
		int outerSquared = (innerLayers + outerLayers) * (innerLayers + outerLayers);
		// Normalises d² − inner⁴ over outer⁴ − inner⁴, where d is the squared offset distance.
		double scale = 1.0 / (outerSquared * outerSquared - innerSquared * innerSquared);
		int minColumn = 1;
		int minRow = 1;
		int maxColumn = gridWidth - 2;
		int maxRow = gridHeight - 2;
		for (int j = 0; j < count; j++)
		{
			int column = columns[j];
			int row = rows[j];
			if (column <= 0 || column >= gridWidth - 1 || row <= 0 || row >= gridHeight - 1 || cells[column][row].Kind != CellKind.Line)
			{
				continue;
			}
			// Sources above a positive threshold do not spread.
			if (threshold > 0.0 && cells[column][row].Value > threshold)
			{
				continue;
			}
			double value = cells[column][row].Value;
			// For example, with inner 2, outer 2, value 5 and threshold 10: squared distance 9
			// gives 5 + 6 × (81 − 16) / 240 ≈ 6.63, and 16 gives 11.
			double range = 1.1 * threshold - value;
			// Starts at index 1 because (0,0), the source itself, sorts first.
			for (int k = 1; k < offsetCount; k++)
			{
				double distance = offsets[k].DistanceSquared;
				if (distance > outerSquared)
				{
					break;
				}
				int x = offsets[k].Dx + column;
				if (x < minColumn || x > maxColumn)
				{
					continue;
				}
				int y = offsets[k].Dy + row;
				if (y < minRow || y > maxRow)
				{
					continue;
				}
				CellKind kind = cells[x][y].Kind;
				// The first Blocked cell in distance order ends the spread from this source in
				// every direction.
				if (kind == CellKind.Blocked)
				{
					break;
				}
				// Line cells met on the way raise the spread value to the highest seen, while the
				// range stays as computed from the source.
				if (kind == CellKind.Line)
				{
					if (cells[x][y].Value > value)
					{
						value = cells[x][y].Value;
					}
				}
				else if (kind == CellKind.Open || kind == CellKind.Marked)
				{
					double newValue;
					if (distance <= innerSquared)
					{
						newValue = value;
					}
					else
					{
						newValue = value + range * (distance * distance - innerSquared * innerSquared) * scale;
					}
					// An Open cell is always taken; a Marked cell only when the new value is
					// lower, so the lowest spread wins, and the source's group is copied with it.
					if (newValue >= 0.0 && (kind == CellKind.Open || newValue < cells[x][y].Value))
					{
						cells[x][y].Kind = CellKind.Marked;
						cells[x][y].Value = newValue;
						cells[x][y].Group = cells[column][row].Group;
					}
				}
			}
		}
	}

	/// <summary>
	/// Fills region cells with an inverse-fourth-power distance mean of sampled boundary values,
	/// and gives each cell the group of its nearest sample. The sample count must be positive,
	/// since it divides the boundary size.
	/// </summary>
	private void InterpolateInverseDistance(short[] contourXs, short[] contourYs, short[] fillXs, short[] fillYs, int contourCount, int fillCount, int samples)
	{
		// Samples every step-th boundary cell: 1000 boundary cells and 100 samples use every
		// tenth.
		int step = contourCount / samples;
		if (step < 1)
		{
			step = 1;
		}
		for (int j = 0; j < fillCount; j++)
		{
			int column = fillXs[j];
			int row = fillYs[j];
			double weightedSum = 0.0;
			double weightSum = 0.0;
			double strongestWeight = 0.0;
			int group = -1;
			bool nearAbove = false;
			double highestNear = double.MaxValue;
			for (int k = 0; k < contourCount; k += step)
			{
				int x = contourXs[k];
				int y = contourYs[k];
				int dx = x - column;
				int dy = y - row;
				if (dx < 0)
				{
					dx = -dx;
				}
				if (dy < 0)
				{
					dy = -dy;
				}
				double weight;
				// Weights for offsets below 128 cells are cached in the shared table; the distance
				// is never 0 because fill cells and boundary cells are different cells.
				if (dx < WeightCacheSize && dy < WeightCacheSize)
				{
					weight = weightCache[dx * WeightCacheSize + dy];
					if (weight == 0.0)
					{
						weight = 1.0 / (dx * dx + dy * dy);
						weight *= weight;
						weightCache[dx * WeightCacheSize + dy] = weight;
					}
				}
				else
				{
					weight = 1.0 / (dx * dx + dy * dy);
					weight *= weight;
				}
				// The strongest weight belongs to the nearest sample, whose group the cell takes.
				if (weight > strongestWeight)
				{
					group = cells[x][y].Group;
					strongestWeight = weight;
				}
				// A sampled boundary value above the threshold within one cell, diagonals
				// included, keeps this cell's value unchanged, although its group is still
				// updated.
				if (dx <= 1 && dy <= 1 && cells[x][y].Value > threshold)
				{
					nearAbove = true;
					if (highestNear < cells[x][y].Value)
					{
						highestNear = cells[x][y].Value;
					}
				}
				// Blocked boundary cells count as 1.1 times the threshold. For example, samples of
				// value 4 at squared distance 1 and value 8 at 4 weigh 1 and 1/16, giving 4.5 /
				// 1.0625 ≈ 4.24.
				if (cells[x][y].Kind == CellKind.Blocked)
				{
					weightedSum += threshold * 1.1 * weight;
				}
				else
				{
					weightedSum += cells[x][y].Value * weight;
				}
				weightSum += weight;
			}
			cells[column][row].Group = group;
			// The mean is written only when it stays at or below a positive threshold; a threshold
			// of 0 or below removes that limit.
			if (!nearAbove)
			{
				weightedSum /= weightSum;
				if (weightSum > 0.0 && (threshold <= 0.0 || weightedSum <= threshold))
				{
					cells[column][row].Value = weightedSum;
					cells[column][row].Kind = CellKind.Smoothed;
				}
			}
		}
	}

	/// <summary>
	/// Gives each region cell the value and group of its nearest sampled boundary cell; ties keep
	/// the earlier sample.
	/// </summary>
	private void InterpolateNearest(short[] contourXs, short[] contourYs, short[] fillXs, short[] fillYs, int contourCount, int fillCount, int samples)
	{
		int step = contourCount / samples;
		if (step < 1)
		{
			step = 1;
		}
		for (int j = 0; j < fillCount; j++)
		{
			int column = fillXs[j];
			int row = fillYs[j];
			int nearestDistance = int.MaxValue;
			double nearestValue = -1.0;
			double nearestGroupDistance = double.MaxValue;
			int group = -1;
			for (int k = 0; k < contourCount; k += step)
			{
				int x = contourXs[k];
				int y = contourYs[k];
				int distance = (x - column) * (x - column) + (y - row) * (y - row);
				if (distance < nearestDistance)
				{
					nearestDistance = distance;
					nearestValue = cells[x][y].Value;
				}
				if (distance < nearestGroupDistance)
				{
					group = cells[x][y].Group;
					nearestGroupDistance = distance;
				}
			}
			cells[column][row].Group = group;
			// A negative nearest value, such as a barrier's -1, leaves the cell's value and kind
			// unchanged.
			if (nearestValue >= 0.0)
			{
				cells[column][row].Value = nearestValue;
				cells[column][row].Kind = CellKind.Smoothed;
			}
		}
	}

	/// <summary>
	/// Averages sampled boundary values, barriers included, with the same sampling step as the
	/// other interpolators.
	/// </summary>
	private void InterpolateAverage(short[] contourXs, short[] contourYs, short[] fillXs, short[] fillYs, int contourCount, int fillCount, int samples)
	{
		int step = contourCount / samples;
		if (step < 1)
		{
			step = 1;
		}
		for (int j = 0; j < fillCount; j++)
		{
			double sum = 0.0;
			int used = 0;
			int column = fillXs[j];
			int row = fillYs[j];
			// The sum ignores the target cell, so every cell of the region gets the same value.
			for (int k = 0; k < contourCount; k += step)
			{
				int x = contourXs[k];
				int y = contourYs[k];
				used++;
				sum += cells[x][y].Value;
			}
			if (used > 0)
			{
				cells[column][row].Value = sum / used;
				cells[column][row].Kind = CellKind.Smoothed;
			}
		}
	}

	/// <summary>
	/// Depth-first flood through Empty and Open cells, listing Line and Blocked cells met as the
	/// boundary and region cells inside the clamp range as fill cells. It returns true only when at
	/// least one Line cell was reached and no Blocked cell stopped the collection.
	/// </summary>
	private bool CollectRegion(int startColumn, int startRow, BoolGrid visited, int[] stack, bool stopAtBlocked, ref short[] contourXs, ref short[] contourYs, ref short[] fillXs, ref short[] fillYs, out int contourCount, out int fillCount, out bool touchesOpen, out double minValue, out double maxValue)
	{
		contourCount = 0;
		fillCount = 0;
		touchesOpen = false;
		minValue = (maxValue = 0.0);
		if (cells[startColumn][startRow].Kind != CellKind.Empty && cells[startColumn][startRow].Kind != CellKind.Open)
		{
			return false;
		}
		int stackCount = 0;
		// Positions are packed as column << 16 | row, so rows must stay below 65536.
		stack[stackCount++] = (startColumn << 16) | startRow;
		bool result = true;
		bool foundContour = false;
		minValue = double.MaxValue;
		while (stackCount > 0)
		{
			int packed = stack[--stackCount];
			int column = packed >> 16;
			int row = packed & 0xFFFF;
			if (visited[column, row])
			{
				continue;
			}
			visited[column, row] = true;
			CellKind kind = cells[column][row].Kind;
			// Boundary cells are recorded but not expanded; minimum and maximum track Line values
			// only.
			if (kind == CellKind.Line)
			{
				if (contourXs.Length <= contourCount)
				{
					Array.Resize(ref contourXs, contourCount + 10000);
					Array.Resize(ref contourYs, contourCount + 10000);
				}
				contourXs[contourCount] = (short)column;
				contourYs[contourCount] = (short)row;
				contourCount++;
				foundContour = true;
				if (cells[column][row].Value < minValue)
				{
					minValue = cells[column][row].Value;
				}
				if (cells[column][row].Value > maxValue)
				{
					maxValue = cells[column][row].Value;
				}
				continue;
			}
			if (kind == CellKind.Blocked)
			{
				// In stop mode a barrier fails the region, and its mark is cleared so the barrier
				// stays available to other regions.
				if (stopAtBlocked)
				{
					result = false;
					visited[column, row] = false;
					continue;
				}
				if (contourXs.Length <= contourCount)
				{
					Array.Resize(ref contourXs, contourCount + 10000);
					Array.Resize(ref contourYs, contourCount + 10000);
				}
				contourXs[contourCount] = (short)column;
				contourYs[contourCount] = (short)row;
				contourCount++;
				continue;
			}
			// Once an Open cell is reached, later cells are no longer listed for filling; the
			// caller then ignores the fill list anyway.
			if (kind == CellKind.Open)
			{
				touchesOpen = true;
			}
			// Only cells inside the clamp range are listed, so the margin is never filled.
			if (!touchesOpen && column >= clampMinX && column <= clampMaxX && row >= clampMinY && row <= clampMaxY)
			{
				if (fillXs.Length <= fillCount)
				{
					Array.Resize(ref fillXs, fillCount + 10000);
					Array.Resize(ref fillYs, fillCount + 10000);
				}
				fillXs[fillCount] = (short)column;
				fillYs[fillCount] = (short)row;
				fillCount++;
			}
			// Grows by half whenever fewer than five slots remain, room for the four pushes below.
			if (stackCount + 4 >= stack.Length)
			{
				Array.Resize(ref stack, (int)(stack.Length * 1.5));
			}
			if (column > 0)
			{
				stack[stackCount++] = ((column - 1) << 16) | row;
			}
			if (column < gridWidth - 1)
			{
				stack[stackCount++] = ((column + 1) << 16) | row;
			}
			if (row > 0)
			{
				stack[stackCount++] = (column << 16) | (row - 1);
			}
			if (row < gridHeight - 1)
			{
				stack[stackCount++] = (column << 16) | (row + 1);
			}
		}
		// Boundary marks are cleared so the region on the other side of the same line can use
		// those cells as its boundary too.
		for (int j = 0; j < contourCount; j++)
		{
			visited[contourXs[j], contourYs[j]] = false;
		}
		return result & foundContour;
	}

	/// <summary>
	/// Records every Empty cell connected to the start through edges in visited, without changing
	/// any cell.
	/// </summary>
	private void FloodMark(int startColumn, int startRow, BoolGrid visited)
	{
		if (cells[startColumn][startRow].Kind != CellKind.Empty)
		{
			return;
		}
		int[] stack = new int[gridWidth * gridHeight];
		int count = 0;
		stack[count++] = (startColumn << 16) | startRow;
		while (count > 0)
		{
			int packed = stack[--count];
			int column = packed >> 16;
			int row = packed & 0xFFFF;
			if (cells[column][row].Kind != CellKind.Empty || visited[column, row])
			{
				continue;
			}
			visited[column, row] = true;
			if (count + 4 >= stack.Length)
			{
				Array.Resize(ref stack, (int)(stack.Length * 1.5));
			}
			if (column < gridWidth - 1)
			{
				stack[count++] = ((column + 1) << 16) | row;
			}
			if (column > 0)
			{
				stack[count++] = ((column - 1) << 16) | row;
			}
			if (row < gridHeight - 1)
			{
				stack[count++] = (column << 16) | (row + 1);
			}
			if (row > 0)
			{
				stack[count++] = (column << 16) | (row - 1);
			}
		}
	}

	/// <summary>
	/// Converts every Empty cell connected to the start to the given kind and value, counting each
	/// one in openCellCount; only Empty neighbours are pushed.
	/// </summary>
	private void FloodSet(int startColumn, int startRow, CellKind kind, double value)
	{
		if (cells[startColumn][startRow].Kind != CellKind.Empty)
		{
			return;
		}
		int[] stack = new int[gridWidth * gridHeight];
		int count = 0;
		stack[count++] = (startColumn << 16) | startRow;
		while (count > 0)
		{
			int packed = stack[--count];
			int column = packed >> 16;
			int row = packed & 0xFFFF;
			if (cells[column][row].Kind != CellKind.Empty)
			{
				continue;
			}
			cells[column][row].Kind = kind;
			cells[column][row].Value = value;
			openCellCount++;
			if (count + 4 >= stack.Length)
			{
				Array.Resize(ref stack, (int)(stack.Length * 1.5));
			}
			if (column < gridWidth - 1 && cells[column + 1][row].Kind == CellKind.Empty)
			{
				stack[count++] = ((column + 1) << 16) | row;
			}
			if (column > 0 && cells[column - 1][row].Kind == CellKind.Empty)
			{
				stack[count++] = ((column - 1) << 16) | row;
			}
			if (row < gridHeight - 1 && cells[column][row + 1].Kind == CellKind.Empty)
			{
				stack[count++] = (column << 16) | (row + 1);
			}
			if (row > 0 && cells[column][row - 1].Kind == CellKind.Empty)
			{
				stack[count++] = (column << 16) | (row - 1);
			}
		}
	}

	/// <summary>
	/// Overwrites the outermost ring of the grid, corners included.
	/// </summary>
	private void SetBorder(CellKind kind, double value, int group)
	{
		for (int i = 0; i < gridWidth; i++)
		{
			cells[i][0].Kind = kind;
			cells[i][0].Value = value;
			cells[i][0].Group = group;
			cells[i][gridHeight - 1].Kind = kind;
			cells[i][gridHeight - 1].Value = value;
			cells[i][gridHeight - 1].Group = group;
		}
		for (int j = 0; j < gridHeight; j++)
		{
			cells[0][j].Kind = kind;
			cells[0][j].Value = value;
			cells[0][j].Group = group;
			cells[gridWidth - 1][j].Kind = kind;
			cells[gridWidth - 1][j].Value = value;
			cells[gridWidth - 1][j].Group = group;
		}
	}

	/// <summary>
	/// Floods Empty cells from the start with Line cells as walls, returning false as soon as any
	/// other kind is reached. Cells it marks in visited stay marked whichever result it returns.
	/// </summary>
	private bool IsEnclosed(int startColumn, int startRow, BoolGrid visited)
	{
		int[] stack = new int[gridWidth * gridHeight / 5];
		int count = 0;
		stack[count++] = (startColumn << 16) | startRow;
		while (count > 0)
		{
			int packed = stack[--count];
			int column = packed >> 16;
			int row = packed & 0xFFFF;
			// Open, Blocked, Marked and Smoothed cells all count as leaving the enclosure.
			if (cells[column][row].Kind != CellKind.Line && cells[column][row].Kind != CellKind.Empty)
			{
				return false;
			}
			if (visited[column, row] || cells[column][row].Kind != CellKind.Empty)
			{
				continue;
			}
			visited[column, row] = true;
			if (count + 4 >= stack.Length)
			{
				Array.Resize(ref stack, (int)(stack.Length * 1.5));
			}
			if (column < gridWidth - 1)
			{
				stack[count++] = ((column + 1) << 16) | row;
			}
			if (column > 0)
			{
				stack[count++] = ((column - 1) << 16) | row;
			}
			if (row < gridHeight - 1)
			{
				stack[count++] = (column << 16) | (row + 1);
			}
			if (row > 0)
			{
				stack[count++] = (column << 16) | (row - 1);
			}
		}
		return true;
	}
}
