/*
 * Runs a timed, multi-threaded load test against one or more road graphs, and holds two helper
 * types for route results. LoadTestRunner loads a RoadGraph per network name, then starts worker
 * threads that each pick random test kinds in a loop until the run duration passes. The worker
 * counts are kept in shared fields that are updated with Interlocked, and RunLoadTest joins every
 * thread before building its summary string. RouteResultCache keeps recent origin/destination
 * costs, keyed by an options fingerprint, in a bounded queue under one lock. RoadDescription holds
 * one leg or break of a route and formats it as a line of text.
 */
using System;
using System.Threading;
using RenroRo.Network;
using RenroRo.Route;
using RenroRo.Shared;
using App.Routing;
using Resources;

#pragma warning disable 1591
namespace Routing {
	#region Internal classes
	/// <summary>
	/// Fields hold the test settings, the per-kind counters and the loaded graphs. Min/max pairs
	/// set random ranges for waypoints, stops, threads and sleep times, and the six Enabled flags
	/// switch each test kind on or off.
	/// </summary>
	internal class LoadTestRunner {
		private string[] networkNames;
		private string[] folders;
		private RoadGraph[] datasets;
		private Int32 minWaypoints = 1;
		private Int32 maxWaypoints = 30;
		private Int32 minTrips = 10;
		private Int32 maxTrips = 50;
		private Int32 minThreads = 1;
		private Int32 maxThreads = 8;
		private Int32 seed;
		private Int32 minSleepMs = 1;
		private Int32 maxSleepMs = 100;
		private Int32 completedCycles;
		private TimeSpan runDuration = TimeSpan.FromMinutes(10);
		private Boolean pointToPointEnabled = true;
		private Boolean viaEnabled = true;
		private Boolean rangeEnabled = true;
		private Boolean matrixEnabled = true;
		private Boolean gradientEnabled = true;
		private Boolean fleetEnabled = true;
		private Boolean fixedSeed;
		private Int32 simpleCount;
		private Int32 complexCount;
		private Int32 supercomplexCount;
		private Int32 fleetCount;
		private Int32 poiCount;
		private Int32 pvtaCount;
		private Int32 errorCount;
		private Int32 failureCount;
		private SingleInstanceGuard guard;
		/// <summary>
		/// Each thread gets its own generator, so workers never share Random state. Each thread
		/// must assign it before use, because a ThreadStatic field is null on every thread other
		/// than the one that set it.
		/// </summary>
		[ThreadStatic]
		private static Random random;

		/// <summary>
		/// Builds one RoadGraph per network name, so datasets lines up index by index with
		/// networkNames. If folders is empty, j becomes -1 and indexing throws.
		/// </summary>
		public LoadTestRunner(SingleInstanceGuard guard, string[] networkNames, string[] folders) {
			this.networkNames = networkNames;
			this.folders = folders;
			datasets = new RoadGraph[networkNames.Length];
			this.guard = guard;

			for (int i = 0; i < networkNames.Length; ++i) {
				// Networks beyond the end of the folder list reuse the last folder. With 3
				// networks and 1 folder, all three load from folders[0].
				int j = i >= this.folders.Length ? this.folders.Length - 1 : i;
				datasets[i] = new RoadGraph(this.folders[j], networkNames[i]);
			}
		}

		/// <summary>
		/// Resets every counter, starts between MinThreads and MaxThreads workers (capped by the
		/// guard's capacity), and blocks until all have finished. It then returns a text summary of
		/// the cycle and per-kind counts.
		/// </summary>
		public String RunLoadTest() {
			simpleCount = 0;
			complexCount = 0;
			supercomplexCount = 0;
			fleetCount = 0;
			poiCount = 0;
			pvtaCount = 0;
			errorCount = 0;
			failureCount = 0;
			completedCycles = 0;

			// A non-fixed seed comes from the current millisecond, so it falls in the range 0 to
			// 999.
			if (fixedSeed)
				seed = 123;
			else
				seed = DateTime.Now.Millisecond;

			// This generator belongs to the calling thread and only chooses the thread count; each
			// worker creates its own in DoStressThread.
			random = new Random(seed);
			// The upper bound passed to Next is exclusive, so adding 1 makes MaxThreads reachable.
			// With the defaults, the result is 1 to 8.
			Int32 threadCount = random.Next(minThreads, maxThreads + 1);
			threadCount = Math.Min(threadCount, guard.Capacity());

			Thread[] threads = new Thread[threadCount];
			for (Int32 i = 0; i < threadCount; ++i) {
				threads[i] = new Thread(DoStressThread);
				threads[i].Start();
			}

			// Joining here makes sure every counter is final before the summary is built.
			for (Int32 i = 0; i < threadCount; ++i)
				threads[i].Join();

			return string.Concat(
				StringTable.GetString227(), completedCycles, 
				StringTable.GetString228(), simpleCount, 
				StringTable.GetString229(), complexCount, 
				StringTable.GetString230(), supercomplexCount, 
				StringTable.GetString231(), fleetCount, 
				StringTable.GetString232(), poiCount, 
				StringTable.GetString233(), pvtaCount, 
				StringTable.GetString234(), errorCount);
		}

		/// <summary>
		/// Worker loop. Each pass picks one of six test kinds, counts exceptions as errors instead
		/// of ending the thread, counts the cycle, then sleeps for a random time.
		/// </summary>
		private void DoStressThread() {
			// With a fixed seed, every worker uses 123 and so runs the same sequence. Otherwise
			// each worker takes the next value of the shared seed, for example 457, 458 and 459
			// for three threads started from 456.
			Int32 threadSeed = seed;
			if (!fixedSeed)
				threadSeed = Interlocked.Increment(ref seed);
			random = new Random(threadSeed);

			Watch watch = new Watch();

			while (watch.Seconds < runDuration.TotalSeconds) {
				try {
					// A pick whose kind is disabled does no work but still counts as a completed
					// cycle and still sleeps.
					switch (random.Next(0, 6)) {
						case 0:
							if (pointToPointEnabled)
								DoSimpleTest();

							break;
						case 1:
							if (viaEnabled)
								DoComplexTest();

							break;
						case 2:
							if (rangeEnabled)
								DoSupercomplexTest();

							break;
						case 3:
							if (fleetEnabled)
								DoFleetTest();

							break;
						case 4:
							if (matrixEnabled)
								DoPoiTest();

							break;
						case 5:
							if (gradientEnabled)
								DoPvtaTest();

							break;
					}
				}
				catch (Exception) {
					Interlocked.Increment(ref errorCount);
				}

				Interlocked.Increment(ref completedCycles);
				// MaxSleepMs is exclusive here: with the defaults 1 and 100, the pause is 1 to 99
				// ms.
				Thread.Sleep(random.Next(minSleepMs, maxSleepMs));
			}
		}

		/// <summary>
		/// Picks a uniformly random point inside the graph's extent and returns the node nearest to
		/// it. The last argument is a random true or false.
		/// </summary>
		private NetworkNode RandomNode(RoadGraph graph) {
			double x = random.NextDouble() * (graph.Extent().XMax - graph.Extent().XMin) + graph.Extent().XMin;
			double y = random.NextDouble() * (graph.Extent().YMax - graph.Extent().YMin) + graph.Extent().YMin;
			return graph.Bounds.FindNearestNode(x, y, random.Next(0, 2) == 0);
		}

		/// <summary>
		/// The upper bound is exclusive, so the slot runs from 1 to Capacity - 1. For a capacity of
		/// 4, the slot is 1, 2 or 3.
		/// </summary>
		private Int32 RandomSlot(SingleInstanceGuard owner) {
			return random.Next(1, owner.Capacity());
		}

		/// <summary>
		/// Gives the calculator a random set of options. fullOptions also chooses a vehicle type,
		/// sets a fixed cost model and avoids tolls and ferries; otherwise tolls and ferries are
		/// allowed and the cost model is cleared.
		/// </summary>
		private void RandomizeOptions(App.Routing.FleetRouteCalculator calculator, Boolean fullOptions) {
			// The tolerance is capped at 1, so about half of all draws give exactly 1. For
			// example, 0.3 gives 0.6, while 0.7 gives 1.4, which is capped to 1.
			calculator.Options.SetTolerance(Math.Min(1, random.NextDouble() * 2));
			calculator.Options.SetRoundTrip(random.Next(0, 5) == 0);

			if (random.Next(0, 5) == 0)
				calculator.Options.SetMaxStops(50);

			if (random.Next(0, 5) == 0)
				calculator.Options.SetMaxSearchRadius(random.NextDouble() + 0.5);

			// The priority value depends on the network's speed unit: 70 when speeds are in meters
			// per second, 100 otherwise.
			if (random.Next(0, 3) == 0)
				calculator.Options.SetPriority(calculator.Network.SpeedMeasure() == SpeedUnit.MetersPerSecond ? (UInt16) 70 : (UInt16) 100);

			calculator.Options.SetOptimized(random.Next(0, 5) == 0);
			calculator.Options.SetIncludeGeometry(random.Next(0, 4) != 0);
			calculator.Options.SetAvoidFerries(fullOptions);
			calculator.Options.SetOptimizeRoute(random.Next(0, 3) != 0);
			calculator.Options.SetAllowUnpaved(random.Next(0, 10) == 0);
			// The constraint's second value falls from 0 to 5 and its third from 100 to 200, both
			// in kilometers.
			calculator.Options.SetConstraints(new CostFunction(Unit.Kilometer, random.NextDouble() * 5, random.NextDouble() * 100 + 100));

			switch (random.Next(0, 4)) {
				case 0:
					calculator.Options.SetRouteKind(ComputeMode.Cars);
					break;
				case 1:
					calculator.Options.SetRouteKind(ComputeMode.Trucks);
					break;
				case 2:
					calculator.Options.SetRouteKind(ComputeMode.Bicycles);
					break;
				case 3:
					calculator.Options.SetRouteKind(ComputeMode.Pedestrians);
					break;
			}

			if (fullOptions) {
				switch (random.Next(0, 6)) {
					case 0:
						calculator.Options.SetVehicleType(Vehicles.Automobile);
						break;
					case 1:
						calculator.Options.SetVehicleType(Vehicles.Truck);
						break;
					case 2:
						calculator.Options.SetVehicleType(Vehicles.Van);
						break;
					case 3:
						calculator.Options.SetVehicleType(Vehicles.Bus);
						break;
					case 4:
						calculator.Options.SetVehicleType(Vehicles.Emergency);
						break;
					case 5:
						calculator.Options.SetVehicleType(Vehicles.ConstructionMaintenance);
						break;
				}

				calculator.Options.SetCostModel(new CostModel(5.0, 10.0, 3.0, 7.0, 15.0, 5.0, 3.0, 5.0, 2.0, 30.0));
				calculator.Options.SetAvoidTolls(true);
			}
			else {
				calculator.Options.SetAvoidTolls(false);
				calculator.Options.SetCostModel((CostModel) null);
			}
		}

		/// <summary>
		/// Runs one route request on a random dataset: either a plain origin-to-destination
		/// distance or a route through random waypoints. Null results are counted as failures.
		/// </summary>
		private void DoRouteTest(Boolean withWaypoints, Boolean fullOptions) {
			Int32 i = random.Next(0, datasets.Length);
			RoadGraph graph = datasets[i];
			// The calculator and its options are set up before the read lock is taken; picking
			// nodes and routing both happen inside the lock.
			App.Routing.FleetRouteCalculator calculator = new App.Routing.FleetRouteCalculator(guard, RandomSlot(guard), graph);
			RandomizeOptions(calculator, fullOptions);

			graph.LockHandle.EnterReadLock();

			try {
				NetworkNode origin = RandomNode(graph);
				NetworkNode destination = RandomNode(graph);

				if (withWaypoints) {
					// The waypoint count runs from MinWaypoints to MaxWaypoints, both included (1
					// to 30 by default).
					var waypoints = new NetworkNode[random.Next(minWaypoints, maxWaypoints + 1)];

					for (Int32 j = 0; j < waypoints.Length; ++j)
						waypoints[j] = RandomNode(graph);

					// The waypoint route always runs without a cost model, even when
					// RandomizeOptions set one.
					calculator.Options.SetCostModel((CostModel) null);

					if (calculator.CalculateNodeRoute(origin, destination, waypoints, TravelingSalesmanSolver.TourKind.YankedTo) == null)
						Interlocked.Increment(ref failureCount);
				}
				else if (calculator.GetDistanceBetweenNodes(origin, destination) == null) {
					Interlocked.Increment(ref failureCount);
				}

				// On graphs with a divided loader, about one request in ten also rebuilds the
				// graph.
				if (graph.HasDividedLoader && random.Next(0, 10) == 0)
					graph.Rebuild();
			}
			finally {
				graph.LockHandle.ExitReadLock();
			}
		}

		private void DoSimpleTest() {
			Interlocked.Increment(ref simpleCount);
			DoRouteTest(false, false);
		}

		private void DoComplexTest() {
			Interlocked.Increment(ref complexCount);
			DoRouteTest(true, false);
		}

		/// <summary>
		/// Counts a range test and always uses full options. About one call in three routes through
		/// waypoints; the rest are plain distance requests.
		/// </summary>
		private void DoSupercomplexTest() {
			Interlocked.Increment(ref supercomplexCount);

			if (random.Next(0, 3) == 0)
				DoRouteTest(true, true);
			else
				DoRouteTest(false, true);
		}

		/// <summary>
		/// Builds a random fleet request and counts a null result as a failure. The request has
		/// MinTrips to MaxTrips position stops, each with a restriction of 5 to 15 seconds, plus
		/// one start depot and a random route type.
		/// </summary>
		private void DoFleetTest() {
			Interlocked.Increment(ref fleetCount);

			Int32 i = random.Next(0, datasets.Length);
			RoadGraph graph = datasets[i];
			App.Routing.FleetRouteCalculator calculator = new App.Routing.FleetRouteCalculator(guard, RandomSlot(guard), graph);
			RandomizeOptions(calculator, true);

			RouteStop[] stops = new RouteStop[random.Next(minTrips, maxTrips + 1)];
			// The stop array is allocated outside the lock, but the stops are filled inside it,
			// because RandomNode reads the graph.
			graph.LockHandle.EnterReadLock();

			try {
				for (Int32 j = 0; j < stops.Length; ++j) {
					stops[j] = new RouteStop(graph, RandomNode(graph), RouteStop.StopKind.Position);
					stops[j].SetRestrictions(new RouteCandidate(ToggleState.seconds, random.NextDouble() * 10 + 5, 0, 0));
				}

				RouteStop depot = new RouteStop(graph, RandomNode(graph), RouteStop.StopKind.Start);

				RenroRo.Shared.FleetRouteType routeType;

				switch (random.Next(0, 3)) {
					case 0:
						routeType = RenroRo.Shared.FleetRouteType.Inbound;
						break;
					case 1:
						routeType = RenroRo.Shared.FleetRouteType.Outbound;
						break;
					default:
						routeType = RenroRo.Shared.FleetRouteType.Roundtrip;
						break;
				}

				App.Routing.FleetRouteCalculator.FleetRouteOptions request = new App.Routing.FleetRouteCalculator.FleetRouteOptions(
					depot, stops, routeType, new RoutingTable(random.NextDouble() * 1000 + 500, 0, 0));

				if (calculator.CalculateRoute(request) == null)
					Interlocked.Increment(ref failureCount);
			}
			finally {
				graph.LockHandle.ExitReadLock();
			}
		}

		/// <summary>
		/// Computes isochrone shapes around 1 to 9 random source nodes on a random dataset. Spacing
		/// is 0 to 4 and Smoothing is 0 to 19.
		/// </summary>
		private void DoPoiTest() {
			Interlocked.Increment(ref poiCount);

			Int32 i = random.Next(0, datasets.Length);
			RoadGraph graph = datasets[i];
			App.Routing.FleetRouteCalculator calculator = new App.Routing.FleetRouteCalculator(guard, RandomSlot(guard), graph);
			RandomizeOptions(calculator, true);

			IsochroneCalculator areas = new IsochroneCalculator(calculator);

			areas.ConsiderTerrain = random.Next(0, 2) == 0;
			areas.ScaleMode = IsochroneCalculator.ScaleMode2.SimpleFill;
			areas.PrimaryRange = 10.0;
			areas.Spacing = random.Next(0, 5);
			areas.IncludeOutside = random.Next(0, 2) == 0;
			areas.CloseEdges = random.Next(0, 2) == 0;
			areas.MergeShapes = random.Next(0, 2) == 0;
			areas.Smoothing = random.Next(0, 20);

			var points = new NetworkNode[random.Next(1, 10)];

			graph.LockHandle.EnterReadLock();

			try {
				for (Int32 j = 0; j < points.Length; ++j)
					points[j] = RandomNode(graph);

				areas.SourceNodes = points;

				// One call in three asks for three levels (600, 1200 and 1800) at once. The rest
				// ask for a single level drawn from 0 to 3600.
				if (random.Next(0, 3) == 0) {
					if (areas.ShapesForLevels(new[] { 600.0, 1200.0, 1800.0 }) == null) {
						Interlocked.Increment(ref failureCount);
						// Returning here still runs the finally block, so the read lock is
						// released.
						return;
					}
				}
				else if (areas.ShapesForLevel(random.NextDouble() * 3600) == null) {
					Interlocked.Increment(ref failureCount);
				}
			}
			finally {
				graph.LockHandle.ExitReadLock();
			}
		}

		/// <summary>
		/// Renders an isochrone area for 1 to 9 random source nodes, colored by a three-stop
		/// gradient, into a 1000 by 1000 image that covers the whole graph extent. A null result
		/// counts as a failure.
		/// </summary>
		private void DoPvtaTest() {
			Interlocked.Increment(ref pvtaCount);

			Int32 i = random.Next(0, datasets.Length);
			RoadGraph graph = datasets[i];
			App.Routing.FleetRouteCalculator calculator = new App.Routing.FleetRouteCalculator(guard, RandomSlot(guard), graph);
			RandomizeOptions(calculator, true);

			IsochroneCalculator areas = new IsochroneCalculator(calculator);

			var colors = new SimpleColor[3];
			var positions = new[] { 0.0, 0.5, 1.0 };

			colors[0] = new SimpleColor(0, 0, 255);
			colors[1] = new SimpleColor(0, 255, 0);
			colors[2] = new SimpleColor(255, 0, 0);

			var gradient = new DrawGradient(colors, positions);
			// The gradient spans 0 to maxValue, with maxValue from 1000 to 2800. Blue sits at 0,
			// green at the midpoint and red at maxValue.
			var maxValue = random.NextDouble() * 1800 + 1000;
			var color = new DrawColor(gradient, 0.0, maxValue);
			var points = new NetworkNode[random.Next(1, 10)];

			graph.LockHandle.EnterReadLock();

			try {
				// The viewport maps the graph's extent onto the image and follows the storage's
				// axis reversal flags.
				var viewCoords = new ImageViewport(
					1000, 1000, 
					graph.Extent().XMin, graph.Extent().YMin, 
					graph.Extent().XMax, graph.Extent().YMax, 
					graph.Storage.XIsReversed, graph.Storage.YIsReversed);

				for (Int32 j = 0; j < points.Length; ++j)
					points[j] = RandomNode(graph);

				areas.SourceNodes = points;

				if (areas.RenderArea(color, viewCoords, false) == null)
					Interlocked.Increment(ref failureCount);
			}
			finally {
				graph.LockHandle.ExitReadLock();
			}
		}

		/* Obvious properties */

		public Int32 CompletedCycles {
			// Workers update this with Interlocked while a run is in progress; the value is final
			// only after RunLoadTest returns.
			get { return completedCycles; }
		}

		public Boolean FixedSeed {
			get { return fixedSeed; }
			set { fixedSeed = value; }
		}

		/// <summary>
		/// Exclusive upper bound of the sleep between cycles, passed straight to Random.Next.
		/// </summary>
		public Int32 MaxSleepMs {
			get { return maxSleepMs; }
			set { maxSleepMs = value; }
		}

		public Int32 MinSleepMs {
			get { return minSleepMs; }
			set { minSleepMs = value; }
		}

		public Boolean FleetEnabled {
			get { return fleetEnabled; }
			set { fleetEnabled = value; }
		}

		public Boolean GradientEnabled {
			get { return gradientEnabled; }
			set { gradientEnabled = value; }
		}

		public Boolean MatrixEnabled {
			get { return matrixEnabled; }
			set { matrixEnabled = value; }
		}

		public Boolean RangeEnabled {
			get { return rangeEnabled; }
			set { rangeEnabled = value; }
		}

		public Boolean ViaEnabled {
			get { return viaEnabled; }
			set { viaEnabled = value; }
		}

		public Boolean PointToPointEnabled {
			get { return pointToPointEnabled; }
			set { pointToPointEnabled = value; }
		}

		/// <summary>
		/// Inclusive upper bound of the thread count. RunLoadTest still caps it at the guard's
		/// capacity.
		/// </summary>
		public Int32 MaxThreads {
			get { return maxThreads; }
			set { maxThreads = value; }
		}

		public Int32 MinThreads {
			get { return minThreads; }
			set { minThreads = value; }
		}

		public TimeSpan RunDuration {
			get { return runDuration; }
			set { runDuration = value; }
		}

		/// <summary>
		/// Returns the constructor's array itself, in the same order as Datasets.
		/// </summary>
		public string[] NodeNames {
			get { return networkNames; }
		}

		public RoadGraph[] Datasets {
			get { return datasets; }
		}

		/// <summary>
		/// Inclusive upper bound on how many stops a fleet test builds.
		/// </summary>
		public Int32 MaxTrips {
			get { return maxTrips; }
			set { maxTrips = value; }
		}

		public Int32 MinTrips {
			get { return minTrips; }
			set { minTrips = value; }
		}

		/// <summary>
		/// Inclusive upper bound on how many waypoints a via route draws.
		/// </summary>
		public Int32 MaxWaypoints {
			get { return maxWaypoints; }
			set { maxWaypoints = value; }
		}

		public Int32 MinWaypoints {
			get { return minWaypoints; }
			set { minWaypoints = value; }
		}
	}

	/// <summary>
	/// Stores route costs keyed by an options fingerprint plus origin and destination ids. Every
	/// public method locks the queue, and Find relies on the caller already holding that lock.
	/// </summary>
	internal class RouteResultCache {
		private class CacheEntry {
			public Int32 originId;
			public Int32 destinationId;
			public Double cost;
			public Double profileKey;
			public Int64 storedTicks;
		}

		/// <summary>
		/// Store evicts the oldest entry once the count reaches QueueCapacity - 1, so the cache
		/// keeps at most 4095 entries.
		/// </summary>
		private const Int32 QueueCapacity = 4096;
		private CircularQueue<CacheEntry> queue;

		public RouteResultCache() {
			queue = new CircularQueue<CacheEntry>(QueueCapacity);
		}

		/// <summary>
		/// A matching key updates cost and time in place and keeps its place in the queue, so
		/// eviction follows the order of first insertion.
		/// </summary>
		public void Store(RouteOptions options, Int32 origin, Int32 destination, Double cost) {
			lock (queue) {
				Double fingerprint = options.ComputeFingerprint();
				CacheEntry entry = Find(fingerprint, origin, destination);
				Int64 ticks = Watch.GetTicks();

				if (entry != null) {
					entry.storedTicks = ticks;
					entry.cost = cost;
					entry.profileKey = fingerprint;
				}
				else {
					CacheEntry newEntry = new CacheEntry();
					newEntry.originId = origin;
					newEntry.destinationId = destination;
					newEntry.storedTicks = ticks;
					newEntry.cost = cost;
					newEntry.profileKey = fingerprint;

					if (queue.Count >= QueueCapacity - 1)
						queue.Dequeue();

					queue.Enqueue(newEntry);
				}
			}
		}

		/// <summary>
		/// Scans linearly from oldest to newest and compares the fingerprint by exact
		/// floating-point equality. It returns the first match, or null if there is none.
		/// </summary>
		private CacheEntry Find(Double key, Int32 origin, Int32 destination) {
			Int32 index, remaining;
			// The loop reads remaining entries starting at index and wraps to 0 at the end of the
			// array.
			CacheEntry[] entries = queue.GetArray(out index, out remaining);

			while (remaining-- > 0) {
				CacheEntry entry = entries[index];

				if (entry.profileKey == key && entry.originId == origin && entry.destinationId == destination)
					return entry;

				if (++index >= entries.Length)
					index = 0;
			}

			return null;
		}

		public Double LookupCost(RouteOptions options, Int32 origin, Int32 destination) {
			return GetCachedValue(options.ComputeFingerprint(), origin, destination);
		}

		/// <summary>
		/// A miss returns -1, so callers can tell it apart from a cached cost of zero or more.
		/// </summary>
		public Double GetCachedValue(Double fingerprint, Int32 origin, Int32 destination) {
			lock (queue) {
				CacheEntry entry = Find(fingerprint, origin, destination);
				return entry != null ? entry.cost : -1;
			}
		}

		public void Clear() {
			lock (queue) {
				queue.Clear();
			}
		}
	}

	/// <summary>
	/// Serializable record of one route leg or break: name, road code, start and length in
	/// kilometers, elapsed time, duration, shape and instruction.
	/// </summary>
	[Serializable]
	internal class RoadDescription {
		private string name;
		private UInt16 roadCode;
		private Double startKm;
		private Double lengthKm;
		private TimeSpan elapsed;
		private TimeSpan duration;
		private PointD[] shape;
		private string instruction;
		private RoadDescriptionType descriptionType;

		/* Obvious properties */

		public String Name {
			get { return name; }
			set { name = value; }
		}

		public UInt16 RoadCode {
			get { return roadCode; }
			set { roadCode = value; }
		}

		public Double StartKm {
			get { return startKm; }
			set { startKm = value; }
		}

		public Double LengthKm {
			get { return lengthKm; }
			set { lengthKm = value; }
		}

		public TimeSpan Elapsed {
			get { return elapsed; }
			set { elapsed = value; }
		}

		public TimeSpan Duration {
			get { return duration; }
			set { duration = value; }
		}

		public PointD[] Shape {
			get { return shape; }
			set { shape = value; }
		}

		public String Instruction {
			get { return instruction; }
			set { instruction = value; }
		}

		public RoadDescriptionType DescriptionType {
			get { return descriptionType; }
			set { descriptionType = value; }
		}

		public RoadDescription() { }
		//----------------------------------------------------------------------
		//	The constructor takes all relevant parameters
		//----------------------------------------------------------------------

		public RoadDescription(string name, UInt16 roadCode, Double lengthKm, TimeSpan duration, 
				  PointD[] shape, string instruction, Double startKm, 
				  TimeSpan elapsed, RoadDescriptionType type) {
			Name = name;
			RoadCode = roadCode;
			StartKm = startKm;
			Elapsed = elapsed;
			Shape = shape;
			Instruction = instruction;
			LengthKm = lengthKm;
			Duration = duration;
			DescriptionType = type;
		}

		//----------------------------------------------------------------------
		//	Converts the info to a string
		//----------------------------------------------------------------------

		public override string ToString() {
			// Both times are rounded to whole seconds before printing; for example, 83.6 seconds
			// prints as 00:01:24.
			TimeSpan roundedElapsed = TimeSpan.FromSeconds(Math.Round(Elapsed.TotalSeconds));
			TimeSpan roundedDuration = TimeSpan.FromSeconds(Math.Round(Duration.TotalSeconds));

			// Driver breaks print only the type and the two times. Other entries also print a
			// name, with a table string substituted when the name is null or equal to another
			// table string, followed by the road code.
			if (DescriptionType == RoadDescriptionType.DriverBreak)
				return DescriptionType.ToString() + StringTable.GetString235() + roundedElapsed.ToString() + StringTable.GetString236() + roundedDuration.ToString();
			else {
				return DescriptionType.ToString() + StringTable.GetString237() +
					(Name == null || Name == StringTable.GetString113() ? StringTable.GetString238() : Name) +
					StringTable.GetString239() + RoadCode + StringTable.GetString240() + roundedElapsed.ToString() + StringTable.GetString241() + roundedDuration.ToString();
			}
		}
	}
	#endregion
}
