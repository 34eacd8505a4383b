/*
 * Turns a road graph's nodes and links into a two-dimensional grid of marked cells over a bounding
 * box, then follows the edge of the marked region to produce a contour. The constructors size the
 * grid from the planar distance across the box divided by the cell size. Rasterize hands node and
 * link indices to ScanCells, either in one pass or as strided tasks on the scheduler, and these
 * mark cells through the bounds-checked indexer. TraceRoute must run after Rasterize. It walks the
 * boundary from the first marked cell; when StartDistance is set, it stamps circles along that
 * boundary into a second grid and traces that grid instead. pointGraph is created inside
 * TraceRoute before TraceRoute calls Rasterize(false, true), which fills it with the cells of
 * nodes and links outside the group.
 */
namespace App.Routing
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Linq;

	using System.Windows;           // DependecyProperty, DependecyObject
	using System.Windows.Media;     // FormattedText
	using System.Windows.Documents; // Flow Document Objects

	using RenroRo.Network;
	using RenroRo.Tasks;
	using global::Routing;
	using global::Resources;
	using RenroRo.Shared;
	using System.Collections.Concurrent;

	/// <summary>
	/// קלאס לניהול ריבועים באמצעות מערך דו מימדי
	/// </summary>
	internal sealed class CoverageGrid: ContourBase, IDisposable, IProgressProducer
	{
		/// <summary>
		/// Default progress label from the string table; it is also passed to the trace call in the
		/// TaskCount setter.
		/// </summary>
		private string label = StringTable.GetEntry791();

		private RoadGraph graph;
		private SingleInstanceGuard scheduler;
		private IRouteProgress progress;
		/// <summary>
		/// Decides which nodes count as covered: GetNodeValue &gt;= 0 marks a node's cell, and
		/// IsWithinThreshold on both ends decides whether a link is drawn.
		/// </summary>
		private RouteGroupAnalyzer.ThresholdNodeGroup group;
		private double minX;
		private double minY;
		private double maxX;
		private double maxY;
		private bool disposed;
		private bool smoothEdges;
		/// <summary>
		/// Column count along X, computed in the constructor as the planar width at mid-Y divided
		/// by the cell size and truncated.
		/// </summary>
		private int cellsX;
		private int cellsY;
		private int taskCount;
		private double cellWidth;
		private double cellHeight;
		/// <summary>
		/// Reciprocals of the cell size, so ScanCells turns a coordinate into a cell index with a
		/// multiply instead of a divide.
		/// </summary>
		private double inverseCellWidth;
		private double inverseCellHeight;
		/// <summary>
		/// Cached fraction of marked cells; -1 means it has not been computed yet.
		/// </summary>
		private double coverage;
		/// <summary>
		/// The cell size the grid was built with, reused for the buffered grid in TraceRoute and as
		/// the simplification tolerance (resolution / 3).
		/// </summary>
		private double resolution;
		/// <summary>
		/// Buffer radius as a distance; TraceRoute converts it to a whole number of cells, and -1
		/// turns buffering off.
		/// </summary>
		private double startDistance;
		/// <summary>
		/// Smallest buffer radius as a distance, used only when SmoothEdges is on; -1 means unset.
		/// </summary>
		private double endDistance;
		/// <summary>
		/// Nonzero means marked. Allocated only when both cell counts are positive.
		/// </summary>
		private byte[,] cells;
		/// <summary>
		/// A graph whose node coordinates are cell indices of nodes and links outside the group;
		/// the smoothing search looks up nearest points in it.
		/// </summary>
		private RoadGraph pointGraph;

		/// <summary>
		/// בנאי מחלקה - יצירת ריבועים במרווח שנתון
		/// </summary>
		public CoverageGrid(RoadGraph network, RouteGroupAnalyzer.ThresholdNodeGroup nodeGroup, double cellSize, double minimumX, double minimumY, double maximumX, double maximumY)
		{
			graph = network;
			minX = minimumX;
			maxX = maximumX;
			minY = minimumY;
			maxY = maximumY;
			group = nodeGroup;

			// One task by default, so the single-threaded branches apply until a scheduler and
			// task count are set.
			taskCount = 1;
			resolution = cellSize;

			// מספר הריבועים ב-X 
			cellsX = (int)(network.DistanceGrid.GetPlanarDistance(minimumX, (minimumY+maximumY)/2, maximumX, (minimumY+maximumY)/2)/cellSize);

			// מספר הריבועים ב-Y
			cellsY = (int)(network.DistanceGrid.GetPlanarDistance((minimumX+maximumX)/2, minimumY, (minimumX+maximumX)/2, maximumY)/cellSize);

			// אם הגדלים חיוביים
			if (cellsX > 0 && cellsY > 0)
				cells = new byte[cellsX,cellsY];

			// אורך ריבוע בכוון X
			cellWidth = (maximumX-minimumX)/cellsX;

			// אורך ריבוע בכוון Y
			cellHeight = (maximumY - minimumY)/cellsY;

			// הופכים את האורך לערך יחסי
			inverseCellWidth = 1 / cellWidth;
			// Example: an X span of 0.01 over 20 cells gives cellWidth 0.0005 and an inverse of
			// 2000, so x = minX + 0.0031 maps to (int)6.2 = column 6.
			inverseCellHeight = 1 / cellHeight;

			// ניקוי ערכים
			coverage = -1;
			// -1 marks both distances as unset, so TraceRoute skips buffering unless StartDistance
			// is assigned.
			endDistance = startDistance = -1;

			smoothEdges = false;
		}

		/// <summary>
		/// בנאי מחלקה - יצירת ריבועים במרווח שנתון
		/// </summary>
		public CoverageGrid(SingleInstanceGuard taskScheduler, int tasks, RoadGraph network, RouteGroupAnalyzer.ThresholdNodeGroup nodeGroup, double cellSize, double minimumX, double minimumY, double maximumX, double maximumY): this(network, nodeGroup, cellSize, minimumX, minimumY, maximumX, maximumY)
		{
			// Scheduler is assigned before TaskCount because a null scheduler resets taskCount to
			// 1; the next line then sets the requested count either way.
			Scheduler = taskScheduler;
			TaskCount = tasks;
		}

		/// <summary>
		/// בנאי מחלקה - יצירת ריבועים במרווח שנתון
		/// </summary>
		public CoverageGrid(SingleInstanceGuard taskScheduler, int tasks, RoadGraph network, RouteGroupAnalyzer.ThresholdNodeGroup nodeGroup, double cellSize, double minimumX, double minimumY, double maximumX, double maximumY, IRouteProgress progressReporter): this(taskScheduler, tasks, network, nodeGroup, cellSize, minimumX, minimumY, maximumX, maximumY)
		{
			// May be null; every progress call checks for null before raising an event.
			Progress = progressReporter;
		}

		/// <summary>
		/// טקסט שמתאר שלב בתהליך החישוב של הריבועים "התקדמות"
		/// </summary>
		public string Label
		{
			get
			{
				return label;
			}

			set
			{
				label = value;
			}
		}

		/// <summary>
		/// מספר המשימות המקבילות
		/// </summary>
		public int TaskCount
		{
			get
			{
				return taskCount;
			}

			set
			{
				// Logs the label, the new and old counts and the scheduler before the count
				// changes.
				Diagnostics2.Trace(Label, value, taskCount, scheduler);
				taskCount = value;
			}
		}

		/// <summary>
		/// המשימה שהריבועים שייכים לה
		/// </summary>
		public SingleInstanceGuard Scheduler
		{
			get
			{
				return scheduler;
			}

			set
			{
				// Clearing the scheduler resets the task count to 1, so TraceRoute's test
				// "scheduler == null || taskCount == 1" stays consistent with Rasterize's test on
				// scheduler alone.
				if (value == null) taskCount = 1;
				Diagnostics2.Trace(value);
				scheduler = value;
			}
		}

		/// <summary>
		/// הרס המחלקה
		/// </summary>
		public void Dispose()
		{
			// Releasing only drops the scheduler reference; the grid data stays readable
			// afterwards.
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		private void Dispose(bool disposing)
		{
			if (!disposed)
			{
				// Set first so a repeated Dispose does nothing.
				disposed = true;
				// Goes through the property setter, so taskCount also drops back to 1.
				if (disposing) Scheduler = null;
			}
		}

		/// <summary>
		/// ערך ה-Y המקסימלי של התחום
		/// </summary>
		public double MaxY
		{
			get
			{
				return maxY;
			}
		}

		/// <summary>
		/// ערך ה-X המקסימלי של התחום
		/// </summary>
		public double MaxX
		{
			get
			{
				return maxX;
			}
		}

		/// <summary>
		/// ערך ה-Y המינימלי של התחום
		/// </summary>
		public double MinY
		{
			get
			{
				return minY;
			}
		}

		/// <summary>
		/// ערך ה-X המינימלי של התחום
		/// </summary>
		public double MinX
		{
			get
			{
				return minX;
			}
		}

		/// <summary>
		/// מספר שורות הריבועים
		/// </summary>
		public int CellsY
		{
			get
			{
				return cellsY;
			}
		}

		/// <summary>
		/// מספר עמודות הריבועים
		/// </summary>
		public int CellsX
		{
			get
			{
				return cellsX;
			}
		}

		/// <summary>
		/// אורך הריבוע בכיוון Y
		/// </summary>
		public double CellHeight
		{
			get
			{
				return cellHeight;
			}
		}

		/// <summary>
		/// אורך הריבוע בכיוון X
		/// </summary>
		public double CellWidth
		{
			get
			{
				return cellWidth;
			}
		}

		/// <summary>
		/// רדיוס ההרחבה המינימלי, -1 אם לא הוגדר
		/// </summary>
		public double EndDistance
		{
			get
			{
				return this.endDistance;
			}

			// A distance in the graph's units, not in cells; TraceRoute converts it with
			// DistanceToCells.
			set
			{
				this.endDistance = value;
			}
		}

		/// <summary>
		/// רדיוס ההרחבה של קו המתאר, -1 אם לא הוגדר
		/// </summary>
		public double StartDistance
		{
			get
			{
				return this.startDistance;
			}

			// A distance in the graph's units; a positive rounded cell radius is what makes
			// TraceRoute build the buffered grid.
			set
			{
				this.startDistance = value;
			}
		}

		/// <summary>
		/// האם להחליק את קצוות האזור
		/// </summary>
		public bool SmoothEdges
		{
			get
			{
				return this.smoothEdges;
			}

			set
			{
				this.smoothEdges = value;
			}
		}

		/// <summary>
		/// מקבל דיווחי ההתקדמות
		/// </summary>
		public IRouteProgress Progress
		{
			get
			{
				return this.progress;
			}

			set
			{
				this.progress = value;
			}
		}

		/// <summary>
		/// המרת ערך X לאינדקס עמודה
		/// </summary>
		public int ColumnAt(double x)
		{
			int column;

			// Maps x proportionally onto the columns and clamps the result. Example: cellsX 20,
			// minX 0, maxX 10: x = 10 gives 20, which clamps to 19; x = -1 gives -2, which clamps
			// to 0.
			column = (int)(cellsX * (x - minX) / (maxX - minX));

			if (column >= cellsX) column = cellsX - 1;
			else if (column < 0) column = 0;

			return column;
		}

		/// <summary>
		/// המרת ערך Y לאינדקס שורה
		/// </summary>
		public int RowAt(double y)
		{
			int row;

			// Same mapping and clamping as ColumnAt, applied to rows over the Y range.
			row = (int)(cellsY * (y - minY) / (maxY - minY));

			if (row >= cellsY) row = cellsY - 1;
			else if (row < 0) row = 0;

			return row;
		}

		/// <summary>
		/// מרכז העמודה בציר X
		/// </summary>
		public double CellCenterX(int column)
		{
			// Returns the center of a cell; column 0 is half a cell width to the right of minX.
			return (minX + (column + 0.5) * cellWidth);
		}

		/// <summary>
		/// מרכז השורה בציר Y
		/// </summary>
		public double CellCenterY(int row)
		{
			return (minY + (row + 0.5) * cellHeight);
		}

		/// <summary>
		/// קבלת נקודת המינימום והמקסימום לריבוע הנוכחי
		/// </summary>
		public void GetCellBounds(int column, int row, out double left, out double bottom, out double right, out double top)
		{
			// The right edge of column c equals the left edge of column c + 1, so neighbouring
			// cells share edges exactly.
			left = cellWidth * column + minX;
			bottom = cellHeight * row + minY;
			right = cellWidth * (column + 1) + minX;
			top = cellHeight * (row + 1) + minY;
		}

		/// <summary>
		/// האם הריבוע הנקודתי מסומן
		/// </summary>
		public bool this[int column, int row]
		{
			get
			{
				// Reads have no range check, so callers must pass in-range indices or the array
				// access throws.
				return cells[column,row] > 0;
			}

			set
			{
				// Writes outside the grid are ignored. This lets DrawLine, Circle and offset
				// stamping run past the edges without checking bounds themselves.
				if (column >= 0 && column < cellsX && row >= 0 && row < cellsY)
					cells[column,row] = value ? (byte)1 : (byte)0;
			}
		}

		/// <summary>
		/// האחוז ממספר הריבועים שנמצאים בחסם, מתוך מספר הריבועים הקיים  
		/// </summary>
		public double GetCoverage
		{
			get
			{
				// Counted once on first read and cached, so marks made later do not change the
				// returned value.
				if (coverage == -1)
				{
					int marked = 0;

					for (int column = 0; column < cellsX; ++column)
						for (int row = 0; row < cellsY; ++row)
							if (this[column, row])
								++marked;

					// Example: 50 marked cells in a 20 by 10 grid give 50 / 200 = 0.25.
					coverage = (double)marked/(cellsX*cellsY);
				}

				return coverage;
			}
		}

		/// <summary>
		/// סימון הריבועים לאורך קו
		/// </summary>
		private void DrawLine(int fromX, int fromY, int toX, int toY, bool collect, List<double> pointsX, List<double> pointsY)
		{
			// Line drawing between two cells using only integers. The deltas are made absolute so
			// the error term works for every octant.
			int deltaX = fromX - toX;
			int deltaY = fromY - toY;

			if (deltaX < 0) deltaX = -deltaX;
			if (deltaY < 0) deltaY = -deltaY;

			int error, end, current, other;
			bool steep = false;

			// For steep lines the axes are swapped so the loop always steps along the longer axis;
			// writes at 475 and later swap back to (column, row).
			if (deltaX < deltaY)
			{
				steep = true;
				int swapFrom = fromY;
				fromY = fromX;
				fromX = swapFrom;

				int swapTo = toY;
				toY = toX;
				toX = swapTo;

				int swapDelta = deltaX;
				deltaX = deltaY;
				deltaY = swapDelta;
			}

			// Initial decision value of the error term: 2·dy − dx.
			error = 2 * deltaY - deltaX;

			// Endpoints are ordered so that current only increases; 544 then decides whether the
			// minor axis goes up or down.
			if (fromX > toX)
			{
				int swapX = fromX;
				fromX = toX;
				toX = swapX;

				int swapY = fromY;
				fromY = toY;
				toY = swapY;
			}

			current = fromX;
			other = fromY;
			end = toX;

			if (steep)
			{
				if (collect)
				{
					// In collect mode a cell is recorded only if it lies inside the grid; in mark
					// mode the indexer's own range check does this job.
					if (current >= 0 && other >= 0 && other < cellsX && current < cellsY)
					{
						pointsX.Add(other); pointsY.Add(current);
					}
				}
				else
				{
					this[other, current] = true;
				}
			}
			else
			{
				if (collect)
				{
					if (current >= 0 && other >= 0 && current < cellsX && other < cellsY)
					{
						pointsX.Add(current); pointsY.Add(other);
					}
				}
				else
				{
					this[current, other] = true;
				}
			}

			// current is advanced before each write, so the first cell is written before the loop
			// starts.
			while (current <= end)
			{
				++current;

				if (error < 0)
				{
					error += 2 * deltaY;
				}
				else
				{
					// On a minor-axis step the cell is marked both before and after other changes.
					// The line therefore never connects two cells by a diagonal only.
					if (steep)
					{
						if (collect)
						{
							if (current >= 0 && other >= 0 && other < cellsX && current < cellsY)
							{
								pointsX.Add(other); pointsY.Add(current);
							}
						}
						else
						{
							this[other, current] = true;
						}

					}
					else
					{
						if (collect)
						{
							if (current >= 0 && other >= 0 && current < cellsX && other < cellsY)
							{
								pointsX.Add(current); pointsY.Add(other);
							}
						}
						else
						{
							this[current, other] = true;
						}
					}

					if (fromY < toY)
						++other;
					else
						--other;

					// Error update for a minor-axis step: 2·(dy − dx).
					error += 2 * (deltaY - deltaX);
				}

				if (steep)
				{
					if (collect)
					{
						if (current >= 0 && other >= 0 && other < cellsX && current < cellsY)
						{
							pointsX.Add(other); pointsY.Add(current);
						}
					}
					else
					{
						this[other, current] = true;
					}
				}
				else
				{
					if (collect)
					{
						if (current >= 0 && other >= 0 && current < cellsX && other < cellsY)
						{
							pointsX.Add(current); pointsY.Add(other);
						}
					}
					else
					{
						this[current, other] = true;
					}
				}
			}
		}

		/// <summary>
		/// יצירת ריבועים עבור סימון רשת
		/// </summary>
		public void Rasterize(bool processEdges, bool collectPoints)
		{
			// Reports 0 at the start; ScanCells reports intermediate fractions and 695 reports
			// completion.
			if (Progress != null) Progress.RaiseEvent(this, StringTable.GetEntry792(), 0, false, null);

			int[] nodeIds = null;
			int[] linkIds = null;

			// Collect mode gathers what lies outside the group: every node found in the box, and
			// each link with both ends outside the threshold, taken once through the neighbour <
			// node test.
			if (collectPoints)
			{
				int found = graph.Bounds.GetObjects(ref nodeIds, minX, minY, maxX, maxY);

				// Sized at twice the node count, then trimmed to the number actually used at 612.
				linkIds = new int[found*2];

				int linkCount = 0;

				for (int index = 0; index < found; ++index)
				{
					// Marker bounds the link index looped over for each node.
					for (int link = 0; link < graph.Nodes[nodeIds[index]].Marker; ++link)
					{
						int neighbour = graph.GetLinkOtherNode(nodeIds[index], link);

						if (!group.IsWithinThreshold(neighbour) && !group.IsWithinThreshold(nodeIds[index]) && neighbour < nodeIds[index])
							linkIds[linkCount++] = graph.GetNodeLinkId(nodeIds[index], link);
					}
				}

				if (linkIds.Length != linkCount)
					Array.Resize(ref linkIds, linkCount);
			}
			else
			{
				// Mark mode uses the group's own nodes and the links of kind YEL1.
				nodeIds = group.NodeIds;
				linkIds = group.GetIndicesOfKind(RouteGroupAnalyzer.NodeKind.YEL1);
			}

			List<double> pointsX, pointsY;

			pointsX = null;
			pointsY = null;

			// Without a scheduler, one task covers every index with step 1.
			if (scheduler == null)
			{
				ScanTask task = new ScanTask();
				task.StartIndex = 0;
				task.Step = 1;
				task.ProcessEdges = processEdges;
				task.indices = nodeIds;
				task.Count = nodeIds.Length;
				task.edgeIndices = linkIds;
				task.EdgeCount = linkIds.Length;
				task.CollectPoints = collectPoints;

				if (collectPoints)
				{
					task.outX = new List<double>();
					task.outY = new List<double>();
				}

				ScanCells(task);

				pointsX = task.outX;
				pointsY = task.outY;
			}
			else
			{
				// Work is interleaved: task i takes indices i, i + T, i + 2T. Example with T = 3
				// and 7 nodes: task 0 takes 0, 3, 6; task 1 takes 1, 4; task 2 takes 2, 5.
				ScanTask[] tasks = new ScanTask[taskCount];
				List<TaskJob> jobs = new List<TaskJob>();

				for (int index = 0; index < taskCount; ++index)
				{
					tasks[index] = new ScanTask();
					tasks[index].ProcessEdges = processEdges;
					tasks[index].StartIndex = index;
					tasks[index].Step = taskCount;
					tasks[index].indices = nodeIds;
					tasks[index].Count = nodeIds.Length;
					tasks[index].edgeIndices = linkIds;
					tasks[index].EdgeCount = linkIds.Length;
					tasks[index].CollectPoints = collectPoints;

					if (collectPoints)
					{
						// Each task collects into its own lists, which are merged in task order at
						// 684. In mark mode all tasks write to the shared cells array, and they
						// only ever write 1.
						tasks[index].outX = new List<double>();
						tasks[index].outY = new List<double>();
					}

					TaskJob job = new TaskJob(ScanCells, tasks[index]);
					jobs.Add(job);
					scheduler.Worker.Enqueue(job);
				}

				// Each job is enqueued on the scheduler's worker and also passed, as an array, to
				// graph.ApplySections.
				graph.ApplySections(scheduler, jobs.ToArray());

				if (collectPoints)
				{
					pointsX = new List<double>();
					pointsY = new List<double>();

					for (int index = 0; index < taskCount; ++index)
					{
						pointsX.AddRange(tasks[index].outX);
						pointsY.AddRange(tasks[index].outY);
					}
				}
			}

			// Points are cell indices, not world coordinates; pointGraph must already exist, which
			// TraceRoute ensures at 870.
			if (collectPoints && pointsX.Count > 0)
				pointGraph.AddNodes(pointsX.ToArray(), pointsY.ToArray());

			if (Progress != null) Progress.RaiseEvent(this, StringTable.GetEntry792(), 1, true, null);
		}

		private object ScanCells(Object state)
		{
			ScanTask task = (ScanTask)state;

			int count = task.Count;
			int edgeCount = task.EdgeCount;
			int counter = 0;

			int startNode, endNode, node, link, cellX, cellY, endCellX, endCellY;

			int[] nodeIds = task.indices;
			int[] linkIds = task.edgeIndices;

			double nodeX, nodeY, startX, startY, endX, endY;

			bool collect = task.CollectPoints;

			// Follows the interleaving set up in Rasterize: it starts at StartIndex and advances
			// by Step.
			for (int index = task.StartIndex; index < count; index += task.Step)
			{
				node = nodeIds[index];

				// Only the task starting at 0 reports, roughly every 10,001 nodes. Nodes fill the
				// 0.1–0.5 range; for example, index 50,000 of 100,000 reports 0.3.
				if (counter == 10000 && task.StartIndex == 0) // אין תחרות בין תהליכים
				{
					if (Progress != null) Progress.RaiseEvent(this, StringTable.GetEntry792(), 0.1 + 0.4 * index / count, false, null);
					counter = 0;
				}
				else ++counter;

				if (graph.IsNodeActive(node))
				{
					graph.GetNodeCoordinates(node, out nodeX, out nodeY);

					// The cast truncates toward zero, so a point less than one cell left of minX
					// still lands in column 0. A point exactly at maxX gives cellsX and is
					// rejected by the next test.
					cellX = (int)((nodeX-minX)*inverseCellWidth);
					cellY = (int)((nodeY-minY)*inverseCellHeight);

					if (cellX >= 0 && cellX < cellsX && cellY >= 0 && cellY < cellsY)
					{
						if (collect)
						{
							// Collect mode records nodes whose group value is -1, and mark mode
							// marks nodes whose value is >= 0. Nodes with other negative values
							// fall into neither case.
							if (group.GetNodeValue(node) == -1)
							{
								task.outX.Add(cellX);
								task.outY.Add(cellY);
							}
						}
						else
						{
							if (group.GetNodeValue(node) >= 0)
								this[cellX, cellY] = true;
						}
					}
				}
			}

			if (task.ProcessEdges)
			{
				counter = 0;

				for (int index = task.StartIndex; index < edgeCount; index += task.Step)
				{
					link = linkIds[index];

					if (counter == 10000 && task.StartIndex == 0)
					{
						// Links fill the 0.5–1 range, scaled by the graph's total link count.
						if (Progress != null) Progress.RaiseEvent(this, StringTable.GetEntry792(), 0.5 + 0.5 * index / graph.LinkCount, false, null);
						counter = 0;
					}
					else ++counter;

					startNode = graph.GetStartNode(link);
					endNode = graph.GetEndNode(link);

					if (graph.IsNodeActive(startNode) && graph.IsNodeActive(endNode) && graph.IsLinkActive(link))
					{
						graph.GetNodeCoordinates(startNode, out startX, out startY);
						graph.GetNodeCoordinates(endNode, out endX, out endY);

						// A link is processed if at least one of its end nodes lies inside the
						// box.
						if ((startX >= minX && startX <= maxX && startY >= minY && startY <= maxY) || (endX >= minX && endX <= maxX && endY >= minY && endY <= maxY))
						{
							cellX = (int)((startX - minX)*inverseCellWidth);
							cellY = (int)((startY - minY)*inverseCellHeight);

							endCellX = (int)((endX - minX)*inverseCellWidth);
							endCellY = (int)((endY - minY)*inverseCellHeight);

							// Links whose end cells are at most one cell apart on both axes are
							// skipped. Example: cells (5,5) and (6,6) are skipped, while (5,5) and
							// (7,5) are drawn.
							if (cellX < endCellX - 1 || cellX > endCellX + 1 || cellY < endCellY - 1 || cellY > endCellY + 1)
							{
								// When a link has shape points, each consecutive pair is drawn
								// separately, and pairs falling in the same cell are skipped.
								PointD[] shape = graph.GetLinkPoints(link);

								if (shape != null)
								{
									for (int last = shape.Length - 1, point = 0; point < last; ++point)
									{
										cellX = (int)((shape[point].X - minX) * inverseCellWidth);
										cellY = (int)((shape[point].Y - minY) * inverseCellHeight);

										endCellX = (int)((shape[point + 1].X - minX) * inverseCellWidth);
										endCellY = (int)((shape[point + 1].Y - minY) * inverseCellHeight);

										if (cellX != endCellX || cellY != endCellY)
										{
											if (collect)
											{
												// Collect mode draws a segment if either end node is
												// outside the threshold; mark mode needs both ends
												// inside.
												if (!group.IsWithinThreshold(endNode) || !group.IsWithinThreshold(startNode))
													this.DrawLine(cellX, cellY, endCellX, endCellY, true, task.outX, task.outY);
											}
											else
											{
												if (group.IsWithinThreshold(endNode) && group.IsWithinThreshold(startNode))
													this.DrawLine(cellX, cellY, endCellX, endCellY, false, null, null);
											}
										}
									}
								}
								else
								{
									// Without shape points, the line runs straight between the two
									// end-node cells computed at 777.
									if (collect)
									{
										if (!group.IsWithinThreshold(startNode) || !group.IsWithinThreshold(endNode))
											this.DrawLine(cellX, cellY, endCellX, endCellY, true, task.outX, task.outY);
									}
									else
									{
										if (group.IsWithinThreshold(startNode) && group.IsWithinThreshold(endNode))
											this.DrawLine(cellX, cellY, endCellX, endCellY, false, null, null);
									}
								}
							}
						}
					}
				}
			}

			// The return value is unused; the object-returning signature is what TaskJob takes.
			return null;
		}

		/// <summary>
		/// המרת מספר ריבועים למרחק
		/// </summary>
		public double CellsToDistance(double cellCount)
		{
			// Measures horizontally at the box center, so the result reflects cell width there.
			double centerX = (maxX + minX)/2, centerY = (maxY + minY)/2;

			return graph.DistanceGrid.GetPlanarDistance(centerX, centerY, centerX + cellCount * cellWidth, centerY);
		}

		/// <summary>
		/// המרת מרחק למספר ריבועים
		/// </summary>
		public double DistanceToCells(double distance)
		{
			double centerX = (maxX + minX)/2, centerY = (maxY + minY)/2;

			// Example: if one cell width measures 50 at the center, a distance of 120 gives 2.4
			// cells; TraceRoute adds 0.5 and truncates to 2.
			return distance / graph.DistanceGrid.GetPlanarDistance(centerX, centerY, centerX + cellWidth, centerY);
		}

		/// <summary>
		/// מחשבים את הריבודים בהתאם לריבועים שנוצרו
		/// </summary>
		public ContourCollection TraceRoute()
		{
			// Both distances are rounded to whole cells, and -1 stays -1 when the property is
			// unset.
			int startColumn = -1, startRow = -1,
				radius = StartDistance == -1 ? -1 : (int)(DistanceToCells(StartDistance) + 0.5),
				minRadius = EndDistance == -1 ? -1 : (int)(DistanceToCells(EndDistance) + 0.5);

			// Working buffers start at 100,000 entries and grow by half whenever the walk fills
			// them.
			PointD[] points = new PointD[100000];
			uint[] cellCodes = new uint[100000];
			int count = 0;

			if (radius > 0)
			{
				DistanceCalculator calculator = new DistanceCalculator(Unit.Meter, Unit.Meter, SpeedUnit.MetersPerSecond);
				// The point graph spans cell-index space (0..cellsX, 0..cellsY) in meters, so
				// nearest-point searches return distances in cells.
				pointGraph = new RoadGraph(calculator, 0, 0, cellsX, cellsY);
			}

			// Scans column by column, so the start is the lowest marked row of the leftmost marked
			// column, and the column to its left is entirely unmarked.
			for (int column = 0; column < cellsX && startColumn == -1; ++column)
				for (int row = 0; row < cellsY && startColumn == -1; ++row)
					if (this[column, row])
					{
						startColumn = column;
						startRow = row;
					}

			// An empty grid gives null.
			if (startColumn == -1 || startRow == -1) return null;

			int x, y, heading;

			x = y = -1;

			// Headings are in degrees, paired with the step tables at 920: 0 moves +column, 90
			// moves −row, 270 moves +row. Only neighbours at or right of the start column are
			// tried.
			if (startRow > 0 && this[startColumn, startRow - 1])
			{
				x = startColumn;
				y = startRow - 1;
				heading = 90;
			}
			else if (startRow > 0 && startColumn < cellsX - 1 && this[startColumn + 1, startRow - 1])
			{
				x = startColumn + 1;
				y = startRow - 1;
				heading = 45;
			}
			else if (startColumn < cellsX - 1 && this[startColumn + 1, startRow])
			{
				x = startColumn + 1;
				y = startRow;
				heading = 0;
			}
			else if (startRow < cellsY - 1 && startColumn < cellsX - 1 && this[startColumn + 1, startRow + 1])
			{
				x = startColumn + 1;
				y = startRow + 1;
				heading = 315;
			}
			else if (startRow < cellsY - 1 && this[startColumn, startRow + 1])
			{
				x = startColumn;
				y = startRow + 1;
				heading = 270;
			}
			else
				return null;

			// Entry k holds the column and row step for heading 45·k.
			int[]

				stepX = new int[] { 1, 1, 0, -1, -1, -1, 0, 1 },
				stepY = new int[] { 0, -1, -1, -1, 0, 1, 1, 1 },
				headings = new int[] { 0, 45, 90, 135, 180, 225, 270, 315 };

			double

				halfWidth = CellWidth/2,
				halfHeight = CellHeight/2;

			// Buffered mode packs each cell as (column << 16) | row, which limits indices to
			// 65535. Outline mode stores the cell's center point instead.
			if (radius > 0)
			{
				cellCodes[count++] = (uint)((x << 16) | y);
			}
			else
			{
				points[count].X = x * CellWidth + MinX + halfWidth;
				points[count].Y = y * CellHeight + MinY + halfHeight;
				count++;
			}

			int

				thirdLast = -1,
				secondLast = -1,
				lastDirection = -1,
				direction = -1;

			// Walks the boundary until it returns to the start cell; the start cell is stored when
			// the walk arrives back at it.
			while (startColumn != x || startRow != y)
			{
				int index = -1;

				// The search begins at heading/45 + 3 and then turns clockwise one direction per
				// attempt. Example: heading 0 tries indices 3, 2, 1, 0, 7, 6, 5, then 4 (straight
				// back) last.
				index = 3 + heading/45;
				if (index > 7) index -= 8;

				for (int attempt = 0; attempt < 8; ++attempt)
				{
					int

						nextX = x + stepX[index],
						nextY = y + stepY[index];

					if (nextX >= 0 && nextX < cellsX && nextY >= 0 && nextY < cellsY && this[nextX, nextY])
					{
						x += stepX[index];
						y += stepY[index];

						// Outline mode keeps the last three move directions so the previous point
						// can be dropped.
						if (radius <= 0)
						{
							thirdLast = secondLast;
							secondLast = lastDirection;
							lastDirection = direction;

							direction = index + 6;
							if (direction > 7) direction -= 8;

							if (secondLast != -1 && count > 0)
							{
								// If the middle direction is higher or lower than both of its
								// neighbours, or the first and third are equal, the previous point
								// is overwritten. Example: directions 2, 3, 2 drop it.
								if ((secondLast < lastDirection && direction < lastDirection) || (secondLast > lastDirection && direction > lastDirection) || secondLast == direction)
								{
									lastDirection = secondLast;
									secondLast = thirdLast;
									--count;
								}
							}

							double pointX = x * CellWidth + MinX + halfWidth;
							double pointY = y * CellHeight + MinY + halfHeight;

							if (points.Length <= count) System.Array.Resize(ref points, (int)(count * 1.5));
							points[count].X = pointX;
							points[count].Y = pointY;
							count++;
						}
						else
						{
							if (cellCodes.Length <= count) System.Array.Resize(ref cellCodes, (int)(count * 1.5));
							cellCodes[count++] = (uint)((x << 16) | y);
						}

						// The heading actually taken seeds the next search.
						heading = headings[index];
						break;
					}

					index -= 1;
					if (index < 0) index = 7;
				}
			}

			if (radius > 0)
			{
				// A fresh grid with the same bounds, cell size and scheduler receives the buffer
				// band around the traced boundary.
				CoverageGrid grid = new CoverageGrid(scheduler, taskCount, graph, group, resolution, MinX, MinY, MaxX, MaxY);

				// Smoothing needs pointGraph filled. Rasterize(false, true) collects the outside
				// nodes and links into it without marking any cells.
				bool useNearest = smoothEdges && minRadius >= 0 && endDistance >= 0;

				if (useNearest)
					Rasterize(false, true);

				if (graph.NodeCount == 0) useNearest = false;

				// Offsets of a circle outline of the given radius. The arrays grow through ref if
				// needed.
				int[] offsetX = new int[100], offsetY = new int[100];
				int offsetCount = GetCircleOffsets(radius, ref offsetX, ref offsetY);

				if (scheduler == null || taskCount == 1)
				{
					for (int index = 0; index < count; ++index)
					{
						// Unpacks the code written at 933: the high 16 bits hold the column and
						// the low 16 bits the row.
						int

							column = (int)(cellCodes[index] >> 16),
							row = (int)(cellCodes[index] & 65535);

						bool done = false;

						if (useNearest)
						{
							double

								searchRadius = radius * 2;

							// Searches within twice the radius. The value Search leaves in
							// searchRadius is halved, so the band reaches about halfway to the
							// nearest outside cell, but never less than minRadius.
							if (pointGraph.Bounds.Search(column, row, ref searchRadius) >= 0)
							{
								double

									distance = searchRadius/2;

								if (distance < minRadius) distance = minRadius;
								else distance = (int)(distance + 0.5);

								// Example with minRadius 2: a halved value of 3 stamps a circle of
								// radius 4. A single cell is used only when the distance is 1 or
								// less.
								if ((int)distance <= 1)
									grid[column, row] = true;
								else
									grid.Circle(column, row, (int)distance + 1);

								done = true;
							}
						}

						// Without a nearest hit, the ring stamps are what form the band: each
						// boundary cell gets a circle outline, and neighbouring rings overlap.
						if (!done)
						{
							for (int offset = 0; offset < offsetCount; ++offset)
								grid[column + offsetX[offset], row + offsetY[offset]] = true;
						}
					}
				}
				else
				{
					// Same work spread over strided FillTasks, all writing into the shared new
					// grid.
					List<TaskJob> jobs = new List<TaskJob>();

					for (int index = 0; index < taskCount; ++index)
					{
						FillTask task = new FillTask();
						task.StartIndex = index;
						task.Step = taskCount;
						task.path = cellCodes;
						task.PathLength = count;
						task.Owner = grid;
						task.OffsetCount = offsetCount;
						task.offsetX = offsetX;
						task.offsetY = offsetY;
						task.MinRadius = minRadius;
						task.Radius = radius;

						TaskJob job = new TaskJob(FillCells, task);
						jobs.Add(job);
						scheduler.Worker.Enqueue(job);
					}

					graph.ApplySections(scheduler, jobs.ToArray());
				}

				// Clearing the distances sends the recursive call down the outline branch, so
				// recursion stops after one level.
				grid.StartDistance = grid.EndDistance = -1;
				grid.SmoothEdges = false;

				return grid.TraceRoute();
			}
			else
			{
				ContourCollection result = new ContourCollection();

				Polyline2 outline = new Polyline2(points, count);
				// The cell-center outline is simplified with a tolerance of a third of a cell and
				// returned as a single contour level.
				outline.Simplify(graph.DistanceGrid, resolution / 3);

				result.Add(new ContourLevel(outline));
				return result;
			}
		}

		/// <summary>
		/// Parallel form of the stamping loop at 1026. It reads smoothEdges and endDistance from
		/// the source grid, writes to task.Owner, and draws circles of radius distance, not
		/// distance + 1.
		/// </summary>
		private object FillCells(Object state)
		{
			FillTask task = (FillTask)state;

			int[] offsetX = task.offsetX, offsetY = task.offsetY;
			bool done = false;

			for (int index = task.StartIndex; index < task.PathLength; index += task.Step)
			{
				done = false;
				int column = (int)(task.path[index] >> 16), row = (int)(task.path[index] & 65535);

				// Same condition as useNearest at 1014, without the node-count check at 1019.
				if (smoothEdges && task.MinRadius >= 0 && endDistance >= 0)
				{
					double

						searchRadius = task.Radius * 2;

					if (pointGraph.Bounds.Search(column, row, ref searchRadius) >= 0)
					{
						double distance = searchRadius/2;

						if (distance < task.MinRadius) distance = task.MinRadius;
						else distance = (int)(distance + 0.5);

						if ((int)distance <= 1)
							task.Owner[column, row] = true;
						else
						{
							task.Owner.Circle(column, row, (int)distance);
						}

						done = true;
					}
				}

				if (!done)
				{
					for (int offset = 0; offset < task.OffsetCount; ++offset)
						task.Owner[column + offsetX[offset], row + offsetY[offset]] = true;
				}
			}

			return null;
		}

		/// <summary>
		/// Moves forward while MyMath.Diff reports a difference in X or Y between consecutive
		/// points. It succeeds only if it moved at least one step and stopped before the last
		/// point; the deltas then run from the stopping point back to the first.
		/// </summary>
		private bool NextSegment(List<PointD> points, int start, out int next, out double deltaX, out double deltaY)
		{
			int first = start;

			for (;
				start < points.Count - 1 &&
				(MyMath.Diff(points[start].X, points[start + 1].X) || MyMath.Diff(points[start].Y, points[start + 1].Y));
				++start) ;

			if (start < points.Count - 1 && start > first)
			{
				next = start + 1;
				deltaX = points[first].X - points[start].X;
				deltaY = points[first].Y - points[start].Y;
				return true;
			}

			next = -1;
			deltaX = 0.0;
			deltaY = 0.0;
			return false;
		}

		/// <summary>
		/// Midpoint circle: the four axis points first, then eight mirrored points per step.
		/// Example radius 1: count ends at 12, and the mirrored points are duplicates of axis
		/// points, which does no harm because stamping only sets cells.
		/// </summary>
		internal static int GetCircleOffsets(int radius, ref int[] offsetX, ref int[] offsetY)
		{
			int error = 1 - radius, stepX = 1, stepY = -2 * radius, x = 0, y = radius, count = 0;

			offsetX[count] = 0;
			offsetY[count++] = radius;
			offsetX[count] = 0;
			offsetY[count++] = 0 - radius;
			offsetX[count] = radius;
			offsetY[count++] = 0;
			offsetX[count] = 0 - radius;
			offsetY[count++] = 0;

			while (x < y)
			{
				if (error >= 0)
				{
					--y;
					stepY += 2;
					error += stepY;
				}
				++x;
				stepX += 2;
				error += stepX;

				offsetX[count] = x;
				offsetY[count++] = y;
				offsetX[count] = -x;
				offsetY[count++] = y;
				offsetX[count] = x;
				offsetY[count++] = -y;
				offsetX[count] = -x;
				offsetY[count++] = -y;
				offsetX[count] = y;
				offsetY[count++] = x;
				offsetX[count] = -y;
				offsetY[count++] = x;
				offsetX[count] = y;
				offsetY[count++] = -x;
				offsetX[count] = -y;
				offsetY[count++] = -x;
				// The arrays grow once fewer than eight free slots remain, so the next iteration's
				// eight writes always fit; ref hands the enlarged arrays back to the caller.
				if (count >= offsetX.Length - 8)
				{
					Array.Resize(ref offsetX, count + 100);
					Array.Resize(ref offsetY, count + 100);
				}
			}

			return count;
		}

		/// <summary>
		/// Walks one octant from (radius, 0) while x &gt;= y. Adding y before and after
		/// incrementing adds 2y + 1 to the error. Example radius 2: points (2,0) and (2,1),
		/// mirrored into 12 cells.
		/// </summary>
		private void Circle(int centerX, int centerY, int radius)
		{
			int error = -radius, x = radius, y = 0;

			while (x >= y)
			{
				Process(centerX, centerY, x, y);

				error += y;
				++y;
				error += y;

				if (error >= 0)
				{
					error -= x;
					--x;
					error -= x;
				}
			}
		}

		/// <summary>
		/// Mirrors across the diagonal unless the point lies on it.
		/// </summary>
		private void Process(int centerX, int centerY, int x, int y)
		{
			Show(centerX, centerY, x, y);
			if (x != y) Show(centerX, centerY, y, x);
		}

		/// <summary>
		/// The zero tests stop the same cell from being set twice along the axes.
		/// </summary>
		private void Show(int centerX, int centerY, int x, int y)
		{
			this[centerX + x, centerY + y] = true;
			if (x != 0) this[centerX - x, centerY + y] = true;
			if (y != 0) this[centerX + x, centerY - y] = true;
			if (x != 0 && y != 0) this[centerX - x, centerY - y] = true;
		}

		/// <summary>
		/// "Below" means row − 1 and "above" means row + 1. Any neighbour outside the grid is
		/// reported as false.
		/// </summary>
		private void NeighboursHop1(int column, int row, out bool right, out bool rightBelow, out bool below, out bool leftBelow, out bool left, out bool leftAbove, out bool above, out bool rightAbove)
		{
			right = column < cellsX - 1 && this[column + 1, row];
			rightBelow = column < cellsX - 1 && row > 0 && this[column + 1, row - 1];
			below = row > 0 && this[column, row - 1];
			leftBelow = column > 0 && row > 0 && this[column - 1, row - 1];
			left = column > 0 && this[column - 1, row];
			leftAbove = column > 0 && row < cellsY - 1 && this[column - 1, row + 1];
			above = row < cellsY - 1 && this[column, row + 1];
			rightAbove = column < cellsX - 1 && row < cellsY - 1 && this[column + 1, row + 1];
		}

		#region Parameters of threads

		/// <summary>
		/// פרמטרים של פונקצית ScanCells
		/// </summary>
		private class ScanTask
		{
			/// <summary>
			/// Index of the first entry this task handles; Step is the stride between entries.
			/// </summary>
			public int StartIndex;
			public int Step;
			/// <summary>
			/// Length of indices; EdgeCount is the length of edgeIndices.
			/// </summary>
			public int Count; 
			public int EdgeCount;
			public bool ProcessEdges;
			public bool CollectPoints;
			public int[] indices;
			public int[] edgeIndices;
			/// <summary>
			/// Allocated only when CollectPoints is set; holds cell indices.
			/// </summary>
			public List<double> outX;
			public List<double> outY;
		}

		/// <summary>
		/// פרמטרים של פונקצית FillCells
		/// </summary>
		private class FillTask
		{
			/// <summary>
			/// Packed (column &lt;&lt; 16) | row codes. Only the first PathLength entries are
			/// valid, since the array may be larger.
			/// </summary>
			public uint[] path;
			public int StartIndex;
			public int Step;
			public int OffsetCount;
			public int PathLength;
			public int[] offsetX;
			public int[] offsetY;
			/// <summary>
			/// Smallest circle radius in cells used when smoothing; Radius sets the search range as
			/// twice its value.
			/// </summary>
			public int MinRadius;
			public int Radius;
			/// <summary>
			/// The grid that receives the stamps; it is not the grid being traced.
			/// </summary>
			public CoverageGrid Owner;
		}

		#endregion
	}
}
