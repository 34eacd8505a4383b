/*
 * Solves a fleet routing problem over the nodes in FleetCalculationOptions.Constraints, with node
 * 0 as the depot that each route starts and ends at. Run checks the cost or segment matrices and
 * derives search flags from the constraints. It swaps in penalty matrices for the Euclidean modes,
 * builds a start solution by greedy insertion, and hands it to one RouteSearch or to clones of it
 * queued as worker tasks. bestResult, the workers list and the workerResults slots are shared by
 * RunWorker, CollectBestResult, StoreWorkerResult and GetBestExcluding. Run's finally block
 * validates the best result, restores the matrices in options and releases the workers.
 */
using System;
using System.Collections.Generic;
using Resources;
using Routing;
using RenroRo.Shared;
using RenroRo.Tasks;
using RenroRo.FleetRoute;

namespace App.Routing
{
	/// <summary>
	/// A class representing a Fleet based routing problem solver.
	/// Initialize an instance of this class and set the necessary data,
	/// and then call the Run() method to solve the problem
	/// </summary>
	internal sealed class FleetSearch : ContourBase, System.IDisposable, RenroRo.Shared.IProgressProducer
	{
		/// <summary>
		/// Template search: its Parallelism backs WorkerCount, its Neighborhood backs Solution, and
		/// RunWorker clones it for each worker and adds their counters back into it.
		/// </summary>
		private global::Routing.RouteSearch search;
		/// <summary>
		/// Only used as a lock target in RunWorker, where it serializes cloning search and
		/// appending to workers.
		/// </summary>
		private int[] syncRoot = new int[] { 1, 2, 3 };

		/// <summary>
		/// Defaults to 50,000,000 and is read once per Run, when it is passed to
		/// ResultFlagTable.Initialize.
		/// </summary>
		private int costLimit;
		/// <summary>
		/// Clones created by RunWorker; Run recreates the list when it is null and sets it back to
		/// null in its finally block.
		/// </summary>
		private System.Collections.Generic.List<global::Routing.RouteSearch> workers;
		/// <summary>
		/// Shares indices with workers; Run allocates it only when more than one worker runs and
		/// the search is not time bounded.
		/// </summary>
		private RenroRo.FleetRoute.FleetResult[] workerResults;
		/******************************************************************
		 * Initializes a new instance of the FleetSearch class.
		 *******************************************************************/
		internal FleetSearch(FleetCalculationOptions calculationOptions)
		{
			options = calculationOptions;
			search = new global::Routing.RouteSearch(this, calculationOptions);
			bestResult = null;
			costLimit = 50000000;
			workers = new System.Collections.Generic.List<global::Routing.RouteSearch>();
			// Starts single-threaded; the other constructors raise the count through WorkerCount.
			search.Parallelism = 1;
		}
		internal FleetSearch(SingleInstanceGuard solution, int workerCount, FleetCalculationOptions calculationOptions)
			: this(calculationOptions)
		{
			// Solution is assigned first because its setter resets Parallelism to 1 on null;
			// WorkerCount then sets the requested count either way.
			Solution = solution;
			WorkerCount = workerCount;
		}
		internal FleetSearch(SingleInstanceGuard solution, int workerCount, FleetCalculationOptions calculationOptions, RenroRo.Shared.IRouteProgress progressReporter)
			: this(solution, workerCount, calculationOptions)
		{
			progress = progressReporter;
		}
		/// <summary>
		/// Makes Dispose(bool) act only on its first call.
		/// </summary>
		private bool disposed;
		/*******************************************************************
		 * Releases all resources owned by this instance.
		 ********************************************************************/
		private void Dispose(bool disposing)
		{
			// Dispose only drops the Solution reference, which through its setter also resets
			// Parallelism to 1.
			if (!disposed)
			{
				disposed = true;
				if (disposing)
				{
					Solution = null;
				}
			}
		}
		/// <summary>
		/// Used as the trace label when WorkerCount changes.
		/// </summary>
		private string name = StringTable.GetEntry758();
		public string Name
		{
			get { return name; }
			set { name = value; }
		}
		/// <summary>
		/// Gets or sets the number of worker threads used by the search.
		/// </summary>
		public int WorkerCount
		{
			// Run rejects values above 255 because the count is cast to byte for SolutionPool.
			get
			{
				return search.Parallelism;
			}
			set
			{
				Diagnostics2.Trace(Name, value, search.Parallelism, search.Neighborhood);
				search.Parallelism = value;
			}
		}
		/// <summary>
		/// Gets or sets the object supplying threads to the solver.
		/// </summary>
		public SingleInstanceGuard Solution
		{
			// Mapped onto search.Neighborhood; Run queues worker tasks through its Worker, and
			// falls back to one search when it or its Worker is null.
			get
			{
				return search.Neighborhood;
			}
			set
			{
				Diagnostics2.Trace(value);
				if (value == null)
					search.Parallelism = 1;
				search.Neighborhood = value;
			}
		}
		/******************************************************************
		 * Releases all resources owned by this instance.
		 ********************************************************************/
		public void Dispose()
		{
			Dispose(true);
			System.GC.SuppressFinalize(this);
		}
		/// <summary>
		/// Compared with RouteSearch.CompareFull, where -1 means the first argument ranks better;
		/// updated by ReportProgress and CollectBestResult.
		/// </summary>
		private RenroRo.FleetRoute.FleetResult bestResult;
		public RenroRo.FleetRoute.FleetResult BestResult
		{
			// Returns a fresh copy with Cache cleared, so callers never hold the internal
			// instance.
			get { return CloneForOutput(bestResult, null); }
		}
		internal FleetCalculationOptions Problem
		{
			get { return options; }
		}
		/// <summary>
		/// Changes made after Run has started do not reach the ResultFlagTable of that run.
		/// </summary>
		public int CostLimit
		{
			get { return costLimit; }
			set { costLimit = value; }
		}
		public int RouteCount
		{
			// These counters are read from search; Run zeroes SwapCount and MergeCount before
			// solving and RunWorker adds each worker's values into them.
			get { return search.MergeCount; }
		}
		public int MoveCount
		{
			get { return search.SwapCount; }
		}
		public int SwapCount
		{
			get { return search.CreatedResults; }
		}
		public int RepairCount
		{
			get { return search.RecycledResults; }
		}
		private RenroRo.Shared.IRouteProgress progress;
		public RenroRo.Shared.IRouteProgress ProgressReporter
		{
			get { return progress; }
			set { progress = value; }
		}
		/*******************************************************************
		 * Gets or sets a message describing the last error found while
		 * validating a result.
		 ********************************************************************/
		private string lastError;
		public string LastError
		{
			get { return lastError; }
			set { lastError = value; }
		}
		private string statusMessage;
		public string StatusMessage
		{
			get { return statusMessage; }
			set { statusMessage = value; }
		}
		internal static System.TimeSpan EstimateDuration(int nodeCount)
		{
			// Grows as nodeCount to the power 1.6 divided by 200 seconds; 100 nodes give about
			// 1585 / 200, roughly 7.9 seconds, and 1000 nodes about 315 seconds.
			return System.TimeSpan.FromSeconds(System.Math.Pow(nodeCount, 1.6) / 200.0);
		}
		internal double ProgressInterval
		{
			get
			{
				// Without a reporter a huge interval is returned, so the progress interval never
				// elapses.
				if (progress != null)
					return progress.ProgressFrequency;
				return 1e100;
			}
		}
		/// <summary>
		/// Matrices from before the penalty was applied; ValidateResult reads them in preference to
		/// options, and Run's finally puts them back into options.
		/// </summary>
		private double[][] originalCosts;
		private Coordinate[][] originalSegments;
		private FleetCalculationOptions options;
		internal void ReportProgress(RenroRo.FleetRoute.FleetResult result, double progressValue, bool final, ObjectPool<RenroRo.FleetRoute.FleetResult> pool)
		{
			// Returns before comparing anything when no reporter is set, so bestResult is then not
			// updated here; CollectBestResult fills it from the workers instead.
			if (progress == null)
				return;
			bool improved = false;
			if (result != null)
			{
				if (bestResult == null || global::Routing.RouteSearch.CompareFull(result, bestResult) == -1)
				{
					// The result is kept by reference; a copy is made only for the event.
					bestResult = result;
					improved = true;
				}
			}
			// The single | evaluates both flags; an event is raised for the final call, for an
			// improvement, or when the reporter says the interval has elapsed.
			if (final | improved || progress.ReadyForNewProgress(progressValue))
			{
				RenroRo.FleetRoute.FleetResult snapshot = CloneForOutput(bestResult, pool);
				progress.RaiseEvent(this, StringTable.GetEntry759(), progressValue, final, snapshot);
			}
		}
		/// <summary>
		/// Returns false when there is no cost matrix (as in the 3D segment mode) or when
		/// time-window penalties are on; otherwise compares every pair, so [[0,5],[4,0]] gives
		/// false because 5 differs from 4.
		/// </summary>
		private bool IsSymmetric()
		{
			int i;
			int j;
			double[][] matrix = options.CostMatrix;
			if (matrix == null)
			{
				return false;
			}
			if (search.penaltyEnabled)
			{
				return false;
			}
			for (i = 0; i < options.Constraints.Length; i++)
			{
				for (j = 0; j < options.Constraints.Length; j++)
				{
					if (matrix[i][j] != matrix[j][i])
					{
						return false;
					}
				}
			}
			return true;
		}
		/// <summary>
		/// Worker task body: cloning is serialized, Solve runs outside any lock, and counters are
		/// folded into search afterwards; the boxed return is the total cost, or -1 when Solve
		/// found nothing.
		/// </summary>
		private object RunWorker(object state)
		{
			ParallelTaskArg arg = (ParallelTaskArg)state;
			global::Routing.RouteSearch worker;
			RenroRo.FleetRoute.FleetResult result;
			lock (syncRoot)
			{
				worker = search.Clone();
				// Per-worker settings from ParallelTaskArg override what the clone copied from
				// search.
				worker.CollectHistory = arg.UseReordering;
				worker.ForceFeasible = arg.UseDepotSwap;
				worker.SearchDepth = arg.Seed;
				worker.Generation = arg.WorkerIndex;
				workers.Add(worker);
			}
			result = worker.Solve(arg.Result);
			// Several workers can finish at once, and the += updates are not atomic, so they are
			// serialized on search.
			lock (search)
			{
				search.SwapCount = search.SwapCount + worker.SwapCount;
				search.MergeCount = search.MergeCount + worker.MergeCount;
				search.ResultPool.MissCount += worker.ResultPool.MissCount;
				search.ResultPool.HitCount += worker.ResultPool.HitCount;
			}
			return result == null ? -1 : result.TotalCost;
		}
		/// <summary>
		/// Runs after all tasks have been waited on; each improving worker result is cloned rather
		/// than kept by reference, because Run releases every worker afterwards.
		/// </summary>
		private RenroRo.FleetRoute.FleetResult CollectBestResult()
		{
			if (workers != null)
			{
				foreach (global::Routing.RouteSearch worker in workers)
				{
					if (worker != null)
					{
						RenroRo.FleetRoute.FleetResult found = worker.BestResult;
						if (found != null)
						{
							if (bestResult == null || global::Routing.RouteSearch.CompareFull(found, bestResult) == -1)
							{
								bestResult = found.CloneResult(null, true);
							}
						}
					}
				}
			}
			return bestResult;
		}
		/// <summary>
		/// Returns a clone of the best result stored for workers that are still running, other than
		/// excluded, or null when there is none; relies on workerResults sharing indices with
		/// workers.
		/// </summary>
		internal RenroRo.FleetRoute.FleetResult GetBestExcluding(global::Routing.RouteSearch excluded)
		{
			RenroRo.FleetRoute.FleetResult best = null;
			if (workers != null)
			{
				for (int w = 0; w < workers.Count; w++)
				{
					if (workers[w] != null
						&& workers[w] != excluded
						&& workers[w].IsRunning)
					{
						RenroRo.FleetRoute.FleetResult candidate = workerResults[w];
						if (candidate != null)
						{
							if (best == null || global::Routing.RouteSearch.CompareFull(candidate, best) == -1)
							{
								best = candidate.CloneResult(null, true);
							}
						}
					}
				}
			}
			return best;
		}
		/// <summary>
		/// The previous clone in the worker's slot goes back to that worker's pool before a new
		/// pooled clone is stored, so the caller keeps its own result; a null result clears the
		/// slot.
		/// </summary>
		internal void StoreWorkerResult(RenroRo.FleetRoute.FleetResult result, global::Routing.RouteSearch worker)
		{
			if (workers != null)
			{
				for (int w = 0; w < workers.Count; w++)
				{
					if (workers[w] == worker)
					{
						if (workerResults[w] != null)
						{
							worker.ResultPool.Return(ref workerResults[w]);
						}
						workerResults[w] = result == null ? null : result.CloneResult(worker.ResultPool, true);
					}
				}
			}
		}
		/// <summary>
		/// Counts workers whose IsRunning is set; returns 0 when the list has been dropped after
		/// Run.
		/// </summary>
		internal int CountActiveWorkers()
		{
				int count = 0;
				if (workers != null)
				{
					for (int w = 0; w < workers.Count; w++)
					{
						if (workers[w] != null && workers[w].IsRunning)
						{
							count++;
						}
					}
				}
				return count;
		}
		/// <summary>
		/// Null-safe; the copy has Cache cleared so output carries none of the search cache.
		/// </summary>
		private RenroRo.FleetRoute.FleetResult CloneForOutput(RenroRo.FleetRoute.FleetResult result, ObjectPool<RenroRo.FleetRoute.FleetResult> pool)
		{
			if (result == null)
				return null;
			RenroRo.FleetRoute.FleetResult copy = result.CloneResult(pool, false);
			copy.Cache = null;
			return copy;
		}
		/// <summary>
		/// Run clears StopRequested on search before solving, so a Cancel issued before Run has no
		/// lasting effect.
		/// </summary>
		public void Cancel()
		{
			search.StopRequested = true;
			if (workers != null)
			{
				foreach (global::Routing.RouteSearch worker in workers)
				{
					if (worker != null)
					{
						worker.StopRequested = true;
					}
				}
			}
		}
		/// <summary>
		/// Records the message and returns false so each check can end with return Fail(...).
		/// </summary>
		private bool Fail(string message)
		{
			lastError = message;
			return false;
		}
		/// <summary>
		/// Checks, route by route: start and end at depot 0, at least three nodes, no depot in
		/// between, no customer seen twice, recomputed leg costs equal to the route's own cost, and
		/// ValidateRoute. Then the summed costs must match the total, the depot must be counted
		/// twice per route and every other node exactly once. Two routes [0,3,1,0] and [0,2,0] give
		/// visits 4,1,1,1.
		/// </summary>
		public bool ValidateResult(RenroRo.FleetRoute.FleetResult result, bool checkCost)
		{
			if (!result.IsWithinTimeWindows && !options.AllowOvertime)
			{
				return Fail(StringTable.GetEntry760());
			}
			// Indexed by node number, so every node value in a route must be below the constraint
			// count.
			int[] visits = new int[options.Constraints.Length];
			double expectedTotal = 0;
			RenroRo.FleetRoute.FleetRoute[] routes = result.Routes;
			for (int r = 0; r < result.NrRoutes; r++)
			{
				int count = routes[r].NodeCount;
				if (routes[r].Nodes[0] != 0)
				{
					return Fail(StringTable.GetEntry761());
				}
				if (count < 3)
				{
					return Fail(StringTable.GetEntry762());
				}
				if (routes[r].Nodes[count - 1] != 0)
				{
					return Fail(StringTable.GetEntry763());
				}
				for (int p = 1; p < count - 1; p++)
				{
					if (routes[r].Nodes[p] == 0)
					{
						return Fail(StringTable.GetEntry764());
					}
				}
				double routeCost = 0;
				for (int p = 0; p < count; p++)
				{
					short node = routes[r].Nodes[p];
					// The depot is excluded so it can be counted at both ends of every route.
					if (node != 0 && visits[node] != 0)
					{
						return Fail(StringTable.GetEntry765());
					}
					visits[node]++;
					if (p < count - 1)
					{
						short next = routes[r].Nodes[p + 1];
						// After Run the copies are dropped and options holds the caller's matrices again.
						double leg = options.Solver == ComputeMode.Euclidean3DCost
							? (originalSegments ?? options.SegmentMatrix)[node][next].X
							: (originalCosts ?? options.CostMatrix)[node][next];
						// When options.ReportProgress is set, each leg is passed through
						// ScaleByCompartment before it is summed.
						if (options.ReportProgress)
						{
							result.Routes[r].ScaleByCompartment(options, ref leg);
						}
						// The destination's service time is added per leg, so the closing leg adds
						// the depot's service time.
						routeCost += leg + options.Constraints[next].ServiceTime;
					}
				}
				expectedTotal += routeCost;
				// MyMath.Diff is called with argument 2 to compare the recomputed cost with
				// ComputeCostByOption using NoCost.
				if (RenroRo.Shared.MyMath.Diff(routeCost, routes[r].ComputeCostByOption(options, RenroRo.Shared.TimeWindowCostOptions.NoCost), 2))
				{
					routes[r].ComputeCostByOption(options, RenroRo.Shared.TimeWindowCostOptions.NoCost);
					return Fail(StringTable.GetEntry766() + routeCost.ToString() + StringTable.GetEntry767()
						+ routes[r].ComputeCostByOption(options, RenroRo.Shared.TimeWindowCostOptions.NoCost).ToString());
				}
				// GetMaxCostLimit is added only after the per-route comparison, so it counts
				// toward the total check but not the route check.
				expectedTotal += routes[r].GetMaxCostLimit(options);
				string routeError = routes[r].ValidateRoute(options, checkCost);
				if (routeError != null)
				{
					return Fail(StringTable.GetEntry768() + routeError);
				}
			}
			// The total with BasicCost must match the sum of route costs plus their cost limits.
			double total = result.GetTotalCost(RenroRo.Shared.TimeWindowCostOptions.BasicCost, true);
			if (RenroRo.Shared.MyMath.Diff(expectedTotal, total, 2))
			{
				return Fail(StringTable.GetEntry769());
			}
			for (int node = 0; node < visits.Length; node++)
			{
				if (node == 0)
				{
					if (visits[node] != result.NrRoutes * 2)
					{
						return Fail(StringTable.GetEntry770());
					}
				}
				else if (visits[node] != 1)
				{
					return Fail(StringTable.GetEntry771());
				}
			}
			return true;
		}
		/// <summary>
		/// Creates a route holding only the depot twice, at positions 0 and 1; the route index
		/// doubles as the vehicle index when a vehicle with that index exists.
		/// </summary>
		private void InitializeEmptyRoute(RenroRo.FleetRoute.FleetResult result, ref RenroRo.FleetRoute.FleetRoute route, short vehicle)
		{
			route = new RenroRo.FleetRoute.FleetRoute(options);
			if (options.Vehicles != null && options.Vehicles.Length > vehicle)
			{
				route.StopIndex = vehicle;
			}
			route.AddNode(result, (short)-1, (short)0, 0);
			route.AddNode(result, (short)-1, (short)0, 1);
		}
		/// <summary>
		/// With preferNewRoute, only routes that IsTrivial reports are tried, empty ones being set
		/// up first, and the one with the highest GetNodeWeightFactor that passes the cargo and
		/// validity checks gets the node at position 1. Otherwise this is a cheapest insertion over
		/// the non-trivial routes, trying each position on a clone. It returns false when nothing
		/// fits and leaves the routes unchanged.
		/// </summary>
		private bool TryInsertNode(RenroRo.FleetRoute.FleetResult result, RenroRo.FleetRoute.FleetRoute[] routes, short node, bool checkCost, bool preferNewRoute)
		{
			RenroRo.FleetRoute.FleetRoute trial;
			if (preferNewRoute)
			{
				double bestFactor = double.MinValue;
				short bestRoute = -1;
				for (short r = 0; r < routes.Length; r++)
				{
					if (!routes[r].IsTrivial(options))
					{
						continue;
					}
					if (routes[r].NodeCount == 0)
					{
						InitializeEmptyRoute(result, ref routes[r], r);
					}
					double factor = routes[r].GetNodeWeightFactor(options, node);
					if (factor > bestFactor
						&& routes[r].CanAllowCargo(options, null, node, true, true, RenroRo.FleetRoute.FleetRoute.CargoAllowedOperations.NodeAddCheck, (short)1))
					{
						trial = routes[r].Clone();
						trial.AddNode(result, (short)-1, node, 1);
						if (trial.IsValidExceptCost(options, checkCost))
						{
							bestFactor = factor;
							bestRoute = r;
							if (options.Vehicles == null || options.Vehicles.Length < r)
							{
								break;
							}
						}
					}
				}
				if (bestRoute == -1)
				{
					return false;
				}
				routes[bestRoute].AddNode(result, (short)-1, node, 1);
				return true;
			}
			int bestIndex = -1;
			int bestPosition = -1;
			double bestCost = double.MaxValue;
			for (int r = 0; r < routes.Length; r++)
			{
				if (routes[r].IsTrivial(options))
				{
					continue;
				}
				// Positions run from 1 to NrNodes - 1, so both depot ends stay in place; with
				// NrNodes of 3 the tries are positions 1 and 2.
				for (int position = 1; position <= routes[r].NrNodes - 1; position++)
				{
					if (!routes[r].CanAllowCargo(options, null, node, true, true, RenroRo.FleetRoute.FleetRoute.CargoAllowedOperations.NodeAddCheck, (short)position))
					{
						continue;
					}
					trial = routes[r].Clone();
					trial.AddNode(result, (short)-1, node, position);
					// This path always passes true to IsValidExceptCost, whatever checkCost is.
					if (trial.IsValidExceptCost(options, true))
					{
						double cost = trial.ComputeTotalCost(options);
						if (cost < bestCost)
						{
							bestCost = cost;
							bestIndex = r;
							bestPosition = position;
						}
					}
				}
			}
			if (bestIndex == -1)
			{
				return false;
			}
			routes[bestIndex].AddNode(result, (short)-1, node, bestPosition);
			return true;
		}
		/// <summary>
		/// Walks nodes 1 to n-1, in order when given (order[i-1], so order needs n-1 entries),
		/// skipping assigned ones. Each node is tried with cost checks first and without them
		/// second. Failures do not stop the walk, so as many nodes as possible get placed; the
		/// result is true only if all were placed.
		/// </summary>
		private bool InsertAll(RenroRo.FleetRoute.FleetResult result, System.Collections.Generic.List<short> order, RenroRo.FleetRoute.FleetRoute[] routes, bool preferNewRoute, bool[] assigned)
		{
			bool missing = false;
			for (short i = 1; i < options.Constraints.Length; i++)
			{
				short node = order == null ? i : order[i - 1];
				if (assigned[node])
				{
					continue;
				}
				if (TryInsertNode(result, routes, node, true, preferNewRoute)
					|| TryInsertNode(result, routes, node, false, preferNewRoute))
				{
					assigned[node] = true;
				}
				else
				{
					missing = true;
				}
			}
			return !missing;
		}
		/// <summary>
		/// The first pass opens trivial routes per node; the second, run only if the first left
		/// gaps, inserts the leftovers into existing routes. Returns the node ids still unassigned,
		/// or an empty list.
		/// </summary>
		private System.Collections.Generic.List<short> BuildRoutes(RenroRo.FleetRoute.FleetResult result, System.Collections.Generic.List<short> order, RenroRo.FleetRoute.FleetRoute[] routes, bool[] assigned)
		{
			System.Collections.Generic.List<short> unassigned = new System.Collections.Generic.List<short>();
			if (!InsertAll(result, order, routes, true, assigned) && !InsertAll(result, order, routes, false, assigned))
			{
				for (short i = 1; i < options.Constraints.Length; i++)
				{
					if (!assigned[i])
					{
						unassigned.Add(i);
					}
				}
			}
			return unassigned;
		}
		/// <summary>
		/// Yields a permutation of all nodes: the given failed nodes first, then the assigned ones,
		/// and only the tail is shuffled by n seeded swaps, so failed nodes keep the front. With
		/// first [3] and nodes 1, 2, 4 assigned, order is [3,1,2,4] and only indices 1 to 3 swap.
		/// The same seed gives the same order.
		/// </summary>
		private System.Collections.Generic.List<short> ShuffleOrder(System.Collections.Generic.List<short> first, bool[] assigned, int seed)
		{
			System.Collections.Generic.List<short> order = new System.Collections.Generic.List<short>();
			if (first != null)
			{
				order.AddRange(first);
			}
			for (short i = 1; i < options.Constraints.Length; i++)
			{
				if (first == null || assigned[i])
				{
					order.Add(i);
				}
			}
			System.Random random = new System.Random(seed);
			int start = first == null ? 0 : first.Count;
			for (int k = 0; k < options.Constraints.Length; k++)
			{
				// Next has an exclusive upper bound, so x and y stay within start to order.Count -
				// 1.
				int x = random.Next(start, order.Count);
				int y = random.Next(start, order.Count);
				if (x != y)
				{
					short swap = order[x];
					order[x] = order[y];
					order[y] = swap;
				}
			}
			return order;
		}
		/// <summary>
		/// Like ShuffleOrder without the swaps: failed nodes first, then the assigned nodes in
		/// index order.
		/// </summary>
		private System.Collections.Generic.List<short> MergeOrder(System.Collections.Generic.List<short> first, bool[] assigned)
		{
			System.Collections.Generic.List<short> order = new System.Collections.Generic.List<short>();
			if (first != null)
			{
				order.AddRange(first);
			}
			for (short i = 1; i < options.Constraints.Length; i++)
			{
				if (first == null || assigned[i])
				{
					order.Add(i);
				}
			}
			return order;
		}
		/// <summary>
		/// Sorts ascending by endpoint count, with null counted as 10000 so nodes without endpoints
		/// go last; List.Sort is not stable, so ties may reorder.
		/// </summary>
		private int CompareByEndpoints(short first, short second)
		{
			ConstraintRule[] rules = options.Constraints;
			RouteCandidate left = rules[first].Candidate;
			RouteCandidate right = rules[second].Candidate;
			int leftCount = left.Endpoints == null ? 10000 : left.Endpoints.Length;
			int rightCount = right.Endpoints == null ? 10000 : right.Endpoints.Length;
			if (leftCount < rightCount)
			{
				return -1;
			}
			if (leftCount > rightCount)
			{
				return 1;
			}
			return 0;
		}
		/// <summary>
		/// Size is the product of distance, weight and order, each scaled by its maximum and
		/// skipped when not positive; larger sizes sort first. Distance 50 of 100 and order 2 of 4
		/// with no weight give 0.25; a node with all three at zero gets 1. Needs the maxima set by
		/// OrderBySize.
		/// </summary>
		private int CompareBySize(short first, short second)
		{
			ConstraintRule[] rules = options.Constraints;
			RouteCandidate left = rules[first].Candidate;
			RouteCandidate right = rules[second].Candidate;
			double leftSize = 1;
			if (left.distance > 0)
			{
				leftSize *= left.distance / maxDistance;
			}
			if (left.weight > 0)
			{
				leftSize *= left.weight / maxWeight;
			}
			if (left.order > 0)
			{
				leftSize *= left.order / maxOrder;
			}
			double rightSize = 1;
			if (right.distance > 0)
			{
				rightSize *= right.distance / maxDistance;
			}
			if (right.weight > 0)
			{
				rightSize *= right.weight / maxWeight;
			}
			if (right.order > 0)
			{
				rightSize *= right.order / maxOrder;
			}
			if (leftSize > rightSize)
			{
				return -1;
			}
			if (leftSize < rightSize)
			{
				return 1;
			}
			return 0;
		}
		/// <summary>
		/// Running maxima for CompareBySize, raised by OrderBySize and not lowered anywhere here.
		/// </summary>
		private double maxDistance, maxWeight, maxOrder;
		/// <summary>
		/// The maxima are gathered in the same loop that lists the nodes, so they are ready before
		/// Sort calls CompareBySize.
		/// </summary>
		private System.Collections.Generic.List<short> OrderBySize()
		{
			System.Collections.Generic.List<short> order = new System.Collections.Generic.List<short>(options.Constraints.Length);
			for (short i = 1; i < options.Constraints.Length; i++)
			{
				order.Add(i);
				RouteCandidate candidate = options.Constraints[i].Candidate;
				if (candidate.distance > maxDistance)
				{
					maxDistance = candidate.distance;
				}
				if (candidate.weight > maxWeight)
				{
					maxWeight = candidate.weight;
				}
				if (candidate.order > maxOrder)
				{
					maxOrder = candidate.order;
				}
			}
			order.Sort(CompareBySize);
			return order;
		}
		private System.Collections.Generic.List<short> OrderByEndpoints()
		{
			System.Collections.Generic.List<short> order = new System.Collections.Generic.List<short>(options.Constraints.Length);
			for (short i = 1; i < options.Constraints.Length; i++)
			{
				order.Add(i);
			}
			order.Sort(CompareByEndpoints);
			return order;
		}

		/// <summary>
		/// NodeCount 0 lets TryInsertNode set the route up again through InitializeEmptyRoute; the
		/// assignment flags are cleared so every node is inserted anew.
		/// </summary>
		private void ResetRoutes(RenroRo.FleetRoute.FleetRoute[] routes, bool[] assigned)
		{
			for (int i = 0; i < routes.Length; i++)
			{
				routes[i].NodeCount = 0; routes[i].Cost = -1;
			}
			for (int i = 0; i < assigned.Length; i++)
			{
				assigned[i] = false;
			}
		}
		/// <summary>
		/// Up to twelve builds: the provider's order, then failed nodes first, then ten shuffles.
		/// The route array allows one route per customer or per vehicle, whichever is more; 20
		/// constraints and 3 vehicles give 19 routes.
		/// </summary>
		private bool TryBuild(RenroRo.FleetRoute.FleetResult result, int seed, out RenroRo.FleetRoute.FleetRoute[] routes, out bool[] assigned, RouteOrderProvider orderProvider)
		{
			int routeCount = System.Math.Max(options.Constraints.Length - 1, options.Vehicles == null ? 0 : options.Vehicles.Length);
			routes = new RenroRo.FleetRoute.FleetRoute[routeCount];
			assigned = new bool[options.Constraints.Length];
			System.Collections.Generic.List<short> order = orderProvider();
			System.Collections.Generic.List<short> unassigned = BuildRoutes(result, order, routes, assigned);
			if (unassigned.Count > 0)
			{
				unassigned = MergeOrder(unassigned, assigned);
				ResetRoutes(routes, assigned);
				unassigned = BuildRoutes(result, unassigned, routes, assigned);
				if (unassigned.Count > 0)
				{
					int attempts = 10;
					while (attempts-- > 0)
					{
						// attempts counts 9 down to 0 after the decrement, so with seed 123 the
						// shuffle seeds run 133 down to 124; each shuffle uses the assignment left
						// by the previous build.
						order = ShuffleOrder(unassigned, assigned, attempts + seed + 1);
						ResetRoutes(routes, assigned);
						unassigned = BuildRoutes(result, order, routes, assigned);
						if (unassigned.Count == 0)
						{
							return true;
						}
					}
					return false;
				}
				return true;
			}
			return true;
		}
		/// <summary>
		/// Tries the size order and then the endpoint order; if both fail it lists the unplaced
		/// nodes in StatusMessage and returns null. Otherwise it keeps the used routes and moves
		/// heavy routes without a vehicle onto lightly loaded vehicle routes. It throws if the
		/// outcome breaks time windows without overtime or holds an invalid route.
		/// </summary>
		private RenroRo.FleetRoute.FleetResult BuildInitialSolution(ResultFlagTable table, int seed)
		{
			RenroRo.FleetRoute.FleetResult result = new RenroRo.FleetRoute.FleetResult(options, table == null ? 0 : table.GetCapacity());
			RenroRo.FleetRoute.FleetRoute[] routes; bool[] assigned;
			if (!TryBuild(result, seed, out routes, out assigned, OrderBySize) && !TryBuild(result, seed, out routes, out assigned, OrderByEndpoints))
			{
				string missing = StringTable.GetString113();
				for (int i = 1; i < options.Constraints.Length; i++)
				{
					if (!assigned[i])
					{
						// While nothing has been appended, the prefix is the entry the text
						// started with; later labels get CachedString575 in front. A node's label
						// is item i-1 of EquipmentKind, or that index as a number.
						missing += (missing == StringTable.GetString113() ? StringTable.GetString113() : StringTable.CachedString575()) +
							(options.EquipmentKind.GetItems()[i - 1].GetLabel() != null ? options.EquipmentKind.GetItems()[i - 1].GetLabel() : (i - 1).ToString());
					}
				}
				this.StatusMessage = StringTable.GetEntry772() + missing + StringTable.GetEntry773();
				return null;
			}
			System.Collections.Generic.List<RenroRo.FleetRoute.FleetRoute> used = new System.Collections.Generic.List<RenroRo.FleetRoute.FleetRoute>(routes.Length);
			for (int i = 0; i < routes.Length; i++)
			{
				if (!routes[i].IsTrivial(options))
				{
					used.Add(routes[i]);
				}
			}
			result.Routes = used.ToArray();
			result.Refresh(true);
			double previousRatio = -1;
			double ratio = -1;
			bool[] visited = new bool[result.Routes.Length];
			// Each pass takes the heaviest unvisited route without a vehicle; the loop ends when
			// none is left, when its ratio is below 0.5, or when the ratio repeats the previous
			// pass.
			do
			{
				short heaviest = FindHeaviestRoute(result, visited);
				if (heaviest < 0)
				{
					break;
				}
				visited[heaviest] = true;
				previousRatio = ratio;
				ratio = result.Routes[heaviest].GetLoadRatio(options);
				if (ratio < 0.5)
				{
					break;
				}
				for (short other = 0; other < result.Routes.Length; other++)
				{
					// Swaps with the first route bound to a vehicle whose load ratio is below
					// 0.499 and that CanSwapRoutes accepts.
					if (result.Routes[other].StopIndex >= 0
						&& result.Routes[other].GetLoadRatio(options) < 0.499
						&& result.CanSwapRoutes(other, heaviest, true))
					{
						result.SwapRoutes(other, heaviest);
						break;
					}
				}
			} while (previousRatio != ratio);
			result.Refresh();
			if (!options.AllowOvertime && !result.IsWithinTimeWindows)
			{
				throw new RenroRo.Shared.InternalErrorRouteException(StringTable.GetEntry774());
			}
			for (int i = 0; i < result.Routes.Length; i++)
			{
				if (!result.Routes[i].IsValidExceptCost(options, false))
				{
					throw new RenroRo.Shared.InternalErrorRouteException(StringTable.GetEntry775() + i + StringTable.GetEntry776());
				}
			}
			return result;
		}
		/// <summary>
		/// Only routes with a negative StopIndex, which have no vehicle, are considered; starting
		/// at -1 lets a ratio of 0 win, and -1 is returned when none remain.
		/// </summary>
		private short FindHeaviestRoute(RenroRo.FleetRoute.FleetResult result, bool[] visited)
		{
			double highest = -1;
			short heaviest = -1;
			RenroRo.FleetRoute.FleetRoute[] routes = result.Routes;
			for (short i = 0; i < routes.Length; i++)
			{
				if (routes[i].StopIndex < 0 && !visited[i])
				{
					double ratio = routes[i].GetLoadRatio(options);
					if (ratio > highest)
					{
						highest = ratio;
						heaviest = i;
					}
				}
			}
			return heaviest;
		}
		/// <summary>
		/// Runs only for the Euclidean and matrix cost modes and when every vehicle has a profile
		/// with a positive cost per distance or per hour. The vehicles not yet used form a free
		/// list; each vehicle-bound route tries every free vehicle and takes the cheapest one that
		/// is still valid, handing its old vehicle back to the list.
		/// </summary>
		internal void OptimizeDepotAssignment(RenroRo.FleetRoute.FleetResult result)
		{
			if (result != null && options.Vehicles != null)
			{
				if (options.Solver == ComputeMode.EuclideanCost || options.Solver == ComputeMode.MatrixCost)
				{
					bool allPriced = true;
					foreach (RouteSegment vehicle in options.Vehicles)
					{
						if (vehicle.Profile == null || (vehicle.Profile.GetCostPerDistance() <= 0 && vehicle.Profile.GetCostPerHour() <= 0))
							allPriced = false;
					}
					if (allPriced)
					{
						System.Collections.Generic.List<RouteSegment> free = new System.Collections.Generic.List<RouteSegment>(options.Vehicles);
						foreach (RenroRo.FleetRoute.FleetRoute route in result.Routes)
						{
							if (route.StopIndex >= 0)
							{
								foreach (RouteSegment vehicle in free)
								{
									// Vehicles are matched by reference, not by value.
									if (vehicle == options.Vehicles[route.StopIndex])
									{
										free.Remove(vehicle);
										break;
									}
								}
							}
						}
						for (int r = 0; r < result.NrRoutes; r++)
						{
							if (result.Routes[r].StopIndex >= 0)
							{
								double bestCost = result.Routes[r].GetTotalCost(options);
								short bestVehicle = -1;
								foreach (RouteSegment vehicle in free)
								{
									short current = result.Routes[r].StopIndex;
									short index = -1;
									for (int v = 0; v < options.Vehicles.Length; v++)
									{
										if (options.Vehicles[v] == vehicle)
										{
											index = (short)v;
											break;
										}
									}
									if (index >= 0)
									{
										result.Routes[r].StopIndex = index;
										double cost = result.Routes[r].GetTotalCost(options);
										if (cost < bestCost && result.Routes[r].IsValidExceptCost(options, true))
										{
											bestCost = cost;
											bestVehicle = index;
										}
									}
									// StopIndex is put back after every trial, so only the final
									// choice below changes the route.
									result.Routes[r].StopIndex = current;
								}
								if (bestVehicle != -1)
								{
									free.Add(options.Vehicles[result.Routes[r].StopIndex]);
									free.Remove(options.Vehicles[bestVehicle]);
									result.Routes[r].StopIndex = bestVehicle;
								}
							}
						}
					}
				}
			}
		}
		/// <summary>
		/// Validates input and returns a validated copy of the best solution, or null with
		/// StatusMessage set. Several options fields are rewritten here and not restored:
		/// TimeWindowCost, UseTimeWindows, AllowOvertime, ValidateInput and IndexMatrix.
		/// </summary>
		public RenroRo.FleetRoute.FleetResult Run()
		{
			if (search == null)
			{
				throw new RenroRo.Shared.InternalErrorRouteException(StringTable.GetEntry777());
			}
			if (options == null)
			{
				throw new RenroRo.Shared.InvalidArgumentRouteException(StringTable.GetEntry778());
			}
			if (options.Constraints == null || options.Constraints.Length == 0)
			{
				throw new RenroRo.Shared.InvalidOperationRouteException(StringTable.GetEntry779());
			}
			double[][] costs = options.CostMatrix;
			Coordinate[][] segments = options.SegmentMatrix;
			if (options.Solver == ComputeMode.Euclidean3DCost)
			{
				if (segments == null)
				{
					throw new RenroRo.Shared.InvalidOperationRouteException(StringTable.GetEntry780());
				}
				if (segments.Length != options.Constraints.Length)
				{
					throw new RenroRo.Shared.InvalidArgumentRouteException(StringTable.GetEntry781());
				}
			}
			else
			{
				if (costs == null)
				{
					throw new RenroRo.Shared.InvalidOperationRouteException(StringTable.GetEntry780());
				}
				if (costs.Length != options.Constraints.Length)
				{
					throw new RenroRo.Shared.InvalidArgumentRouteException(StringTable.GetEntry781());
				}
			}
			// WorkerCount is later cast to byte for SolutionPool.
			if (WorkerCount > 255)
			{
				throw new RenroRo.Shared.InvalidArgumentRouteException(StringTable.GetEntry782());
			}
			// At least the depot and one customer are needed.
			if (options.Constraints.Length < 2)
			{
				throw new RenroRo.Shared.InvalidOperationRouteException(StringTable.GetEntry783());
			}
			lastError = null;
			search.penaltyEnabled = false; search.keepBestOnly = false;
			short i;
			// Sets each Index and turns on penalties if any node has a time window, and
			// keepBestOnly if any node has a service time.
			for (i = 0; i < options.Constraints.Length; i++)
			{
				options.Constraints[i].Index = i;
				if (options.Constraints[i].HasTimeWindow())
				{
					search.penaltyEnabled = true;
				}
				if (options.Constraints[i].ServiceTime > 0)
				{
					search.keepBestOnly = true;
				}
			}
			search.useExactDistances = options.Vehicles != null && options.Vehicles.Length != 0;
			// Allowing return to the depot turns penalties off and forces BasicCost.
			if (options.AllowReturnToDepot)
			{
				search.penaltyEnabled = false;
				options.TimeWindowCost = RenroRo.Shared.TimeWindowCostOptions.BasicCost;
			}
			if (search.penaltyEnabled && options.TimeWindowCost == RenroRo.Shared.TimeWindowCostOptions.NoCost)
			{
				options.TimeWindowCost = RenroRo.Shared.TimeWindowCostOptions.TotalCost;
			}
			// Without time windows, UseTimeWindows and AllowOvertime are cleared.
			if (!search.penaltyEnabled)
			{
				options.UseTimeWindows = false;
				options.AllowOvertime = false;
			}
			if (options.Constraints[0].HasTimeWindow())
			{
				throw new RenroRo.Shared.InvalidOperationRouteException(StringTable.GetEntry784());
			}
			int node;
			// Every row must match the node count, off-diagonal entries must not be negative (for
			// segments, both X and Y), and a ready time may not come after the due time.
			for (node = 0; node < options.Constraints.Length; node++)
			{
				if (options.Solver == ComputeMode.Euclidean3DCost)
				{
					if (segments[node].Length != options.Constraints.Length)
					{
						throw new RenroRo.Shared.InvalidArgumentRouteException(StringTable.GetEntry781());
					}
					for (int k = 0; k < options.Constraints.Length; k++)
					{
						if (node != k)
						{
							if (segments[node][k].Y < 0 || segments[node][k].X < 0)
							{
								throw new RenroRo.Shared.InvalidArgumentRouteException(StringTable.GetEntry785());
							}
						}
					}
				}
				else
				{
					if (costs[node].Length != options.Constraints.Length)
					{
						throw new RenroRo.Shared.InvalidArgumentRouteException(StringTable.GetEntry781());
					}
					for (int k = 0; k < options.Constraints.Length; k++)
					{
						if (node != k && costs[node][k] < 0)
						{
							throw new RenroRo.Shared.InvalidArgumentRouteException(StringTable.GetEntry786());
						}
					}
				}
				if (options.Constraints[node].HasReadyTime && options.Constraints[node].HasDueTime && options.Constraints[node].ReadyTime > options.Constraints[node].DueTime)
				{
					throw new RenroRo.Shared.InvalidArgumentRouteException(StringTable.GetEntry787());
				}
			}
			search.SwapCount = 0;
			search.MergeCount = 0;

			search.StopRequested = false;
			statusMessage = null;
			search.ResultPool = new ObjectPool<RenroRo.FleetRoute.FleetResult>();
			search.CollectHistory = options.RoundTrips;
			search.ForceFeasible = options.UsePriorities;
			if (options.BalanceLoad)
			{
				RouteCandidate.AssignGroups(options.EquipmentKind.GetItems());
			}
			RenroRo.FleetRoute.FleetResult best = null;
			ResultFlagTable table = null;
			// Saved before try so finally has something to restore even if setup fails.
			originalCosts = costs;
			originalSegments = segments;
			if (workers == null)
			{
				workers = new System.Collections.Generic.List<global::Routing.RouteSearch>();
			}
			try
			{
				table = new ResultFlagTable();
				table.Initialize(options, costLimit);
				// Locking is needed only when more than one worker shares the table.
				table.SetUseLocking(WorkerCount > 1);
				search.Terminator = table;
				ReportProgress(null, 0, false, null);
				// Runs before ApplyPenaltyMatrix replaces CostMatrix, so symmetry is judged on the
				// matrix as passed in.
				options.ValidateInput = IsSymmetric();
				if (options.Solver == ComputeMode.EuclideanCost)
				{
					// Rows are copied before ApplyPenaltyMatrix receives the matrix; this copy is
					// what finally puts back into options.
					originalCosts = new double[costs.Length][];
					for (int r = 0; r < costs.Length; r++)
					{
						if (costs[r] != null)
						{
							originalCosts[r] = (double[])costs[r].Clone();
						}
						else
						{
							originalCosts[r] = null;
						}
					}
					options.CostMatrix = costs = search.ApplyPenaltyMatrix(options.CostMatrix);
				}
				else if (options.Solver == ComputeMode.Euclidean3DCost)
				{
					originalSegments = new Coordinate[segments.Length][];
					for (int r = 0; r < segments.Length; r++)
					{
						if (segments[r] != null)
						{
							originalSegments[r] = (Coordinate[])segments[r].Clone();
						}
						else
						{
							originalSegments[r] = null;
						}
					}
					options.SegmentMatrix = segments = search.ApplyPenaltyMatrixArcs(options.SegmentMatrix);
				}
				else
				{
					// Other modes get no penalty matrix, so the saved references are the caller's
					// own arrays.
					originalCosts = costs;
					originalSegments = segments;
				}
				short[][] nearest = null;
				// For each node, all other nodes sorted by ascending cost. In 3D mode the key is
				// costPerHour * X / 3600 + costPerDistance * Y: 36, 600, 0.5 and 10 give 6 + 5 =
				// 11. Without MoneyCost both rates stay 0, so every 3D key is 0.
				if (options.UsePriorities)
				{
					nearest = new short[options.Constraints.Length][];
					double costPerHour = 0, costPerDistance = 0;
					if (options.TimeWindowCost == RenroRo.Shared.TimeWindowCostOptions.MoneyCost)
					{
						for (int v = 0; v < options.Vehicles.Length; v++)
						{
							costPerHour += options.Vehicles[v].Profile.GetCostPerHour();
							costPerDistance += options.Vehicles[v].Profile.GetCostPerDistance();
						}
						costPerHour /= options.Vehicles.Length;
						costPerDistance /= options.Vehicles.Length;
					}
					for (int from = 0; from < nearest.Length; from++)
					{
						// n-1 entries, since a node is not its own neighbour.
						short[] order = new short[nearest.Length - 1];
						double[] keys = new double[nearest.Length - 1];
						int count = 0;
						if (options.Solver == ComputeMode.Euclidean3DCost)
						{
							for (int to = 0; to < segments[from].Length; to++)
							{
								if (from != to)
								{
									order[count] = (short)to;
									keys[count++] = costPerHour * segments[from][to].X / 3600.0 + costPerDistance * segments[from][to].Y;
								}
							}
						}
						else
						{
							for (int to = 0; to < costs[from].Length; to++)
							{
								if (from != to)
								{
									order[count] = (short)to;
									keys[count++] = costs[from][to];
								}
							}
						}
						// Sorts order by the matching keys.
						System.Array.Sort(keys, order);
						nearest[from] = order;
					}
				}
				options.IndexMatrix = nearest;
				if (search.IsTimeBounded)
				{
					// A time-bounded search gets a SolutionPool for the n-1 customers instead of
					// workerResults.
					search.Schedule = new SolutionPool(table, (byte)WorkerCount, options.Timing, (short)(options.Constraints.Length - 1), options.PreferShortRoutes);
				}
				else if (WorkerCount > 1)
				{
					workerResults = new RenroRo.FleetRoute.FleetResult[WorkerCount];
				}
				RenroRo.FleetRoute.FleetResult initial = BuildInitialSolution(table, 123);
				if (initial == null)
				{
					return null;
				}
				// Falls back to one search when no task runner is set or only one worker is asked
				// for.
				if (search.Neighborhood == null || search.Neighborhood.Worker == null || WorkerCount == 1)
				{
					best = search.Solve(initial);
				}
				else
				{
					TaskJob[] jobs = new TaskJob[WorkerCount];
					for (int w = 0; w < WorkerCount; w++)
					{
						ParallelTaskArg workerArg = new ParallelTaskArg();
						workerArg.WorkerIndex = w;
						RenroRo.FleetRoute.FleetResult start;
						// For quick searches or above 500 nodes each worker w > 0 builds its own
						// start with seed 456 + w and all flags are on. Otherwise every worker
						// starts from a clone of initial, with reordering only for workers 0 and 1
						// and depot swap only for worker 0.
						if (options.Timing.TimeType == RenroRo.Shared.TimingType.QuickSearch
							|| options.Timing.TimeType == RenroRo.Shared.TimingType.VeryQuickSearch
							|| options.Constraints.Length > 500)
						{
							workerArg.UseReordering = options.RoundTrips;
							workerArg.UseDepotSwap = options.UsePriorities;
							workerArg.Seed = 1;
							start = w == 0 ? initial : BuildInitialSolution(table, 456 + w);
						}
						else
						{
							workerArg.UseReordering = options.RoundTrips && w < 2;
							workerArg.UseDepotSwap = options.UsePriorities && w < 1;
							workerArg.Seed = 1;
							start = initial.CloneResult(null, true);
						}
						workerArg.Result = start;
						jobs[w] = search.Neighborhood.Worker.Enqueue(new TaskJob(new RenroRo.Tasks.TaskDelegateArg(RunWorker), workerArg));
					}
					// All tasks must finish before the worker results are gathered.
					search.Neighborhood.Worker.WaitForTasks(jobs);
					best = CollectBestResult();
				}
			}
			finally
			{
				// Also runs when the search throws; a result that fails validation turns into an
				// InternalErrorRouteException carrying lastError.
				if (best != null && !ValidateResult(best, true))
				{
					throw new RenroRo.Shared.InternalErrorRouteException(StringTable.GetEntry788() + lastError);
				}
				// Copied before the workers are released below.
				best = CloneForOutput(best, null);
				if (table != null)
				{
					table.Reset();
				}
				// CostMatrix or SegmentMatrix may hold the penalty version made by
				// ApplyPenaltyMatrix or ApplyPenaltyMatrixArcs. The caller's arrays are restored
				// even when the search throws.
				options.CostMatrix = originalCosts;
				options.SegmentMatrix = originalSegments;
				originalCosts = null;
				// Each worker is released and the list dropped; the next Run creates a new one.
				if (workers != null)
				{
					for (int w = 0; w < workers.Count; w++)
					{
						workers[w].Release();
					}
					workers.Clear();
					workers = null;
				}
				// The final event is raised whenever a reporter is set, even for a null result.
				ReportProgress(best, 1, true, null);
			}
			// The early return when no initial solution exists skips this block, so the
			// StatusMessage set by BuildInitialSolution survives.
			if (best == null)
			{
				this.StatusMessage = StringTable.GetEntry789();
			}
			else
			{
				// An incomplete result is not returned; only StatusMessage reports it.
				if (!best.IsComplete())
				{
					this.StatusMessage = StringTable.GetEntry790();
					return null;
				}
				statusMessage = null;
			}
			return best;
		}
		/// <summary>
		/// Per-worker settings read by RunWorker: UseReordering goes to CollectHistory,
		/// UseDepotSwap to ForceFeasible, Seed to SearchDepth and WorkerIndex to Generation.
		/// </summary>
		private class ParallelTaskArg
		{
			public RenroRo.FleetRoute.FleetResult Result;
			public bool UseDepotSwap;
			public bool UseReordering;
			public short Seed;
			public int WorkerIndex;
		}
		/// <summary>
		/// Matches OrderBySize and OrderByEndpoints, so TryBuild can run with either order.
		/// </summary>
		private delegate System.Collections.Generic.List<short> RouteOrderProvider();
	}

}
