/*
 * Computes areas reachable over a road graph. A route search runs outward from one or more source
 * node indices up to a level plus an allowance, a ContourGrid is rasterized from the search
 * result, and that grid is then rendered to a bitmap or traced into ContourCollection shapes.
 * Callers set the sources, call CalculateGrid or CalculateLevels (both go through Prepare), then
 * read from the grid. The stored route and grid are reused across calls: setters that change how
 * the grid is built drop it, and Prepare drops either one when options, viewport, level or build
 * flags no longer match. Calculation, rendering and shape methods run under the network's read
 * lock; their calls nest, so one request enters that lock several times. ContourAtLevel takes a
 * separate path, tracing a CoverageGrid over the route instead of using the ContourGrid.
 */
using Resources;
using Routing;
using System;
using System.Collections.Generic;
using RenroRo.Network;
using RenroRo.Shared;

namespace App.Routing
{
	internal class IsochroneCalculator : ContourBase, IDisposable, IProgressProducer
	{
		/// <summary>
		/// Uses no worker profile and precision 1, so the engine is built without a worker pool.
		/// </summary>
		public IsochroneCalculator(RoadGraph network)
			: this(null, 1, network)
		{
		}

		/// <summary>
		/// Creates its own engine, so later Profile and Precision changes reach it. Profile and
		/// Precision are set before the engine exists, so at that point they only store values, and
		/// the engine gets them through its constructor instead. The search is set to time-based
		/// and optimized.
		/// </summary>
		public IsochroneCalculator(SingleInstanceGuard profile, int precision, RoadGraph network)
		{
			if (profile != null)
			{
				this.Profile = profile;
				this.Precision = precision;
				this.engine = new FleetRouteCalculator(profile, precision, network, new RouteOptions());
			}
			else
			{
				this.engine = new FleetRouteCalculator(network, new RouteOptions());
			}
			// The default 15000 meters is converted to the network's elevation unit, the unit
			// ExtendedLimit adds to Distance levels.
			this.distanceAllowance = network.DistanceGrid.ConvertDistance(this.distanceAllowance, Unit.Meter, network.ElevationUnit);
			this.engine.Options.SetRouteKind(ComputeMode.Time);
			this.engine.Options.SetOptimized(true);
			this.sharedEngine = false;
		}

		/// <summary>
		/// Wraps an engine owned elsewhere. sharedEngine stops the Precision and Profile setters
		/// from pushing values to it, and the worker pool, thread count and progress reporter are
		/// taken from it. Unlike the other constructor, this one leaves the route kind and
		/// optimization as the engine has them.
		/// </summary>
		public IsochroneCalculator(FleetRouteCalculator engine)
		{
			this.sharedEngine = true;
			this.engine = engine;
			if (engine.WorkerPool != null)
			{
				this.Profile = engine.WorkerPool;
				this.Precision = engine.Threads;
			}
			else
			{
				this.Profile = null;
			}
			this.distanceAllowance = engine.Network.DistanceGrid.ConvertDistance(this.distanceAllowance, Unit.Meter, engine.Network.ElevationUnit);
			this.progress = engine.ProgressReporter;
		}

		private FleetRouteCalculator engine;

		/// <summary>
		/// Clone of the engine options at the last search. Prepare compares against it, so changes
		/// made directly to the live options object are also noticed.
		/// </summary>
		private RouteOptions cachedOptions;

		/// <summary>
		/// Result of the last route search. Its OriginalMaxThreshold tells how far it reaches, and
		/// so whether a later level can reuse it.
		/// </summary>
		private RouteGroupAnalyzer.ThresholdNodeGroup cachedRoute;

		/// <summary>
		/// Grid built from cachedRoute for the last viewport; null makes the next Prepare rebuild
		/// it.
		/// </summary>
		private ContourGrid contourGrid;

		private string label;

		private int precision = 1;

		private int pixelCount;

		private int gridWidth = 500;

		private int gridHeight = 500;

		private int fineSteps = 10;

		private int coarseSteps = 14;

		private int smoothing = 1;

		private int maxResults = 200;

		/// <summary>
		/// Cell range of the requested viewport inside the padded grid, shifted by the grid margin
		/// once a grid is built; RenderBoxOverlay crops its bitmap to it.
		/// </summary>
		private int clipLeft;

		private int clipTop;

		private int clipRight;

		private int clipBottom;

		private SingleInstanceGuard profile;

		private bool disposed;

		/// <summary>
		/// When true, renders go into imageBuffer, which each render reuses and overwrites.
		/// </summary>
		private bool returnsBuffer = true;

		/// <summary>
		/// True when the engine came from the caller; Precision and Profile then leave the engine
		/// untouched.
		/// </summary>
		private bool sharedEngine;

		private bool considerTerrain = true;

		private bool mergeShapes = true;

		private bool closeEdges = true;

		private bool includeOutside = true;

		private bool preserveLayout;

		private bool reportProgress;

		/// <summary>
		/// True only inside ContourAtLevel, so that Prepare does not raise the search limit to
		/// cover first links.
		/// </summary>
		private bool exactLimit;

		private IRouteProgress progress;

		private double primaryRange = 5.0;

		private double spacing;

		private double secondaryRange = 2.0;

		/// <summary>
		/// Seconds added to a Time level; in Cost mode it is charged at the per-hour rate.
		/// </summary>
		private double timeAllowance = 1200.0;

		/// <summary>
		/// Starts as 15000 meters and is held in the network's elevation unit after construction.
		/// </summary>
		private double distanceAllowance = 15000.0;

		private double extraStep = 1.0;

		/// <summary>
		/// Node indices the search starts from. The field keeps the caller's array, so edits to
		/// that array after the call go unnoticed.
		/// </summary>
		private int[] sourceIndices;

		private byte[] imageBuffer;

		private ScaleMode2 scaleMode = ScaleMode2.Pixels;

		/// <summary>
		/// Points handed to each newly built grid. Adding a point does not drop an existing grid,
		/// so new points take effect at the next rebuild.
		/// </summary>
		private List<PointD> waypoints;

		private ContourInterval2 contourInterval = ContourInterval2.Interval10;

		/// <summary>
		/// Passed to every route request as Speeds2.
		/// </summary>
		private double[] levelValues;

		/// <summary>
		/// These last* fields hold the arguments of the previous Prepare, which are compared to
		/// decide whether its grid and route can be kept.
		/// </summary>
		private double lastLevel;

		private double lastMinX;

		private double lastMinY;

		private double lastMaxX;

		private double lastMaxY;

		private bool lastBuildGrid;

		private bool lastFitToRoute;

		private int lastWidth;

		private int lastHeight;

		public RouteOptions Options
		{
			get
			{
				return this.engine.Options;
			}
			set
			{
				// Replacing the options drops the grid; Prepare then drops the route too if the
				// new options differ from cachedOptions.
				if ((this.engine.Options == null) || (!this.engine.Options.Equals(value)))
				{
					this.engine.Options = value;
					this.contourGrid = null;
				}
			}
		}

		public RoadGraph Context
		{
			get
			{
				return this.engine.Network;
			}
		}

		public RouteGroupAnalyzer.ThresholdNodeGroup CachedRoute
		{
			get
			{
				return this.cachedRoute;
			}
		}

		public FleetRouteCalculator Engine
		{
			get
			{
				return this.engine;
			}
		}

		public ScaleMode2 ScaleMode
		{
			get
			{
				return this.scaleMode;
			}
			set
			{
				if (this.scaleMode != value)
				{
					this.contourGrid = null;
					this.scaleMode = value;
				}
			}
		}

		public double SecondaryRange
		{
			get
			{
				return this.secondaryRange;
			}
			set
			{
				this.secondaryRange = value;
			}
		}

		public bool ConsiderTerrain
		{
			get
			{
				return this.considerTerrain;
			}
			set
			{
				if (this.considerTerrain != value)
				{
					// The grid is kept when it was already built with the new setting.
					if (this.contourGrid != null && this.contourGrid.HasBorder != value)
					{
						this.contourGrid = null;
					}
					this.considerTerrain = value;
				}
			}
		}

		public double[] LevelValues
		{
			get
			{
				return this.levelValues;
			}
			set
			{
				this.levelValues = value;
			}
		}

		public int MaxResults
		{
			get
			{
				return this.maxResults;
			}
			set
			{
				this.maxResults = value;
			}
		}

		public int CoarseSteps
		{
			get
			{
				return this.coarseSteps;
			}
			set
			{
				this.coarseSteps = value;
			}
		}

		public int FineSteps
		{
			get
			{
				return this.fineSteps;
			}
			set
			{
				this.fineSteps = value;
			}
		}

		public int Smoothing
		{
			get
			{
				return this.smoothing;
			}
			set
			{
				this.smoothing = value;
			}
		}

		public double ExtraStep
		{
			get
			{
				return this.extraStep;
			}
			set
			{
				this.extraStep = value;
			}
		}

		public bool PreserveLayout
		{
			get
			{
				return this.preserveLayout;
			}
			set
			{
				this.preserveLayout = value;
			}
		}

		public bool IncludeOutside
		{
			get
			{
				return this.includeOutside;
			}
			set
			{
				if (this.includeOutside != value)
				{
					this.includeOutside = value;
					this.contourGrid = null;
				}
			}
		}

		public bool CloseEdges
		{
			get
			{
				return this.closeEdges;
			}
			set
			{
				if (this.closeEdges != value)
				{
					this.closeEdges = value;
					this.contourGrid = null;
				}
			}
		}

		public bool MergeShapes
		{
			get
			{
				return this.mergeShapes;
			}
			set
			{
				this.mergeShapes = value;
			}
		}

		/// <summary>
		/// Drops every cached result, the engine cache, the waypoints and the sources, so sources
		/// must be set again before the next calculation.
		/// </summary>
		public void Reset()
		{
			this.cachedRoute = null;
			if (this.contourGrid != null)
			{
				this.contourGrid.Executor = null;
				this.contourGrid = null;
			}
			if (this.engine != null)
			{
				this.engine.ResetCache();
			}
			this.imageBuffer = null;
			if (this.waypoints != null)
			{
				this.waypoints.Clear();
			}
			this.sourceIndices = null;
		}

		public void ClearContours()
		{
			if (this.contourGrid != null)
			{
				this.contourGrid.Executor = null;
				this.contourGrid = null;
			}
		}

		/// <summary>
		/// Reads and writes distanceAllowance, in network elevation units.
		/// </summary>
		public double MaxCost
		{
			get
			{
				return this.distanceAllowance;
			}
			set
			{
				this.distanceAllowance = value;
			}
		}

		/// <summary>
		/// Reads and writes timeAllowance, in seconds.
		/// </summary>
		public double MaxDistance
		{
			get
			{
				return this.timeAllowance;
			}
			set
			{
				this.timeAllowance = value;
			}
		}

		public int PixelCount
		{
			get
			{
				return this.pixelCount;
			}
		}

		public bool ReturnsBuffer
		{
			get
			{
				return this.returnsBuffer;
			}
			set
			{
				this.returnsBuffer = value;
			}
		}

		public double Spacing
		{
			get
			{
				return this.spacing;
			}
			set
			{
				if (this.spacing != value)
				{
					// The grid is kept when its OuterLayers already equals the new value.
					if (this.contourGrid != null && this.contourGrid.OuterLayers != value)
					{
						this.contourGrid = null;
					}
					this.spacing = value;
				}
			}
		}

		public double PrimaryRange
		{
			get
			{
				return this.primaryRange;
			}
			set
			{
				if (this.primaryRange != value)
				{
					// The grid is kept when its InnerLayers already equals the new value.
					if (this.contourGrid != null && this.contourGrid.InnerLayers != value)
					{
						this.contourGrid = null;
					}
					this.primaryRange = value;
				}
			}
		}

		public bool ReportProgress
		{
			get
			{
				return this.reportProgress;
			}
			set
			{
				this.reportProgress = value;
			}
		}

		public ContourGrid ContourBuilder
		{
			get
			{
				return this.contourGrid;
			}
		}

		public ContourInterval2 ContourInterval
		{
			get
			{
				return this.contourInterval;
			}
			set
			{
				if (value != this.contourInterval)
				{
					this.contourInterval = value;
					this.contourGrid = null;
				}
			}
		}

		/// <summary>
		/// Reads the grid cell under a map point. Throws until a calculation has built a grid.
		/// </summary>
		public double ValueAt(double x, double y)
		{
			if (this.contourGrid == null)
			{
				throw new InvalidOperationRouteException(StringTable.GetEntry856());
			}
			return this.contourGrid.GetCellAt(x, y).Value;
		}

		public void SetSourceAt(double x, double y)
		{
			// Snaps the point to the nearest network node, which becomes the only source.
			int index = this.engine.Network.Bounds.FindNearest(x, y, true);
			this.SetSourceIndices(new int[]
			{
				index
			});
		}

		public void SetSourceNode(NetworkNode node)
		{
			this.SetSourceIndices(new int[]
			{
				node.Index
			});
		}

		public void SetSourceIndex(int index)
		{
			this.SetSourceIndices(new int[]
			{
				index
			});
		}

		public void SetSourceNodes(NetworkNode[] nodes)
		{
			this.SetSourceIndices(this.engine.Network.NodeIds(nodes));
		}

		public void SetSourceNodeList(List<NetworkNode> nodes)
		{
			this.SetSourceIndices(this.engine.Network.NodeIds(nodes.ToArray()));
		}

		/// <summary>
		/// Sources count as unchanged when both are null, or when both hold the same indices in the
		/// same order. Only a change drops the grid and route, so setting the same sources again
		/// keeps the caches. Order matters: {3, 7} after {7, 3} counts as a change.
		/// </summary>
		public void SetSourceIndices(int[] indices)
		{
			bool same = true;
			if ((indices == null) != (this.sourceIndices == null))
			{
				same = false;
			}
			else
			{
				if (indices != null && this.sourceIndices != null)
				{
					if (indices.Length == this.sourceIndices.Length)
					{
						for (int i = 0; i < indices.Length; i++)
						{
							if (indices[i] != this.sourceIndices[i])
							{
								same = false;
								break;
							}
						}
					}
					else
					{
						same = false;
					}
				}
			}
			if (!same)
			{
				this.sourceIndices = indices;
				this.contourGrid = null;
				this.cachedRoute = null;
			}
		}

		public void AddWaypoint(double x, double y)
		{
			if (this.waypoints == null)
			{
				this.waypoints = new List<PointD>();
			}
			this.waypoints.Add(new PointD(x, y));
		}

		public void AddWaypoints(List<PointD> points)
		{
			this.AddWaypoints(points.ToArray());
		}

		public void AddWaypoints(PointD[] points)
		{
			if (this.waypoints == null)
			{
				this.waypoints = new List<PointD>();
			}
			this.waypoints.AddRange(points);
		}

		/// <summary>
		/// Nothing is added when either array is null. The count of points follows xs.
		/// </summary>
		public void AddWaypointPairs(double[] xs, double[] ys)
		{
			if (xs != null && ys != null)
			{
				for (int i = 0; i < xs.Length; i++)
				{
					this.AddWaypoint(xs[i], ys[i]);
				}
			}
		}

		public void ClearWaypoints()
		{
			if (this.waypoints != null)
			{
				this.waypoints.Clear();
			}
		}

		public NetworkNode[] SourceNodes
		{
			get
			{
				if (this.sourceIndices != null)
				{
					return this.engine.Network.ToNodes(this.sourceIndices);
				}
				return null;
			}
			set
			{
				this.SetSourceIndices(this.engine.Network.NodeIds(value));
			}
		}

		/// <summary>
		/// Search limit for a given level, including the extra allowance. A level of
		/// double.MaxValue stays unbounded. Example in Cost mode: distanceAllowance converted to 15
		/// units at 0.5 per unit, plus timeAllowance 1200 seconds at 30 per hour, gives 7.5 + 10 =
		/// 17.5 added to the level.
		/// </summary>
		private double ExtendedLimit(double level)
		{
			if (level == double.MaxValue)
			{
				return double.MaxValue;
			}
			switch (this.Options.GetRouteKind())
			{
			case ComputeMode.Distance:
				return level + this.distanceAllowance;
			case ComputeMode.Cost:
			{
				if (this.Options.GetConstraints() == null)
				{
					throw new InvalidOperationRouteException(StringTable.GetEntry857());
				}
				double costPerHour = this.Options.GetConstraints().GetCostPerHour();
				double costPerDistance = this.Options.GetConstraints().GetCostPerDistance();
				double extra = this.engine.Network.DistanceGrid.ConvertDistance(this.distanceAllowance, this.engine.Network.ElevationUnit, this.Options.GetConstraints().GetDistanceUnit()) * costPerDistance + this.timeAllowance * costPerHour / 3600.0;
				return level + extra;
			}
			case ComputeMode.Time:
				return level + this.timeAllowance;
			case ComputeMode.Custom:
				// Custom mode scales instead of adding: level 40 searches to 60.
				return level * 1.5;
			default:
				throw new InvalidArgumentRouteException(StringTable.GetEntry858() + this.Options.GetRouteKind().ToString());
			}
		}

		/// <summary>
		/// Builds or reuses the route search and contour grid for one level and viewport. The grid
		/// is reused only if the options, size, bounds and build flags all match the previous call,
		/// the level is not higher and the stored route reaches the level with its allowance. A
		/// lower level can be cut from a grid built for a higher one.
		/// </summary>
		private void Prepare(double level, double[] levels, int width, int height, double minX, double minY, double maxX, double maxY, bool buildGrid, bool fitToRoute)
		{
			// Taken again by callers that already hold it, so one request enters this read lock
			// more than once.
			this.engine.Network.LockHandle.EnterReadLock();
			try
			{
				if (this.engine == null)
				{
					throw new InvalidOperationRouteException(StringTable.GetEntry859());
				}
				if (!this.engine.Network.HasCoordinates)
				{
					throw new InvalidOperationRouteException(StringTable.GetEntry860());
				}
				// A grid built for path groups (PreserveLayout) can't give bands, nor the reverse.
				if (this.contourGrid != null && this.contourGrid.ExactLevels != this.preserveLayout)
				{
					this.contourGrid = null;
				}
				// The route and grid from the previous call already cover this request.
				if (this.contourGrid != null && this.cachedOptions != null && this.cachedOptions.Equals(this.engine.Options) && level <= this.lastLevel && width == this.lastWidth && height == this.lastHeight && minX == this.lastMinX && minY == this.lastMinY && maxX == this.lastMaxX && maxY == this.lastMaxY && buildGrid == this.lastBuildGrid && fitToRoute == this.lastFitToRoute && this.ExtendedLimit(level) <= this.cachedRoute.OriginalMaxThreshold)
				{
					return;
				}
				// The options are cloned so that later edits to the live options object show up as
				// a mismatch here.
				if (this.cachedOptions == null || !this.cachedOptions.Equals(this.engine.Options))
				{
					this.cachedRoute = null;
					this.contourGrid = null;
					this.cachedOptions = this.engine.Options.Clone();
				}
				// A grid for other bounds is built anew, as only its size is compared below.
				if (minX != this.lastMinX || minY != this.lastMinY || maxX != this.lastMaxX || maxY != this.lastMaxY)
				{
					this.contourGrid = null;
				}
				// These are stored after the reuse check, so the next call compares against this
				// request.
				this.lastLevel = level;
				this.lastMinX = minX;
				this.lastMinY = minY;
				this.lastMaxX = maxX;
				this.lastMaxY = maxY;
				this.lastBuildGrid = buildGrid;
				this.lastFitToRoute = fitToRoute;
				this.lastWidth = width;
				this.lastHeight = height;
				// The stored route stops short of the new limit, so the search runs again.
				if (this.cachedRoute != null && this.ExtendedLimit(level) > this.cachedRoute.OriginalMaxThreshold)
				{
					this.cachedRoute = null;
					this.contourGrid = null;
				}
				if (this.cachedRoute == null)
				{
					FleetRouteCalculator.RouteRequest request;
					// An unbounded level searches everything reachable from the sources.
					if (this.ExtendedLimit(level) == double.MaxValue)
					{
						request = new FleetRouteCalculator.RouteRequest(this.sourceIndices);
					}
					else
					{
						// The limit is raised to 1.1 times the dearest first link out of any
						// source. Links whose cost is not below the options offset are left out.
						// For example, a link costing 1000 with a limit of 800 raises the limit to
						// 1100, so the nodes next to each source are still reached.
						// ContourAtLevel sets exactLimit to keep its search at the level.
						double longestLink = 0.0;
						for (int i = 0; i < this.sourceIndices.Length; i++)
						{
							for (int j = 0; j < this.engine.Network.GetNodeLinkCount(this.sourceIndices[i]); j++)
							{
								int link = this.engine.Network.GetNodeLinkId(this.sourceIndices[i], j);
								double linkCost = this.engine.GetViaCost(-2147483646, this.engine.Network.GetStartNode(link), this.engine.Network.GetEndNode(link), false);
								if (linkCost < this.engine.Options.GetOffset())
								{
									longestLink = Math.Max(longestLink, linkCost);
								}
							}
						}
						double limit = this.ExtendedLimit(level);
						if (!this.exactLimit && longestLink * 1.1 > limit)
						{
							limit = longestLink * 1.1;
						}
						request = new FleetRouteCalculator.RouteRequest(this.sourceIndices, limit);
					}
					request.Speeds2 = this.levelValues;
					this.cachedRoute = this.engine.CalculateRouteRequest(request);
				}
				// Fitting to the route replaces the passed bounds with the route's extent. Width
				// and height stay as passed.
				if (fitToRoute)
				{
					this.cachedRoute.GetBounds(out minX, out minY, out maxX, out maxY);
				}
				else
				{
					// Each axis is padded by 20 percent per side, cut back at the network's
					// extent, and the viewport's cell range is recorded in the clip fields.
					Bounds bounds = this.engine.Network.Bounds;
					this.FitAxis(0.2, minX, maxX, bounds.MinX, bounds.MaxX, width, out this.clipLeft, out this.clipRight, out width, out minX, out maxX);
					this.FitAxis(0.2, minY, maxY, bounds.MinY, bounds.MaxY, height, out this.clipTop, out this.clipBottom, out height, out minY, out maxY);
					if (this.imageBuffer != null)
					{
						ArrayMethods.Fill<byte>(this.imageBuffer, 0);
					}
				}
				this.gridWidth = width;
				this.gridHeight = height;
				// A grid is rebuilt only when its inner size (the total minus one margin on each
				// side) differs from the request. A change of bounds already dropped it above.
				if (buildGrid && (this.contourGrid == null || this.contourGrid.GridWidth2 - 2 * this.contourGrid.Margin != width || this.contourGrid.GridHeight2 - 2 * this.contourGrid.Margin != height))
				{
					double innerLayers = 0.0;
					double outerLayers = 0.0;
					// Without terrain, both layer counts stay 0. In Pixels mode the ranges are
					// already cell counts. Otherwise each range is divided by the planar length of
					// one cell across and of one cell down at the viewport center, and the two
					// results are averaged: a range of 100 with cells measuring 20 and 30 gives (5
					// + 3.33) / 2 = 4.17, which the cast below makes 4.
					if (this.considerTerrain)
					{
						if (this.scaleMode == ScaleMode2.Pixels)
						{
							innerLayers = this.primaryRange;
							outerLayers = this.spacing;
						}
						else
						{
							double centerX = (maxX + minX) / 2.0;
							double centerY = (maxY + minY) / 2.0;
							double cellWidth = (maxX - minX) / width;
							double cellHeight = (maxY - minY) / height;
							innerLayers = this.primaryRange / this.engine.Network.DistanceGrid.GetPlanarDistance(centerX, centerY, centerX + cellWidth, centerY);
							innerLayers += this.primaryRange / this.engine.Network.DistanceGrid.GetPlanarDistance(centerX, centerY, centerX, centerY + cellHeight);
							outerLayers = this.spacing / this.engine.Network.DistanceGrid.GetPlanarDistance(centerX, centerY, centerX + cellWidth, centerY);
							outerLayers += this.spacing / this.engine.Network.DistanceGrid.GetPlanarDistance(centerX, centerY, centerX, centerY + cellHeight);
							innerLayers *= 0.5;
							outerLayers *= 0.5;
						}
					}
					this.contourGrid = new ContourGrid(this.profile, this.precision, this.engine.Network, this.cachedRoute, width, height, minX, minY, maxX, maxY, this.closeEdges, this.includeOutside, this.considerTerrain, (int)innerLayers, (int)outerLayers, this.maxResults, this.progress);
					// Waypoints reach the grid only here, when it is built.
					if (this.waypoints != null && this.waypoints.Count > 0)
					{
						this.contourGrid.AddPoints(this.waypoints.ToArray());
					}
					this.contourGrid.Threshold = level;
					this.contourGrid.ExactLevels = this.preserveLayout;
					this.contourGrid.UseCustomBreaks = fitToRoute;
					this.contourGrid.Dirty = this.reportProgress;
					// Breaks are set only when the grid is built, so a reused grid keeps the
					// levels of the call that built it.
					if (fitToRoute)
					{
						this.contourGrid.Breaks = levels;
					}
					// The clip range was computed without the grid's margin, so it is shifted by
					// one margin to address the same cells.
					if (!fitToRoute)
					{
						this.clipLeft += this.contourGrid.Margin;
						this.clipTop += this.contourGrid.Margin;
						this.clipRight += this.contourGrid.Margin;
						this.clipBottom += this.contourGrid.Margin;
						this.contourGrid.SetClampRange(this.clipLeft, this.clipTop, this.clipRight, this.clipBottom);
					}
					this.contourGrid.Generate(true);
					this.contourGrid.Fill(ContourGrid.FillMode.Solid);
				}
				this.engine.Network.CheckMemoryUsage(true);
			}
			finally
			{
				this.engine.Network.LockHandle.ExitReadLock();
			}
		}

		/// <summary>
		/// Pads an axis by margin times its span on each side, cuts the padding where it passes the
		/// network limits, and reports which cells still hold the original span. Example: margin
		/// 0.2, span 0 to 100 on 500 cells, limits -10 to 200. Padding is 20 units and 100 cells.
		/// 50 cells are cut before and none after, so firstCell is 50, lastCell 549, totalCells
		/// 650, and the grid runs from -10 to 120.
		/// </summary>
		private void FitAxis(double margin, double min, double max, double limitMin, double limitMax, int cells, out int firstCell, out int lastCell, out int totalCells, out double newMin, out double newMax)
		{
			double padding = margin * (max - min);
			double cellSize = (max - min) / cells;
			int paddingCells = (int)(margin * cells);
			double paddedMin = min - padding;
			int cutBefore = (int)(Math.Max(0.0, limitMin - paddedMin) / (max - min) * cells);
			firstCell = paddingCells - cutBefore;
			double paddedMax = max + padding;
			int cutAfter = (int)(Math.Max(0.0, paddedMax - limitMax) / (max - min) * cells);
			lastCell = cells + firstCell - 1;
			totalCells = cells + (int)(margin * cells) * 2 - cutBefore - cutAfter;
			newMin = min - firstCell * cellSize;
			newMax = max + (totalCells - lastCell - 1) * cellSize;
		}

		public void CalculateFromRange(double level, ImageViewport viewport)
		{
			if (viewport == null)
			{
				throw new InvalidArgumentRouteException(StringTable.GetEntry861());
			}
			this.CalculateGrid(level, viewport.MinX, viewport.MinY, viewport.MaxX, viewport.MaxY, viewport.ImageWidth, viewport.ImageHeight);
		}

		/// <summary>
		/// Needs at least one source and a positive level. Builds the grid over the given viewport
		/// rather than over the route.
		/// </summary>
		public void CalculateGrid(double level, double minX, double minY, double maxX, double maxY, int width, int height)
		{
			if (this.sourceIndices == null || this.sourceIndices.Length == 0)
			{
				throw new InvalidOperationRouteException(StringTable.GetEntry862());
			}
			if (level <= 0.0)
			{
				throw new InvalidOperationRouteException(StringTable.GetEntry863());
			}
			this.Prepare(level, null, width, height, minX, minY, maxX, maxY, true, false);
		}

		public void CalculateSingle(double level)
		{
			this.CalculateLevels(new double[]
			{
				level
			});
		}

		/// <summary>
		/// The search runs to the highest level, and only positive levels can be the highest:
		/// levels {-5, 0} throw.
		/// </summary>
		public void CalculateLevels(double[] levels)
		{
			this.engine.Network.LockHandle.EnterReadLock();
			try
			{
				if (levels == null || levels.Length == 0)
				{
					throw new InvalidArgumentRouteException(StringTable.GetEntry864());
				}
				if (this.sourceIndices == null || this.sourceIndices.Length == 0)
				{
					throw new InvalidOperationRouteException(StringTable.GetEntry862());
				}
				double highest = 0.0;
				int highestIndex = -1;
				for (int i = 0; i < levels.Length; i++)
				{
					if (levels[i] > highest)
					{
						highest = levels[i];
						highestIndex = i;
					}
				}
				if (highestIndex == -1)
				{
					throw new InvalidArgumentRouteException(StringTable.GetEntry865());
				}
				double step;
				switch (this.contourInterval)
				{
				case ContourInterval2.Interval2:
					step = 2.0;
					break;
				case ContourInterval2.Interval5:
					step = 5.0;
					break;
				case ContourInterval2.Interval10:
					step = 10.0;
					break;
				case ContourInterval2.Interval15:
					step = 15.0;
					break;
				case ContourInterval2.Interval25:
					step = 25.0;
					break;
				case ContourInterval2.Interval50:
					step = 50.0;
					break;
				default:
					throw new InvalidArgumentRouteException(StringTable.GetEntry866() + this.contourInterval.ToString());
				}
				// The grid is square, 50 cells per interval step: Interval10 gives 500 by 500.
				int width = 50 * (int)step;
				int height = 50 * (int)step;
				// Zero bounds together with fitToRoute make Prepare take the extent from the
				// route.
				this.Prepare(highest, levels, width, height, 0.0, 0.0, 0.0, 0.0, true, true);
			}
			finally
			{
				this.engine.Network.LockHandle.ExitReadLock();
			}
		}

		public byte[] RenderArea(DrawColor color, ImageViewport viewport, bool bgra)
		{
			return this.RenderBoxOverlay(color, viewport.ImageWidth, viewport.ImageHeight, viewport.MinX, viewport.MinY, viewport.MaxX, viewport.MaxY, bgra, null);
		}

		public byte[] RenderAreaOverlay(DrawColor color, ImageViewport viewport, bool bgra, ContourLevel overlay)
		{
			return this.RenderBoxOverlay(color, viewport.ImageWidth, viewport.ImageHeight, viewport.MinX, viewport.MinY, viewport.MaxX, viewport.MaxY, bgra, overlay);
		}

		public byte[] RenderBox(DrawColor color, int width, int height, double minX, double minY, double maxX, double maxY, bool bgra)
		{
			return this.RenderBoxOverlay(color, width, height, minX, minY, maxX, maxY, bgra, null);
		}

		/// <summary>
		/// Builds or reuses the grid for the viewport with the color's MaxValue as level, then
		/// rasterizes it. The line settings below stay on the grid, so each shape method sets its
		/// own before building.
		/// </summary>
		public byte[] RenderBoxOverlay(DrawColor color, int width, int height, double minX, double minY, double maxX, double maxY, bool bgra, ContourLevel overlay)
		{
			this.engine.Network.LockHandle.EnterReadLock();
			try
			{
				this.CalculateGrid(color.MaxValue, minX, minY, maxX, maxY, width, height);
				this.contourGrid.MinCellsForLine = 3;
				this.contourGrid.MinCellsForSmallLine = 3;
				this.contourGrid.SmoothPasses = 0;
				this.contourGrid.SmoothEdges = false;
				if (overlay != null)
				{
					ContourCollection contours = this.contourGrid.BuildContours(new double[]
					{
						color.MaxValue
					}, this.mergeShapes);
					// The overlay is copied only when exactly one contour results; otherwise it is
					// emptied.
					if (contours.Count == 1)
					{
						overlay.CopyFrom(contours[0]);
					}
					else
					{
						overlay.Outlines().Clear();
						overlay.Holes().Clear();
					}
				}
				ContourGrid.ColorFormat format = bgra ? ContourGrid.ColorFormat.Bgra : ContourGrid.ColorFormat.Rgba;
				// With ReturnsBuffer set, the clipped area is drawn into the reused imageBuffer,
				// so the returned array is overwritten by the next render. Otherwise a new array
				// of width by height is returned. PixelCount is updated either way.
				if (this.returnsBuffer)
				{
					this.pixelCount = this.contourGrid.RenderBitmap(format, color, 1.0, false, ref this.imageBuffer, this.clipLeft, this.clipTop, 1 + this.clipRight - this.clipLeft, 1 + this.clipBottom - this.clipTop);
					return this.imageBuffer;
				}
				return this.contourGrid.RenderBitmap(format, color, 1.0, false, this.clipLeft, this.clipTop, width, height, out this.pixelCount);
			}
			finally
			{
				this.engine.Network.LockHandle.ExitReadLock();
			}
		}

		/// <summary>
		/// Replaces the current sources with the node nearest the point.
		/// </summary>
		public ContourCollection ShapesForPoint(double x, double y, double level)
		{
			this.engine.Network.LockHandle.EnterReadLock();
			ContourCollection result;
			try
			{
				int index = this.engine.Network.Bounds.FindNearest(x, y);
				this.SetSourceIndex(index);
				result = this.ShapesForLevels(new double[]
				{
					level
				});
			}
			finally
			{
				this.engine.Network.LockHandle.ExitReadLock();
			}
			return result;
		}

		public ContourCollection ShapesForPointLevels(double x, double y, double[] levels)
		{
			this.engine.Network.LockHandle.EnterReadLock();
			ContourCollection result;
			try
			{
				int index = this.engine.Network.Bounds.FindNearest(x, y);
				this.SetSourceIndex(index);
				result = this.ShapesForLevels(levels);
			}
			finally
			{
				this.engine.Network.LockHandle.ExitReadLock();
			}
			return result;
		}

		public ContourCollection ShapesForLevel(double level)
		{
			return this.ShapesForLevels(new double[]
			{
				level
			});
		}

		/// <summary>
		/// Builds one band per requested level over a grid fitted to the route, using the stored
		/// smoothing and step settings.
		/// </summary>
		public ContourCollection ShapesForLevels(double[] levels)
		{
			this.engine.Network.LockHandle.EnterReadLock();
			ContourCollection result;
			try
			{
				this.CalculateLevels(levels);
				this.contourGrid.MinCellsForLine = this.fineSteps;
				this.contourGrid.MinCellsForSmallLine = this.coarseSteps;
				this.contourGrid.LineWeight = this.extraStep;
				this.contourGrid.SmoothPasses = this.smoothing;
				this.contourGrid.SmoothEdges = true;
				result = this.contourGrid.BuildContours(levels, this.mergeShapes);
			}
			finally
			{
				this.engine.Network.LockHandle.ExitReadLock();
			}
			return result;
		}

		public ContourCollection ShapesForSourcesLevels(NetworkNode[] sources, double[] levels)
		{
			this.engine.Network.LockHandle.EnterReadLock();
			ContourCollection result;
			try
			{
				this.SetSourceNodes(sources);
				this.CalculateLevels(levels);
				this.contourGrid.MinCellsForLine = this.fineSteps;
				this.contourGrid.MinCellsForSmallLine = this.coarseSteps;
				this.contourGrid.LineWeight = this.extraStep;
				this.contourGrid.SmoothPasses = this.smoothing;
				this.contourGrid.SmoothEdges = true;
				result = this.contourGrid.BuildContours(levels, this.mergeShapes);
			}
			finally
			{
				this.engine.Network.LockHandle.ExitReadLock();
			}
			return result;
		}

		public ContourCollection ShapesForSources(NetworkNode[] sources, double level)
		{
			return this.ShapesForIndices(this.engine.Network.NodeIds(sources), level);
		}

		public ContourCollection ShapesForSource(NetworkNode source, double level)
		{
			this.SetSourceNode(source);
			return this.ShapesForLevel(level);
		}

		public ContourCollection ShapesForIndex(int index, double level)
		{
			this.SetSourceIndex(index);
			return this.ShapesForLevel(level);
		}

		/// <summary>
		/// Builds a uniform contour set at a single level instead of per-level bands.
		/// </summary>
		public ContourCollection ShapesForIndices(int[] indices, double level)
		{
			this.engine.Network.LockHandle.EnterReadLock();
			ContourCollection result;
			try
			{
				this.SetSourceIndices(indices);
				this.CalculateSingle(level);
				this.contourGrid.MinCellsForLine = this.fineSteps;
				this.contourGrid.MinCellsForSmallLine = this.coarseSteps;
				this.contourGrid.LineWeight = this.extraStep;
				this.contourGrid.SmoothPasses = this.smoothing;
				this.contourGrid.SmoothEdges = true;
				result = this.contourGrid.BuildUniformContours(level, this.mergeShapes);
			}
			finally
			{
				this.engine.Network.LockHandle.ExitReadLock();
			}
			return result;
		}

		/// <summary>
		/// Runs ShapesForIndices with PreserveLayout on and both step settings at half of
		/// CoarseSteps, then restores all three even if it throws; with CoarseSteps 14, both become
		/// 7. Because PreserveLayout changes, Prepare drops a grid built the other way, so
		/// alternating with the other shape methods rebuilds the grid. Null or empty indices return
		/// null.
		/// </summary>
		public ContourCollection ShapesForIndicesCompact(int[] indices, double level)
		{
			bool savedPreserveLayout = this.preserveLayout;
			int savedFineSteps = this.fineSteps;
			int savedCoarseSteps = this.coarseSteps;
			this.preserveLayout = true;
			ContourCollection result;
			try
			{
				if (indices == null || indices.Length == 0)
				{
					result = null;
				}
				else
				{
					this.fineSteps = (this.coarseSteps /= 2);
					result = this.ShapesForIndices(indices, level);
				}
			}
			finally
			{
				this.fineSteps = savedFineSteps;
				this.coarseSteps = savedCoarseSteps;
				this.preserveLayout = savedPreserveLayout;
			}
			return result;
		}

		public ContourCollection ShapesForSourceNodes(NetworkNode[] nodes, double level)
		{
			if (nodes == null || nodes.Length == 0)
			{
				return null;
			}
			// Node ids come from the first node's own graph.
			return this.ShapesForIndicesCompact(nodes[0].Graph.NodeIds(nodes), level);
		}

		public ContourCollection ShapesForStoredIndices(double level)
		{
			return this.ShapesForIndicesCompact(this.sourceIndices, level);
		}

		public ContourLevel ContourAtPoint(double x, double y, double level)
		{
			this.engine.Network.LockHandle.EnterReadLock();
			ContourLevel result;
			try
			{
				int index = this.engine.Network.Bounds.FindNearest(x, y);
				this.SetSourceIndex(index);
				result = this.ContourAtLevel(level);
			}
			finally
			{
				this.engine.Network.LockHandle.ExitReadLock();
			}
			return result;
		}

		public ContourLevel ContourAtLevel(double level)
		{
			this.engine.Network.LockHandle.EnterReadLock();
			ContourLevel result;
			try
			{
				// With both allowances zeroed, ExtendedLimit adds nothing in Distance and Time
				// mode, and exactLimit keeps Prepare from raising it, so the search stops at the
				// level itself. Both values are put back before tracing.
				double savedTimeAllowance = this.timeAllowance;
				double savedDistanceAllowance = this.distanceAllowance;
				this.timeAllowance = 0.0;
				this.distanceAllowance = 0.0;
				this.exactLimit = true;
				// A route kept from a call with the allowances would reach past the level.
				if (this.cachedRoute != null && this.cachedRoute.OriginalMaxThreshold != level)
				{
					this.cachedRoute = null;
					this.contourGrid = null;
				}
				this.CalculateSingle(level);
				this.exactLimit = false;
				// The route's extent is widened by a tenth per side. Because minX moves first,
				// maxX grows by a tenth of the already widened span, so 0 to 100 becomes -10 to
				// 111.
				this.cachedRoute.GetBounds(out double minX, out double minY, out double maxX, out double maxY);
				minX -= (maxX - minX) * 0.1;
				maxX += (maxX - minX) * 0.1;
				minY -= (maxY - minY) * 0.1;
				maxY += (maxY - minY) * 0.1;
				// Cell size is the mean of the box's planar width and height divided by 1000,
				// which gives about a thousand cells across.
				double cellSize = (this.engine.Network.DistanceGrid.GetPlanarDistance(minX, (minY + maxY) / 2.0, maxX, (minY + maxY) / 2.0) + this.engine.Network.DistanceGrid.GetPlanarDistance((minX + maxX) / 2.0, minY, (minX + maxX) / 2.0, maxY)) / 2000.0;
				CoverageGrid coverage = new CoverageGrid(this.engine.Network, this.cachedRoute, cellSize, minX, minY, maxX, maxY);
				coverage.Rasterize(true, false);
				// In Pixels mode the ranges count cells and are converted to distances; a zero or
				// negative primary range and a negative secondary range leave the grid's own
				// values in place. Otherwise the ranges are used as distances.
				if (this.scaleMode == ScaleMode2.Pixels)
				{
					if (this.primaryRange > 0.0)
					{
						coverage.StartDistance = coverage.CellsToDistance(this.primaryRange);
					}
					if (this.secondaryRange >= 0.0)
					{
						coverage.EndDistance = coverage.CellsToDistance(this.secondaryRange);
					}
				}
				else
				{
					coverage.StartDistance = this.primaryRange;
					coverage.EndDistance = this.secondaryRange;
				}
				// A negative secondary range also turns edge smoothing off.
				coverage.SmoothEdges = this.secondaryRange >= 0.0;
				this.distanceAllowance = savedDistanceAllowance;
				this.timeAllowance = savedTimeAllowance;
				ContourCollection contours = coverage.TraceRoute();
				if (contours.Count > 0)
				{
					result = contours[0];
				}
				else
				{
					result = null;
				}
			}
			finally
			{
				this.engine.Network.LockHandle.ExitReadLock();
			}
			return result;
		}

		public string Label
		{
			get
			{
				return this.label;
			}
			set
			{
				this.label = value;
			}
		}

		public int Precision
		{
			get
			{
				return this.precision;
			}
			set
			{
				Diagnostics2.Trace(this.Label, value, this.precision, this.profile);
				// A shared engine keeps its own thread count; only an engine this object created
				// gets the new value.
				if (!this.sharedEngine && this.engine != null)
				{
					this.engine.Threads = value;
				}
				if (this.contourGrid != null)
				{
					this.contourGrid.ParallelTasks = value;
				}
				this.precision = value;
			}
		}

		public SingleInstanceGuard Profile
		{
			get
			{
				return this.profile;
			}
			set
			{
				Diagnostics2.Trace(value);
				// Clearing the profile resets precision to 1 without passing that on to the engine
				// or grid.
				if (value == null)
				{
					this.precision = 1;
				}
				if (!this.sharedEngine && this.engine != null)
				{
					this.engine.WorkerPool = value;
				}
				if (this.contourGrid != null)
				{
					this.contourGrid.Executor = value;
				}
				this.profile = value;
			}
		}

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Runs once. Clearing Profile detaches the pool from an engine this object created; the
		/// check after it also clears the pool of a shared engine, which the setter leaves alone.
		/// </summary>
		private void Dispose(bool disposing)
		{
			if (!this.disposed)
			{
				this.disposed = true;
				if (disposing)
				{
					this.Profile = null;
					if (this.engine != null && this.engine.WorkerPool != null)
					{
						this.engine.WorkerPool = null;
					}
				}
			}
		}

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
		/// SimpleFill is another name for Pixels.
		/// </summary>
		public enum ScaleMode2
		{
			Scaled = 1,
			Pixels = 2,
			SimpleFill = Pixels
		}

		/// <summary>
		/// Pixel is another name for Interval10, the default.
		/// </summary>
		public enum ContourInterval2
		{
			Interval2 = 1,
			Interval5 = 2,
			Interval10 = 3,
			Interval15 = 4,
			Interval25 = 5,
			Interval50 = 6,
			Pixel = Interval10
		}
	}
}
