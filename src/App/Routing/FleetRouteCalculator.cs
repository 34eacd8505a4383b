/*
 * Answers routing queries over a RoadGraph: single routes and costs between nodes, stops or
 * snapped coordinates, one-to-many cost rows, full or triangular cost and distance/time matrices,
 * reachability groups, ordered tours, and multi-vehicle fleet plans. Stops and NetworkNodes are
 * turned into node indices or stops and passed down through nested overloads, each of which takes
 * the graph's read lock again, so the lock must allow nested read entries on one thread. Single
 * queries run on the shared RouteSearch and, when ReuseCache is true, reset its state afterwards;
 * batch work goes through ProcessWork, either inline or as pool jobs, with one cloned RouteSearch
 * per job slot and a shared item counter. CalculateRouteWithLimits hands a precomputed matrix to a
 * solver thread, while CalculateRoute builds a matrix and per-stop rules, runs FleetSearch and
 * turns its routes back into chains with BuildFleetRoutes. Cancel sets a flag that these paths
 * poll, and it stays set until ClearCancel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using Resources;
using Routing;
using RenroRo.FleetRoute;
using RenroRo.Network;
using RenroRo.Shared;
using RenroRo.Tasks;
using StopKind = Routing.RouteStop.StopKind;
using ChainMode = Routing.RouteChain.ChainMode;
using TourKind = App.Routing.TravelingSalesmanSolver.TourKind;

namespace App.Routing
{
    /// <summary>
    /// Holds one graph, one main RouteSearch and an optional worker pool. Instance state
    /// (_nextItem, _workerSearches, _resetWorkers, _solverDone, _fleetSearch, _cancelled) is shared
    /// by every call on the instance, so two batch or tour calls running on the same instance at
    /// once would share the counter and the flags.
    /// </summary>
    internal sealed class FleetRouteCalculator : ContourBase, IDisposable, IProgressProducer
    {
        /// <summary>
        /// Spread factor given to RouteOptions by the constructors that take none; it reaches the
        /// searches through RouteOptions.ComputeSpreadFactor.
        /// </summary>
        private const double DefaultSpreadFactor = 0.8;

        /// <summary>
        /// Graph every query reads; its LockHandle guards all searches. Replace it only through the
        /// Network setter, which also rebuilds the searches that depend on it.
        /// </summary>
        private RoadGraph _network;
        /// <summary>
        /// Number of pool jobs a batch is split into, and the parallelism given to the tour solver.
        /// It also sizes _workerSearches, so changing it makes ProcessWork discard the existing
        /// worker searches.
        /// </summary>
        private int _threads;
        /// <summary>
        /// Managed id of the constructing thread, passed to the main search calls and to each
        /// worker search through SetOwnerThread.
        /// </summary>
        private int _ownerThreadId;
        /// <summary>
        /// Main search used by single queries and as the template that ProcessWork clones for each
        /// worker slot.
        /// </summary>
        private RouteSearch _search;
        /// <summary>
        /// One RouteSearch per job slot, indexed by ParallelTaskArgs.CacheIndex; slots are created
        /// lazily in ProcessWork under _lock and the array is dropped when the network changes.
        /// </summary>
        private RouteSearch[] _workerSearches;
        private bool _reuseCache;
        private bool _disposed;
        /// <summary>
        /// When true, ProcessWork resets a worker search's state after each job;
        /// CalculateRouteWithLimits clears it only for the duration of its matrix build.
        /// </summary>
        private bool _resetWorkers = true;
        /// <summary>
        /// Set by Cancel and by Dispose, cleared only by ClearCancel; batch loops, matrix builders,
        /// the tour wait loop and CalculateRoute all return null once it is set.
        /// </summary>
        private bool _cancelled;
        /// <summary>
        /// When null, or when it has no Worker, batch work runs inline on the calling thread with a
        /// single job slot.
        /// </summary>
        private SingleInstanceGuard _workerPool;
        private string _name = StringTable.GetEntry867();
        /// <summary>
        /// Set by CalculateRoute on each failure path and by Cancel; CalculateRoute clears it at
        /// the start of each run.
        /// </summary>
        private string _lastError;
        private RouteOptions _options;
        private IRouteProgress _progress;
        private object _tag;
        /// <summary>
        /// Written true by RunSolver in its finally block and polled every 10 ms by
        /// CalculateRouteWithLimits; reset to false before each solver thread starts.
        /// </summary>
        private bool _solverDone;
        /// <summary>
        /// The fleet search of the CalculateRoute call in progress, kept so Cancel can forward to
        /// it; CalculateRoute sets it back to null when it finishes.
        /// </summary>
        private FleetSearch _fleetSearch;
        /// <summary>
        /// Shared claim counter for batch items: ResetItemCounter sets it to -1 and each worker
        /// claims the next item index by incrementing it.
        /// </summary>
        private int _nextItem;
        /// <summary>
        /// Used only as the monitor object for ProcessWork's slot setup; its element is never read.
        /// </summary>
        private int[] _lock = new int[] { 123 };

        /// <summary>
        /// Single-threaded calculator in Fastest mode with DefaultSpreadFactor and no progress
        /// reporter.
        /// </summary>
        public FleetRouteCalculator(RoadGraph network)
            : this(network, new RouteOptions(ComputeMode.Fastest, DefaultSpreadFactor))
        {
        }

        public FleetRouteCalculator(RoadGraph network, double spreadFactor)
            : this(network, new RouteOptions(ComputeMode.Fastest, spreadFactor))
        {
        }

        public FleetRouteCalculator(RoadGraph network, double spreadFactor, IRouteProgress progress)
            : this(network, new RouteOptions(ComputeMode.Fastest, spreadFactor), progress)
        {
        }

        public FleetRouteCalculator(RoadGraph network, ComputeMode mode)
            : this(network, new RouteOptions(mode, DefaultSpreadFactor))
        {
        }

        public FleetRouteCalculator(RoadGraph network, ComputeMode mode, IRouteProgress progress)
            : this(network, new RouteOptions(mode, DefaultSpreadFactor), progress)
        {
        }

        public FleetRouteCalculator(RoadGraph network, ComputeMode mode, double spreadFactor)
            : this(network, new RouteOptions(mode, spreadFactor))
        {
        }

        public FleetRouteCalculator(RoadGraph network, RouteOptions options)
            : this(network, options, null)
        {
        }

        /// <summary>
        /// Every constructor ends here: one thread, no pool, ReuseCache on and a fresh main search
        /// built with this calculator and the progress reporter. The owner thread is the one that
        /// constructs the instance, not the one that later runs queries.
        /// </summary>
        public FleetRouteCalculator(RoadGraph network, RouteOptions options, IRouteProgress progress)
        {
            _network = network;
            _threads = 1;
            _workerPool = null;
            _options = options;
            _progress = progress;
            _reuseCache = true;
            // The search is built after _network and _options are assigned, so it sees both from
            // the start.
            _search = new RouteSearch(this, progress);
            _ownerThreadId = Thread.CurrentThread.ManagedThreadId;
            _cancelled = false;
        }

        /// <summary>
        /// Pool-based constructors chain into the five-argument one below, which first runs the
        /// single-threaded constructor and then sets the pool and the thread count.
        /// </summary>
        public FleetRouteCalculator(SingleInstanceGuard workerPool, int threads, RoadGraph network)
            : this(workerPool, threads, network, new RouteOptions(ComputeMode.Fastest, DefaultSpreadFactor), null)
        {
        }

        public FleetRouteCalculator(SingleInstanceGuard workerPool, int threads, RoadGraph network, RouteOptions options)
            : this(workerPool, threads, network, options, null)
        {
        }

        /// <summary>
        /// Builds its options from the mode alone, with no explicit spread factor, unlike the other
        /// mode-only overloads, which pass DefaultSpreadFactor.
        /// </summary>
        public FleetRouteCalculator(SingleInstanceGuard workerPool, int threads, RoadGraph network, ComputeMode mode)
            : this(workerPool, threads, network, new RouteOptions(mode))
        {
        }

        public FleetRouteCalculator(SingleInstanceGuard workerPool, int threads, RoadGraph network, ComputeMode mode, double spreadFactor)
            : this(workerPool, threads, network, new RouteOptions(mode, spreadFactor))
        {
        }

        public FleetRouteCalculator(SingleInstanceGuard workerPool, int threads, RoadGraph network, RouteOptions options, IRouteProgress progress)
            : this(network, options, progress)
        {
            // Assigned through the property setters so that Diagnostics2.Trace sees both values.
            // Because Threads is set after WorkerPool, a null pool does not keep the count at 1;
            // the batch paths decide inline or parallel by testing the pool, not the count.
            WorkerPool = workerPool;
            Threads = threads;
            _progress = progress;
        }

        /// <summary>
        /// Options shared by every query; each search receives _options.Clone(), but CalculateRoute
        /// and OrderByRemoteness change this object itself (constraints, matrix accuracy).
        /// </summary>
        public RouteOptions Options
        {
            get { return _options; }
            // Null is rejected so that every later _options call can rely on a value.
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullRouteException(StringTable.GetEntry868());
                }
                _options = value;
            }
        }

        public RoadGraph Network
        {
            get { return _network; }
            // Rejects null, then resets the search state of the old graph while _network still
            // points at it; the order matters because ResetCache locks and reads the current
            // _network.
            set
            {
                if (value == null)
                {
                    throw new InvalidArgumentRouteException(StringTable.GetEntry869());
                }
                ResetCache();
                // Worker searches are clones of the old main search, so they are dropped here and
                // recloned by ProcessWork on first use with the new graph.
                _workerSearches = null;
                _network = value;
                // A new main search is built with the current progress reporter, so the search
                // state of the old graph is not carried over.
                _search = new RouteSearch(this, _progress);
            }
        }

        internal RouteSearch Cache
        {
            get { return _search; }
        }

        /// <summary>
        /// Reads GetExpandedCount from the main search only; worker searches are not counted.
        /// </summary>
        public int CacheEntryCount
        {
            get { return _search.GetExpandedCount(); }
        }

        /// <summary>
        /// When true, the single-query and matrix methods reset the main search's state after each
        /// result is produced.
        /// </summary>
        public bool ReuseCache
        {
            get { return _reuseCache; }
            set { _reuseCache = value; }
        }

        public IRouteProgress ProgressReporter
        {
            get { return _progress; }
            set { _progress = value; }
        }

        /// <summary>
        /// Resets the main search and each worker search created so far, under the graph's read
        /// lock; unused worker slots stay null and are skipped.
        /// </summary>
        public void ResetCache()
        {
            _network.LockHandle.EnterReadLock();
            try
            {
                _search.ResetSearchState();
                if (_workerSearches != null)
                {
                    for (int i = 0; i < _workerSearches.Length; i++)
                    {
                        if (_workerSearches[i] != null)
                        {
                            _workerSearches[i].ResetSearchState();
                        }
                    }
                }
            }
            finally
            {
                _network.LockHandle.ExitReadLock();
            }
        }

        /// <summary>
        /// Reports the main search's HasRouteCache flag; worker searches are not consulted.
        /// </summary>
        public bool IsCacheDirty
        {
            get { return _search.HasRouteCache(); }
        }

        /// <summary>
        /// Sets the route-cache flag on the main search only.
        /// </summary>
        public void SetCacheDirty(bool value)
        {
            _search.SetRouteCache(value);
        }

        /// <summary>
        /// Reports the main search's GetValidateResults flag.
        /// </summary>
        public bool IsCacheLocked
        {
            get { return _search.GetValidateResults(); }
        }

        /// <summary>
        /// Sets the validate flag on the main search only; worker searches copy the main search
        /// only when ProcessWork clones a new slot.
        /// </summary>
        public void SetCacheLocked(bool value)
        {
            _search.SetValidateResults(value);
        }

        /// <summary>
        /// Checks the start node of each stop, gathered by CollectStartNodeIds, with the same test
        /// as GetDistancesFromIndices.
        /// </summary>
        public bool GetDistances(RouteStop[] stops)
        {
            return GetDistancesFromIndices(_network.CollectStartNodeIds(stops));
        }

        public bool GetDistancesFromNodes(NetworkNode[] nodes)
        {
            return GetDistancesFromIndices(_network.NodeIds(nodes));
        }

        /// <summary>
        /// Returns true only when every node has at least one link for which GetSearchStage, with a
        /// fixed first argument, the node and the link's far end, gives stage 0. Null or empty
        /// input returns false, and so does a node with no links, because its inner loop never
        /// runs.
        /// </summary>
        public bool GetDistancesFromIndices(int[] nodes)
        {
            if (nodes == null || nodes.Length == 0)
            {
                return false;
            }
            _network.LockHandle.EnterReadLock();
            try
            {
                for (int i = 0; i < nodes.Length; i++)
                {
                    bool connected = false;
                    for (int j = 0; j < _network.GetNodeLinkCount(nodes[i]); j++)
                    {
                        // The scan over links continues after a match; any one match is enough to
                        // count the node as connected.
                        if (GetSearchStage(-2147483646, nodes[i], _network.GetLinkOtherNode(nodes[i], j)) == 0)
                        {
                            connected = true;
                        }
                    }
                    if (!connected)
                    {
                        return false;
                    }
                }
                return true;
            }
            finally
            {
                _network.LockHandle.ExitReadLock();
            }
        }

        /// <summary>
        /// Flushes the route cache of the main search only; worker searches keep theirs.
        /// </summary>
        public void ResetActiveCache()
        {
            _search.FlushRouteCache();
        }

        /// <summary>
        /// Text made of the thread count and the pool's own text, or a fixed string-table entry
        /// when there is no pool.
        /// </summary>
        public override string ToString()
        {
            return string.Concat(new object[] { StringTable.GetEntry870(), _threads, StringTable.GetEntry871(), _workerPool == null ? StringTable.GetEntry872() : _workerPool.ToString() });
        }

        public object Tag
        {
            get { return _tag; }
            set { _tag = value; }
        }

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        /// <summary>
        /// Trace receives the name, the new and old counts and the pool before the value changes;
        /// the count itself is not range-checked here.
        /// </summary>
        public int Threads
        {
            get { return _threads; }
            set
            {
                Diagnostics2.Trace(Name, value, _threads, _workerPool);
                _threads = value;
            }
        }

        /// <summary>
        /// Setting the pool to null also forces the thread count to 1; setting a pool leaves the
        /// count unchanged.
        /// </summary>
        public SingleInstanceGuard WorkerPool
        {
            get { return _workerPool; }
            set
            {
                Diagnostics2.Trace(value);
                if (value == null)
                {
                    _threads = 1;
                }
                _workerPool = value;
            }
        }

        public string LastError
        {
            get { return _lastError; }
            set { _lastError = value; }
        }

        /// <summary>
        /// Standard dispose pattern; finalization is suppressed because Dispose(bool) does all the
        /// work.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs once per instance. Cancel sets _cancelled and _lastError and stops a running fleet
        /// search, so later calls return null through their cancellation checks; when disposing,
        /// the pool is released through its setter, which also sets the thread count to 1.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                _disposed = true;
                Cancel();
                if (disposing)
                {
                    WorkerPool = null;
                }
            }
        }

        /// <summary>
        /// A node index is valid in the range 0 to NodeCount - 1; with 100 nodes, 99 passes and 100
        /// or -1 throws.
        /// </summary>
        private void ValidateNodeIndex(int node)
        {
            if (node < 0 || node >= _network.NodeCount)
            {
                throw new InvalidNodeRouteException(StringTable.GetEntry873());
            }
        }

        /// <summary>
        /// A null node and an index out of range both raise the same invalid-node error.
        /// </summary>
        private void ValidateNode(NetworkNode node)
        {
            if (node == null || node.Index < 0 || node.Index >= _network.NodeCount)
            {
                throw new InvalidNodeRouteException(StringTable.GetEntry873());
            }
        }

        /// <summary>
        /// Checks the stop's NodeIndex, not its Node object, against the graph's node count.
        /// </summary>
        private void ValidateNode(RouteStop stop)
        {
            if (stop == null || stop.NodeIndex < 0 || stop.NodeIndex >= _network.NodeCount)
            {
                throw new InvalidNodeRouteException(StringTable.GetEntry873());
            }
        }

        /// <summary>
        /// Both indices must fall in 0 to NodeCount - 1; one check covers both, so the error does
        /// not say which one failed.
        /// </summary>
        private void ValidateNodeIndices(int from, int to)
        {
            if (from < 0 || from >= _network.NodeCount || to < 0 || to >= _network.NodeCount)
            {
                throw new InvalidNodeRouteException(StringTable.GetEntry873());
            }
        }

        /// <summary>
        /// Null endpoints raise the null-argument error before any index is checked.
        /// </summary>
        private void ValidateNodes(NetworkNode from, NetworkNode to)
        {
            if (from == null || to == null)
            {
                throw new ArgumentNullRouteException(StringTable.GetEntry874());
            }
            if (from.Index < 0 || from.Index >= _network.NodeCount || to.Index < 0 || to.Index >= _network.NodeCount)
            {
                throw new InvalidNodeRouteException(StringTable.GetEntry873());
            }
        }

        /// <summary>
        /// Besides being non-null and in range, a pair of stops must run from a Start-kind stop to
        /// an End-kind stop; GetDistanceBetweenStops relies on this order.
        /// </summary>
        private void ValidateNodes(RouteStop from, RouteStop to)
        {
            if (from == null || to == null)
            {
                throw new ArgumentNullRouteException(StringTable.GetEntry874());
            }
            if (from.NodeIndex < 0 || from.NodeIndex >= _network.NodeCount || to.NodeIndex < 0 || to.NodeIndex >= _network.NodeCount)
            {
                throw new InvalidNodeRouteException(StringTable.GetEntry873());
            }
            if (from.GetKind() != StopKind.Start)
            {
                throw new InvalidArgumentRouteException(StringTable.GetEntry875());
            }
            if (to.GetKind() != StopKind.End)
            {
                throw new InvalidArgumentRouteException(StringTable.GetEntry876());
            }
        }

        /// <summary>
        /// Only null and length zero are rejected; null elements inside the array are not checked
        /// here.
        /// </summary>
        private void ValidateArray(Array values)
        {
            if (values == null || values.Length == 0)
            {
                throw new InvalidArgumentRouteException(StringTable.GetEntry877());
            }
        }

        /// <summary>
        /// Both arrays must be non-empty and of equal length, since the batch methods pair
        /// origins[i] with targets[i].
        /// </summary>
        private void ValidateMatchingArrays(Array first, Array second)
        {
            if (first == null || first.Length == 0 || second == null || second.Length == 0)
            {
                throw new InvalidArgumentRouteException(StringTable.GetEntry877());
            }
            if (first.Length != second.Length)
            {
                throw new InvalidArgumentRouteException(StringTable.GetEntry878());
            }
        }

        /// <summary>
        /// Forwards to the main search with the current options; the node overload below reads
        /// .Index with no null check.
        /// </summary>
        public SearchStage GetSearchStage(int from, int via, int to)
        {
            return _search.GetTransitionStage(_options, from, via, to);
        }

        public SearchStage GetSearchStage(NetworkNode from, NetworkNode via, NetworkNode to)
        {
            return GetSearchStage(from.Index, via.Index, to.Index);
        }

        /// <summary>
        /// Node overload of the transition cost; it dereferences all three nodes without
        /// validation.
        /// </summary>
        public double GetViaCost(NetworkNode from, NetworkNode via, NetworkNode to, bool checkRestrictions)
        {
            return GetViaCost(from.Index, via.Index, to.Index, checkRestrictions);
        }

        public double GetViaCost(int from, int via, int to, bool checkRestrictions)
        {
            return _search.GetTransitionCost(_options, from, via, to, checkRestrictions);
        }

        /// <summary>
        /// Returns what the main search's GetLinkParent gives for the pair under the current
        /// options.
        /// </summary>
        public int CountPathNodes(int from, int to)
        {
            return _search.GetLinkParent(_options, from, to);
        }

        /// <summary>
        /// Returns what the main search's GetNodeParent gives for the node under the current
        /// options.
        /// </summary>
        public int CountReachableNodes(int node)
        {
            return _search.GetNodeParent(_options, node);
        }

        /// <summary>
        /// Validates the stop kinds, runs FindRoute on the main search with a cloned options object
        /// and the spread factor those options compute, then resets the search when ReuseCache is
        /// on and hands the route to the penalties recorder, if any.
        /// </summary>
        public Route2 GetDistanceBetweenStops(RouteStop from, RouteStop to)
        {
            _network.LockHandle.EnterReadLock();
            try
            {
                ValidateNodes(from, to);

                Route2 results = _search.FindRoute(_options.Clone(), from, to, _options.ComputeSpreadFactor(), StringTable.GetEntry879(), StringTable.GetEntry880());

                if (_reuseCache)
                {
                    _search.ResetSearchState();
                }

                // The route is recorded only when the options carry a penalties object; the
                // returned route is the same object that is recorded.
                if (_options.GetPenalties() != null)
                {
                    _options.GetPenalties().Record(results);
                }

                return results;
            }
            finally
            {
                _network.LockHandle.ExitReadLock();
            }
        }

        /// <summary>
        /// Validates the nodes, then delegates by index; the nested call enters the same read lock
        /// again on this thread.
        /// </summary>
        public Route2 GetDistanceBetweenNodes(NetworkNode from, NetworkNode to)
        {
            _network.LockHandle.EnterReadLock();
            try
            {
                ValidateNodes(from, to);
                return GetDistanceBetweenIndices(from.Index, to.Index);
            }
            finally
            {
                _network.LockHandle.ExitReadLock();
            }
        }

        public Route2 GetDistanceBetweenIndices(int from, int to)
        {
            _network.LockHandle.EnterReadLock();
            try
            {
                ValidateNodeIndices(from, to);
                // Fresh stops are built with the Start and End kinds so that the kind check in
                // ValidateNodes passes.
                return GetDistanceBetweenStops(new RouteStop(_network, from, StopKind.Start), new RouteStop(_network, to, StopKind.End));
            }
            finally
            {
                _network.LockHandle.ExitReadLock();
            }
        }

        /// <summary>
        /// One-to-many search from start to each target on the main search. The limit is passed
        /// unchanged to FindRoutes, while the overloads without a limit pass -1.
        /// </summary>
        public RouteChain GetRoutesFrom(RouteStop start, RouteStop[] targets, int limit)
        {
            _network.LockHandle.EnterReadLock();
            try
            {
                ValidateNode(start);
                ValidateArray(targets);

                // The owner thread id goes to FindRoutes; the last two arguments are the
                // approximate flag (false here) and the limit.
                RouteChain results = _search.FindRoutes(_options.Clone(), _ownerThreadId, start, targets, StringTable.GetEntry879(), StringTable.GetEntry880(), false, limit);

                if (_reuseCache)
                {
                    _search.ResetSearchState();
                }

                if (_options.GetPenalties() != null)
                {
                    // This Record overload is given false and a DateTime of zero ticks.
                    _options.GetPenalties().Record(results, false, new DateTime(0L));
                }

                return results;
            }
            finally
            {
                _network.LockHandle.ExitReadLock();
            }
        }

        public RouteChain GetRoutesFrom(NetworkNode start, NetworkNode[] targets, int limit)
        {
            _network.LockHandle.EnterReadLock();
            try
            {
                ValidateNode(start);
                ValidateArray(targets);
                RouteStop first = new RouteStop(_network, start, StopKind.Start);
                // Targets become End-kind stops labelled from a string-table entry; the delegated
                // call repeats the validation on the converted stops.
                return GetRoutesFrom(first, RouteStop.CreateFromNodesWithLabels(_network, targets, StopKind.End, StringTable.GetString247(), null), limit);
            }
            finally
            {
                _network.LockHandle.ExitReadLock();
            }
        }

        public RouteChain GetRoutesFrom(int start, int[] targets, int limit)
        {
            _network.LockHandle.EnterReadLock();
            try
            {
                ValidateNodeIndex(start);
                ValidateArray(targets);
                RouteStop first = new RouteStop(_network, start, StopKind.Start);
                return GetRoutesFrom(first, RouteStop.CreateFromIndicesWithLabels(_network, targets, StopKind.End, StringTable.GetString247(), null), limit);
            }
            finally
            {
                _network.LockHandle.ExitReadLock();
            }
        }

        /// <summary>
        /// Same search as the limited overload above, with the limit fixed at -1.
        /// </summary>
        public RouteChain GetRoutesFrom(RouteStop start, RouteStop[] targets)
        {
            _network.LockHandle.EnterReadLock();
            try
            {
                ValidateNode(start);
                ValidateArray(targets);

                RouteChain results = _search.FindRoutes(_options.Clone(), _ownerThreadId, start, targets, StringTable.GetEntry879(), StringTable.GetEntry880(), false, -1);

                if (_reuseCache)
                {
                    _search.ResetSearchState();
                }

                if (_options.GetPenalties() != null)
                {
                    _options.GetPenalties().Record(results, false, new DateTime(0L));
                }

                return results;
            }
            finally
            {
                _network.LockHandle.ExitReadLock();
            }
        }

        public RouteChain GetRoutesFrom(NetworkNode start, NetworkNode[] targets)
        {
            _network.LockHandle.EnterReadLock();
            try
            {
                ValidateNode(start);
                ValidateArray(targets);
                RouteStop first = new RouteStop(_network, start, StopKind.Start);
                return GetRoutesFrom(first, RouteStop.CreateFromNodesWithLabels(_network, targets, StopKind.End, StringTable.GetString247(), null));
            }
            finally
            {
                _network.LockHandle.ExitReadLock();
            }
        }

        public RouteChain GetRoutesFrom(int start, int[] targets)
        {
            _network.LockHandle.EnterReadLock();
            try
            {
                ValidateNodeIndex(start);
                ValidateArray(targets);
                RouteStop first = new RouteStop(_network, start, StopKind.Start);
                return GetRoutesFrom(first, RouteStop.CreateFromIndicesWithLabels(_network, targets, StopKind.End, StringTable.GetString247(), null));
            }
            finally
            {
                _network.LockHandle.ExitReadLock();
            }
        }

        /// <summary>
        /// Snaps both coordinates to the graph and routes between them. With splitLinks, each point
        /// is matched to the nearest link and the fraction along it: below 0.001 the link's start
        /// node is used, above 0.999 its end node, otherwise the node index that SplitLink returns
        /// for that fraction. A fraction of 0.0004 picks the start node, 0.4 splits the link.
        /// </summary>
        public Route2 GetRouteBetweenPoints(double x1, double y1, double x2, double y2, bool splitLinks)
        {
            _network.LockHandle.EnterReadLock();
            try
            {
                int from, to;
                if (splitLinks)
                {
                    double fromFraction;
                    RouteLink fromLink = _network.Bounds.FindNearest(x1, y1, out fromFraction);
                    double toFraction;
                    RouteLink toLink = _network.Bounds.FindNearest(x2, y2, out toFraction);
                    // The 0.001 margins keep points that lie almost on an existing node from
                    // producing a separate split point.
                    if (fromFraction < 0.001)
                        from = fromLink.StartNode.Index;
                    else if (fromFraction > 0.999)
                        from = fromLink.EndNode.Index;
                    else
                        from = _network.SplitLink(fromLink.LinkId(), fromFraction);
                    if (toFraction < 0.001)
                        to = toLink.StartNode.Index;
                    else if (toFraction > 0.999)
                        to = toLink.EndNode.Index;
                    else
                        to = _network.SplitLink(toLink.LinkId(), toFraction);
                }
                else
                {
                    // Without splitting, each point goes to the nearest node index that
                    // Bounds.FindNearest returns.
                    from = _network.Bounds.FindNearest(x1, y1);
                    to = _network.Bounds.FindNearest(x2, y2);
                }

                // The chosen indices are validated again and turned into Start/End stops in the
                // delegated call.
                return GetDistanceBetweenIndices(from, to);
            }
            finally
            {
                _network.LockHandle.ExitReadLock();
            }
        }

        /// <summary>
        /// Validates the nodes, then delegates to the index overload for the cost alone.
        /// </summary>
        public double GetCost(NetworkNode from, NetworkNode to)
        {
            _network.LockHandle.EnterReadLock();
            try
            {
                ValidateNodes(from, to);
                return GetCost(from.Index, to.Index);
            }
            finally
            {
                _network.LockHandle.ExitReadLock();
            }
        }

        /// <summary>
        /// Runs FindCost on the main search with cloned options and their spread factor; the last
        /// argument is true. Unlike GetDistanceBetweenStops, nothing is recorded with the penalties
        /// object.
        /// </summary>
        public double GetCost(int from, int to)
        {
            _network.LockHandle.EnterReadLock();
            try
            {
                ValidateNodeIndices(from, to);
                double results = _search.FindCost(_options.Clone(), from, to, _options.ComputeSpreadFactor(), StringTable.GetEntry879(), StringTable.GetEntry880(), true);

                if (_reuseCache)
                {
                    _search.ResetSearchState();
                }

                return results;
            }
            finally
            {
                _network.LockHandle.ExitReadLock();
            }
        }

        /// <summary>
        /// One-to-many cost row from a node; the origin is dereferenced with no null check and the
        /// targets are converted to ids.
        /// </summary>
        public double[] GetCosts(NetworkNode from, NetworkNode[] targets)
        {
            return GetCosts(from.Index, _network.NodeIds(targets));
        }

        public double[] GetCosts(RouteStop from, RouteStop[] targets)
        {
            return GetCosts(from.NodeIndex, _network.CollectStartNodeIds(targets));
        }

        /// <summary>
        /// Computes one matrix row: a single origin and every target, using the options' offset and
        /// no limit (-1). The DynamicArray result is copied to a plain array, in target order.
        /// </summary>
        public double[] GetCosts(int from, int[] targets)
        {
            _network.LockHandle.EnterReadLock();
            try
            {
                // Only the origin is validated; the targets are passed to ComputeMatrix as given.
                ValidateNodeIndex(from);

                DynamicArray<double> results = _search.ComputeMatrix(_options.Clone(), _ownerThreadId, new int[] { from }, targets, _options.GetOffset(), StringTable.GetEntry879(), StringTable.GetEntry880(), false, -1);

                if (_reuseCache)
                {
                    _search.ResetSearchState();
                }

                return results.ToArray();
            }
            finally
            {
                _network.LockHandle.ExitReadLock();
            }
        }

        public double[] GetCosts(NetworkNode from, NetworkNode[] targets, int limit)
        {
            return GetCosts(from.Index, _network.NodeIds(targets), limit);
        }

        public double[] GetCosts(RouteStop from, RouteStop[] targets, int limit)
        {
            return GetCosts(from.NodeIndex, _network.CollectStartNodeIds(targets), limit);
        }

        /// <summary>
        /// Same row computation with the caller's limit passed to ComputeMatrix in place of -1.
        /// </summary>
        public double[] GetCosts(int from, int[] targets, int limit)
        {
            _network.LockHandle.EnterReadLock();
            try
            {
                ValidateNodeIndex(from);

                DynamicArray<double> results = _search.ComputeMatrix(_options.Clone(), _ownerThreadId, new int[] { from }, targets, _options.GetOffset(), StringTable.GetEntry879(), StringTable.GetEntry880(), false, limit);

                if (_reuseCache)
                {
                    _search.ResetSearchState();
                }

                return results.ToArray();
            }
            finally
            {
                _network.LockHandle.ExitReadLock();
            }
        }

        /// <summary>
        /// Snaps the coordinates as GetRouteBetweenPoints does, then returns only the cost between
        /// the chosen nodes.
        /// </summary>
        public double GetShortestPathCost(double x1, double y1, double x2, double y2, bool splitLinks)
        {
            _network.LockHandle.EnterReadLock();
            try
            {
                int from, to;
                if (splitLinks)
                {
                    double fromFraction;
                    RouteLink fromLink = _network.Bounds.FindNearest(x1, y1, out fromFraction);
                    double toFraction;
                    RouteLink toLink = _network.Bounds.FindNearest(x2, y2, out toFraction);
                    // Same 0.001 and 0.999 margins as in GetRouteBetweenPoints for using the
                    // link's end nodes instead of a split.
                    if (fromFraction < 0.001)
                        from = fromLink.StartNode.Index;
                    else if (fromFraction > 0.999)
                        from = fromLink.EndNode.Index;
                    else
                        from = _network.SplitLink(fromLink.LinkId(), fromFraction);
                    if (toFraction < 0.001)
                        to = toLink.StartNode.Index;
                    else if (toFraction > 0.999)
                        to = toLink.EndNode.Index;
                    else
                        to = _network.SplitLink(toLink.LinkId(), toFraction);
                }
                else
                {
                    from = _network.Bounds.FindNearest(x1, y1);
                    to = _network.Bounds.FindNearest(x2, y2);
                }

                return GetCost(from, to);
            }
            finally
            {
                _network.LockHandle.ExitReadLock();
            }
        }

        /// <summary>
        /// Validates the nodes and returns the distance/time pair for them.
        /// </summary>
        public Coordinate GetCostPair(NetworkNode from, NetworkNode to)
        {
            _network.LockHandle.EnterReadLock();
            try
            {
                ValidateNodes(from, to);
                return GetCostPair(from.Index, to.Index);
            }
            finally
            {
                _network.LockHandle.ExitReadLock();
            }
        }

        /// <summary>
        /// Runs a full FindRoute and keeps only its totals: X holds seconds and Y distance, the
        /// convention for every Coordinate in this class. A route with TotalDistance 1200 and
        /// TotalSeconds 90 gives X = 90, Y = 1200.
        /// </summary>
        public Coordinate GetCostPair(int from, int to)
        {
            _network.LockHandle.EnterReadLock();
            try
            {
                ValidateNodeIndices(from, to);
                Route2 route = _search.FindRoute(_options.Clone(), new RouteStop(_network, from, StopKind.Start), new RouteStop(_network, to, StopKind.End), _options.ComputeSpreadFactor(), StringTable.GetEntry879(), StringTable.GetEntry880());

                if (_reuseCache)
                {
                    _search.ResetSearchState();
                }

                return new Coordinate() { Y = route.TotalDistance, X = route.TotalSeconds };
            }
            finally
            {
                _network.LockHandle.ExitReadLock();
            }
        }

        public Coordinate[] GetCostPairs(NetworkNode from, NetworkNode[] targets)
        {
            return GetCostPairs(from.Index, _network.NodeIds(targets));
        }

        public Coordinate[] GetCostPairs(RouteStop from, RouteStop[] targets)
        {
            return GetCostPairs(from.NodeIndex, _network.CollectStartNodeIds(targets));
        }

        /// <summary>
        /// One-to-many distance and time from a single origin, taken from GetDistanceAndTime with
        /// the options' offset and no limit.
        /// </summary>
        public Coordinate[] GetCostPairs(int from, int[] targets)
        {
            _network.LockHandle.EnterReadLock();
            try
            {
                ValidateNodeIndex(from);

                DynamicArray<Coordinate> results = _search.GetDistanceAndTime(_options.Clone(), _ownerThreadId, from, targets, _options.GetOffset(), StringTable.GetEntry879(), StringTable.GetEntry880(), false, -1);

                if (_reuseCache)
                {
                    _search.ResetSearchState();
                }

                return results.ToArray();
            }
            finally
            {
                _network.LockHandle.ExitReadLock();
            }
        }

        public Coordinate[] GetCostPairs(NetworkNode from, NetworkNode[] targets, int limit)
        {
            return GetCostPairs(from.Index, _network.NodeIds(targets), limit);
        }

        public Coordinate[] GetCostPairs(RouteStop from, RouteStop[] targets, int limit)
        {
            return GetCostPairs(from.NodeIndex, _network.CollectStartNodeIds(targets), limit);
        }

        /// <summary>
        /// Same as above with the caller's limit passed in place of -1.
        /// </summary>
        public Coordinate[] GetCostPairs(int from, int[] targets, int limit)
        {
            _network.LockHandle.EnterReadLock();
            try
            {
                ValidateNodeIndex(from);

                DynamicArray<Coordinate> results = _search.GetDistanceAndTime(_options.Clone(), _ownerThreadId, from, targets, _options.GetOffset(), StringTable.GetEntry879(), StringTable.GetEntry880(), false, limit);

                if (_reuseCache)
                {
                    _search.ResetSearchState();
                }

                return results.ToArray();
            }
            finally
            {
                _network.LockHandle.ExitReadLock();
            }
        }

        /// <summary>
        /// Snaps the coordinates like GetRouteBetweenPoints and returns the distance/time pair for
        /// the chosen nodes.
        /// </summary>
        public Coordinate GetShortestPathCostPair(double x1, double y1, double x2, double y2, bool splitLinks)
        {
            _network.LockHandle.EnterReadLock();
            try
            {
                int from, to;
                if (splitLinks)
                {
                    double fromFraction;
                    RouteLink fromLink = _network.Bounds.FindNearest(x1, y1, out fromFraction);
                    double toFraction;
                    RouteLink toLink = _network.Bounds.FindNearest(x2, y2, out toFraction);
                    if (fromFraction < 0.001)
                        from = fromLink.StartNode.Index;
                    else if (fromFraction > 0.999)
                        from = fromLink.EndNode.Index;
                    else
                        from = _network.SplitLink(fromLink.LinkId(), fromFraction);
                    if (toFraction < 0.001)
                        to = toLink.StartNode.Index;
                    else if (toFraction > 0.999)
                        to = toLink.EndNode.Index;
                    else
                        to = _network.SplitLink(toLink.LinkId(), toFraction);
                }
                else
                {
                    from = _network.Bounds.FindNearest(x1, y1);
                    to = _network.Bounds.FindNearest(x2, y2);
                }

                return GetCostPair(from, to);
            }
            finally
            {
                _network.LockHandle.ExitReadLock();
            }
        }

        /// <summary>
        /// Routes each leg origins[i] to targets[i], possibly across pool jobs, and returns them as
        /// one Segments chain in input order. Both arrays must be non-empty and of equal length.
        /// </summary>
        public RouteChain GetRouteSetCost(RouteStop[] origins, RouteStop[] targets)
        {
            _network.LockHandle.EnterReadLock();
            try
            {
                ValidateMatchingArrays(origins, targets);
                // ComputeRouteChain splits the legs over worker searches; the reset below applies
                // to the main search only.
                RouteChain results = ComputeRouteChain(origins, targets, StringTable.GetEntry881());

                if (_reuseCache)
                {
                    _search.ResetSearchState();
                }

                return results;
            }
            finally
            {
                _network.LockHandle.ExitReadLock();
            }
        }

        /// <summary>
        /// Converts origins to Start stops and targets to End stops with string-table labels, then
        /// routes them pairwise.
        /// </summary>
        public RouteChain GetNodeSetCost(NetworkNode[] origins, NetworkNode[] targets)
        {
            _network.LockHandle.EnterReadLock();
            try
            {
                ValidateMatchingArrays(origins, targets);
                return GetRouteSetCost(RouteStop.CreateFromNodesWithLabels(_network, origins, StopKind.Start, StringTable.GetString243(), null), RouteStop.CreateFromNodesWithLabels(_network, targets, StopKind.End, StringTable.GetString247(), null));
            }
            finally
            {
                _network.LockHandle.ExitReadLock();
            }
        }

        public RouteChain GetIndexSetCost(int[] origins, int[] targets)
        {
            _network.LockHandle.EnterReadLock();
            try
            {
                ValidateMatchingArrays(origins, targets);
                return GetRouteSetCost(RouteStop.CreateFromIndicesWithLabels(_network, origins, StopKind.Start, StringTable.GetString243(), null), RouteStop.CreateFromIndicesWithLabels(_network, targets, StopKind.End, StringTable.GetString247(), null));
            }
            finally
            {
                _network.LockHandle.ExitReadLock();
            }
        }

        /// <summary>
        /// One chain per origin, holding the routes from that origin to each of its own targets;
        /// targets[i] is the target list of origins[i].
        /// </summary>
        public RouteChain[] GetRouteSets(RouteStop[] origins, RouteStop[][] targets)
        {
            _network.LockHandle.EnterReadLock();
            try
            {
                ValidateMatchingArrays(origins, targets);
                RouteChain[] results = ComputeRouteChains(origins, targets, StringTable.GetEntry881());

                if (_reuseCache)
                {
                    _search.ResetSearchState();
                }

                return results;
            }
            finally
            {
                _network.LockHandle.ExitReadLock();
            }
        }

        /// <summary>
        /// Converts the nodes to labelled Start stops and a jagged array of End stops, then routes
        /// them as above.
        /// </summary>
        public RouteChain[] GetRouteSets(NetworkNode[] origins, NetworkNode[][] targets)
        {
            _network.LockHandle.EnterReadLock();
            try
            {
                ValidateMatchingArrays(origins, targets);
                return GetRouteSets(RouteStop.CreateFromNodesWithLabels(_network, origins, StopKind.Start, StringTable.GetString243(), null), RouteStop.CreateJaggedFromNodes(_network, targets, StopKind.End, StringTable.GetString247(), null));
            }
            finally
            {
                _network.LockHandle.ExitReadLock();
            }
        }

        public RouteChain[] GetRouteSets(int[] origins, int[][] targets)
        {
            _network.LockHandle.EnterReadLock();
            try
            {
                ValidateMatchingArrays(origins, targets);
                return GetRouteSets(RouteStop.CreateFromIndicesWithLabels(_network, origins, StopKind.Start, StringTable.GetString243(), null), RouteStop.CreateJaggedFromIndices(_network, targets, StopKind.End, StringTable.GetString247(), null));
            }
            finally
            {
                _network.LockHandle.ExitReadLock();
            }
        }

        /// <summary>
        /// Routes every stop to every stop, itself included, giving an n by n set of chains.
        /// </summary>
        public RouteChain[] GetRouteMatrices(RouteStop[] stops)
        {
            _network.LockHandle.EnterReadLock();
            try
            {
                ValidateArray(stops);
                // With false, each row of targets is the whole stops array; the array is not
                // shortened.
                RouteStop[][] targets = BuildTargets(ref stops, false);
                return GetRouteSets(stops, targets);
            }
            finally
            {
                _network.LockHandle.ExitReadLock();
            }
        }

        /// <summary>
        /// Converts the nodes to indices and delegates to GetCostPairMatrixForIndices, which
        /// returns full route chains for every pair.
        /// </summary>
        public RouteChain[] GetNodeRouteMatrices(NetworkNode[] nodes)
        {
            _network.LockHandle.EnterReadLock();
            try
            {
                ValidateArray(nodes);
                return GetCostPairMatrixForIndices(_network.NodeIds(nodes));
            }
            finally
            {
                _network.LockHandle.ExitReadLock();
            }
        }

        /// <summary>
        /// Every index to every index, routed as chains; BuildTargets gives each row the whole
        /// array.
        /// </summary>
        public RouteChain[] GetCostPairMatrixForIndices(int[] nodes)
        {
            _network.LockHandle.EnterReadLock();
            try
            {
                ValidateArray(nodes);
                int[][] targets = BuildTargets(ref nodes, false);
                return GetRouteSets(nodes, targets);
            }
            finally
            {
                _network.LockHandle.ExitReadLock();
            }
        }

        /// <summary>
        /// Flattens the groups into one pairwise list so that all legs are computed in a single
        /// batch, then cuts the results back into groups of the original sizes. With groups of 2
        /// and 3 legs, routes 0 and 1 form chain 0 and routes 2 to 4 form chain 1.
        /// </summary>
        public RouteChain[] GetRouteSetMatrices(RouteStop[][] origins, RouteStop[][] targets)
        {
            _network.LockHandle.EnterReadLock();
            try
            {
                ValidateMatchingArrays(origins, targets);

                var fromNodesList = new List<RouteStop>();
                var toNodesList = new List<RouteStop>();

                for (int i = 0; i < origins.Length; i++)
                {
                    // Inside each group the origin and target arrays must have the same length,
                    // because legs are paired by position.
                    if (origins[i] == null || targets[i] == null || origins[i].Length != targets[i].Length)
                    {
                        throw new InvalidArgumentRouteException(StringTable.GetEntry882());
                    }

                    for (int j = 0; j < origins[i].Length; j++)
                    {
                        fromNodesList.Add(origins[i][j]);
                        toNodesList.Add(targets[i][j]);
                    }
                }

                RouteChain allRoutes = GetRouteSetCost(fromNodesList.ToArray(), toNodesList.ToArray());

                // GetRouteSetCost returns null when the batch was cancelled before it started.
                if (allRoutes == null)
                    return null;

                Route2[][] grouped = new Route2[origins.Length][];
                int group = 0;
                int position = 0;
                // group and position walk the flat result in the same order the lists were filled:
                // position counts up inside a group and the group advances once position reaches
                // that group's leg count.
                for (int i = 0; i < allRoutes.Count; i++)
                {
                    if (grouped[group] == null)
                    {
                        // Each group's array is allocated the first time one of its legs arrives.
                        grouped[group] = new Route2[origins[group].Length];
                    }

                    grouped[group][position++] = allRoutes[i];
                    if (position >= origins[group].Length)
                    {
                        group++;
                        position = 0;
                    }
                }

                RouteChain[] results = new RouteChain[grouped.Length];
                for (int i = 0; i < grouped.Length; i++)
                {
                    // Each group becomes its own Segments chain.
                    results[i] = new RouteChain(grouped[i], ChainMode.Segments);
                }

                return results;
            }
            finally
            {
                _network.LockHandle.ExitReadLock();
            }
        }

        public RouteChain[] GetRouteSetMatrices(NetworkNode[][] origins, NetworkNode[][] targets)
        {
            _network.LockHandle.EnterReadLock();
            try
            {
                ValidateMatchingArrays(origins, targets);
                return GetRouteSetMatrices(RouteStop.CreateJaggedFromNodes(_network, origins, StopKind.Start, StringTable.GetString243(), null), RouteStop.CreateJaggedFromNodes(_network, targets, StopKind.End, StringTable.GetString247(), null));
            }
            finally
            {
                _network.LockHandle.ExitReadLock();
            }
        }

        public RouteChain[] GetRouteSetMatrices(int[][] origins, int[][] targets)
        {
            _network.LockHandle.EnterReadLock();
            try
            {
                ValidateMatchingArrays(origins, targets);
                return GetRouteSetMatrices(RouteStop.CreateJaggedFromIndices(_network, origins, StopKind.Start, StringTable.GetString243(), null), RouteStop.CreateJaggedFromIndices(_network, targets, StopKind.End, StringTable.GetString247(), null));
            }
            finally
            {
                _network.LockHandle.ExitReadLock();
            }
        }

        /// <summary>
        /// Converts the nodes to indices and builds the full cost matrix for them.
        /// </summary>
        public double[][] GetNodePathMatrices(NetworkNode[] nodes)
        {
            _network.LockHandle.EnterReadLock();
            try
            {
                ValidateArray(nodes);
                return GetIndexPathMatrices(_network.NodeIds(nodes));
            }
            finally
            {
                _network.LockHandle.ExitReadLock();
            }
        }

        public double[][] GetPathMatrices(RouteStop[] stops)
        {
            _network.LockHandle.EnterReadLock();
            try
            {
                ValidateArray(stops);
                // Uses each stop's start node id as gathered by CollectStartNodeIds.
                return GetIndexPathMatrices(_network.CollectStartNodeIds(stops));
            }
            finally
            {
                _network.LockHandle.ExitReadLock();
            }
        }

        /// <summary>
        /// Full n by n cost matrix, diagonal included; each row is the costs from one node to all
        /// nodes in input order.
        /// </summary>
        public double[][] GetIndexPathMatrices(int[] nodes)
        {
            _network.LockHandle.EnterReadLock();
            try
            {
                ValidateArray(nodes);
                int[][] targets = BuildTargets(ref nodes, false);
                return GetMatrixRowsFromIndices(nodes, targets);
            }
            finally
            {
                _network.LockHandle.ExitReadLock();
            }
        }

        /// <summary>
        /// One cost row per origin against that origin's own target list; each target list is
        /// converted to start node ids separately.
        /// </summary>
        public double[][] GetMatrixRows(RouteStop[] origins, RouteStop[][] targets)
        {
            _network.LockHandle.EnterReadLock();
            try
            {
                ValidateMatchingArrays(origins, targets);
                int[][] targetIds = new int[targets.Length][];
                for (int i = 0; i < targets.Length; i++)
                {
                    targetIds[i] = _network.CollectStartNodeIds(targets[i]);
                }
                return GetMatrixRowsFromIndices(_network.CollectStartNodeIds(origins), targetIds);
            }
            finally
            {
                _network.LockHandle.ExitReadLock();
            }
        }

        public double[][] GetMatrixRowsFromNodes(NetworkNode[] origins, NetworkNode[][] targets)
        {
            _network.LockHandle.EnterReadLock();
            try
            {
                ValidateMatchingArrays(origins, targets);
                int[][] targetIds = new int[targets.Length][];
                for (int i = 0; i < targets.Length; i++)
                {
                    targetIds[i] = _network.NodeIds(targets[i]);
                }
                return GetMatrixRowsFromIndices(_network.NodeIds(origins), targetIds);
            }
            finally
            {
                _network.LockHandle.ExitReadLock();
            }
        }

        /// <summary>
        /// Cost rows computed through ComputeCostMatrix with the approximate flag off; row i holds
        /// the costs from origins[i] to each entry of targets[i].
        /// </summary>
        public double[][] GetMatrixRowsFromIndices(int[] origins, int[][] targets)
        {
            _network.LockHandle.EnterReadLock();
            try
            {
                ValidateMatchingArrays(origins, targets);
                double[][] results = ComputeCostMatrix(origins, targets, false, StringTable.GetEntry881());

                if (_reuseCache)
                {
                    _search.ResetSearchState();
                }

                return results;
            }
            finally
            {
                _network.LockHandle.ExitReadLock();
            }
        }

        /// <summary>
        /// No array check here; GetIndexMatrixByMode throws on a null or empty node list.
        /// </summary>
        public double[][] GetMatrixByModeLocal(RouteStop[] stops, DetailLevel mode)
        {
            _network.LockHandle.EnterReadLock();
            try
            {
                return GetIndexMatrixByMode(_network.CollectStartNodeIds(stops), mode);
            }
            finally
            {
                _network.LockHandle.ExitReadLock();
            }
        }

        public double[][] GetNodeMatrixByMode(NetworkNode[] nodes, DetailLevel mode)
        {
            _network.LockHandle.EnterReadLock();
            try
            {
                return GetIndexMatrixByMode(_network.NodeIds(nodes), mode);
            }
            finally
            {
                _network.LockHandle.ExitReadLock();
            }
        }

        /// <summary>
        /// Full computes every ordered pair. Any other mode computes only the pairs above the
        /// diagonal and mirrors them, so costs are taken as symmetric; Approximate also turns on
        /// the approximate search. For four nodes, Full runs four rows of four, while the
        /// triangular modes run rows of three, two and one targets from the first three nodes.
        /// </summary>
        public double[][] GetIndexMatrixByMode(int[] nodes, DetailLevel mode)
        {
            _network.LockHandle.EnterReadLock();
            try
            {
                if (nodes == null || nodes.Length == 0)
                {
                    throw new InvalidArgumentRouteException(StringTable.GetEntry882());
                }
                bool symmetric = mode != DetailLevel.Full;
                // In triangular mode BuildTargets also drops the last node from the local nodes
                // array, since it has no later nodes to route to; the caller's array is not
                // changed because Array.Resize only replaces the parameter's reference.
                int[][] targets = BuildTargets(ref nodes, symmetric);
                double[][] matrix = ComputeCostMatrix(nodes, targets, mode == DetailLevel.Approximate, StringTable.GetEntry881());
                if (symmetric && matrix != null)
                {
                    // MirrorMatrix rebuilds the n by n shape from the n - 1 triangular rows and
                    // copies each value to both sides.
                    matrix = MirrorMatrix(matrix);
                }

                // The main search is reset after the batch, not between rows; worker searches are
                // reset by ProcessWork.
                if (_reuseCache)
                {
                    _search.ResetSearchState();
                }
                return matrix;
            }
            finally
            {
                _network.LockHandle.ExitReadLock();
            }
        }

        public Coordinate[][] GetCostPairsFromNodes(NetworkNode[] nodes)
        {
            _network.LockHandle.EnterReadLock();
            try
            {
                ValidateArray(nodes);
                return GetCostPairsFromIndices(_network.NodeIds(nodes));
            }
            finally
            {
                _network.LockHandle.ExitReadLock();
            }
        }

        public Coordinate[][] GetCostPairsFromRouteNodes(RouteStop[] stops)
        {
            _network.LockHandle.EnterReadLock();
            try
            {
                ValidateArray(stops);
                return GetCostPairsFromIndices(_network.CollectStartNodeIds(stops));
            }
            finally
            {
                _network.LockHandle.ExitReadLock();
            }
        }

        /// <summary>
        /// Full distance/time matrix for the nodes, each row over every node in input order.
        /// </summary>
        public Coordinate[][] GetCostPairsFromIndices(int[] nodes)
        {
            _network.LockHandle.EnterReadLock();
            try
            {
                ValidateArray(nodes);
                int[][] targets = BuildTargets(ref nodes, false);
                return GetCostPairIndexMatrices(nodes, targets);
            }
            finally
            {
                _network.LockHandle.ExitReadLock();
            }
        }

        public Coordinate[][] GetCostPairRouteMatrices(RouteStop[] origins, RouteStop[][] targets)
        {
            _network.LockHandle.EnterReadLock();
            try
            {
                ValidateMatchingArrays(origins, targets);
                int[][] targetIds = new int[targets.Length][];
                for (int i = 0; i < targets.Length; i++)
                {
                    targetIds[i] = _network.CollectStartNodeIds(targets[i]);
                }
                return GetCostPairIndexMatrices(_network.CollectStartNodeIds(origins), targetIds);
            }
            finally
            {
                _network.LockHandle.ExitReadLock();
            }
        }

        public Coordinate[][] GetCostPairNodeMatrices(NetworkNode[] origins, NetworkNode[][] targets)
        {
            _network.LockHandle.EnterReadLock();
            try
            {
                ValidateMatchingArrays(origins, targets);
                int[][] targetIds = new int[targets.Length][];
                for (int i = 0; i < targets.Length; i++)
                {
                    targetIds[i] = _network.NodeIds(targets[i]);
                }
                return GetCostPairIndexMatrices(_network.NodeIds(origins), targetIds);
            }
            finally
            {
                _network.LockHandle.ExitReadLock();
            }
        }

        /// <summary>
        /// Distance/time rows through ComputeCostPairMatrix with the approximate flag off; row i
        /// pairs origins[i] with each entry of targets[i].
        /// </summary>
        public Coordinate[][] GetCostPairIndexMatrices(int[] origins, int[][] targets)
        {
            _network.LockHandle.EnterReadLock();
            try
            {
                ValidateMatchingArrays(origins, targets);
                Coordinate[][] results = ComputeCostPairMatrix(origins, targets, false, StringTable.GetEntry881());

                if (_reuseCache)
                {
                    _search.ResetSearchState();
                }

                return results;
            }
            finally
            {
                _network.LockHandle.ExitReadLock();
            }
        }

        public Coordinate[][] GetCostPairsByMode(RouteStop[] stops, DetailLevel mode)
        {
            _network.LockHandle.EnterReadLock();
            try
            {
                return GetCostPairsByIndexMode(_network.CollectStartNodeIds(stops), mode);
            }
            finally
            {
                _network.LockHandle.ExitReadLock();
            }
        }

        public Coordinate[][] GetCostPairsByNodeMode(NetworkNode[] nodes, DetailLevel mode)
        {
            _network.LockHandle.EnterReadLock();
            try
            {
                return GetCostPairsByIndexMode(_network.NodeIds(nodes), mode);
            }
            finally
            {
                _network.LockHandle.ExitReadLock();
            }
        }

        /// <summary>
        /// Distance/time counterpart of GetIndexMatrixByMode: Full computes every ordered pair,
        /// other modes compute the upper triangle and mirror it.
        /// </summary>
        public Coordinate[][] GetCostPairsByIndexMode(int[] nodes, DetailLevel mode)
        {
            _network.LockHandle.EnterReadLock();
            try
            {
                if (nodes == null || nodes.Length == 0)
                {
                    throw new InvalidArgumentRouteException(StringTable.GetEntry882());
                }
                bool symmetric = mode != DetailLevel.Full;
                int[][] targets = BuildTargets(ref nodes, symmetric);
                Coordinate[][] matrix = ComputeCostPairMatrix(nodes, targets, mode == DetailLevel.Approximate, StringTable.GetEntry881());
                if (symmetric && matrix != null)
                {
                    matrix = MirrorMatrix(matrix);
                }

                if (_reuseCache)
                {
                    _search.ResetSearchState();
                }
                return matrix;
            }
            finally
            {
                _network.LockHandle.ExitReadLock();
            }
        }

        /// <summary>
        /// upper has n - 1 rows and row i holds the costs to nodes i + 1 to n - 1, so column j sits
        /// at upper[i][j - (i + 1)]. For n = 3, upper [[c01, c02], [c12]] becomes a 3 by 3 matrix
        /// with c01 at both [0][1] and [1][0]; the diagonal keeps its default 0.
        /// </summary>
        private double[][] MirrorMatrix(double[][] upper)
        {
            double[][] full = new double[upper.Length + 1][];
            for (int i = 0; i < upper.Length + 1; i++)
            {
                full[i] = new double[upper.Length + 1];
            }

            for (int i = 0; i < upper.Length; i++)
            {
                for (int j = i + 1; j < upper.Length + 1; j++)
                {
                    full[i][j] = full[j][i] = upper[i][j - (i + 1)];
                }
            }

            return full;
        }

        /// <summary>
        /// Same mirroring for distance/time pairs; the diagonal keeps the default Coordinate value.
        /// </summary>
        private Coordinate[][] MirrorMatrix(Coordinate[][] upper)
        {
            Coordinate[][] full = new Coordinate[upper.Length + 1][];
            for (int i = 0; i < upper.Length + 1; i++)
            {
                full[i] = new Coordinate[upper.Length + 1];
            }

            for (int i = 0; i < upper.Length; i++)
            {
                for (int j = i + 1; j < upper.Length + 1; j++)
                {
                    full[i][j] = full[j][i] = upper[i][j - (i + 1)];
                }
            }

            return full;
        }

        /// <summary>
        /// Triangular mode gives row i the nodes after i and removes the last node from nodes; full
        /// mode gives every row the same nodes array. For [a, b, c] triangular gives origins [a, b]
        /// with targets [[b, c], [c]].
        /// </summary>
        private int[][] BuildTargets(ref int[] nodes, bool upperTriangle)
        {
            if (upperTriangle)
            {
                // A single node leaves zero rows, and the resized array is empty.
                int[][] targets = new int[nodes.Length - 1][];
                for (int i = 0; i < nodes.Length - 1; i++)
                {
                    targets[i] = new int[nodes.Length - i - 1];
                    for (int j = i + 1; j < nodes.Length; j++)
                    {
                        targets[i][j - (i + 1)] = nodes[j];
                    }
                }
                Array.Resize<int>(ref nodes, nodes.Length - 1);
                return targets;
            }
            else
            {
                int[][] targets = new int[nodes.Length][];
                for (int i = 0; i < nodes.Length; i++)
                {
                    // Every row refers to one shared array, not a copy, so a change to one row
                    // shows in all of them.
                    targets[i] = nodes;
                }
                return targets;
            }
        }

        /// <summary>
        /// RouteStop version of the target builder, with the same triangular and full shapes.
        /// </summary>
        private RouteStop[][] BuildTargets(ref RouteStop[] stops, bool upperTriangle)
        {
            if (upperTriangle)
            {
                RouteStop[][] targets = new RouteStop[stops.Length - 1][];
                for (int i = 0; i < stops.Length - 1; i++)
                {
                    targets[i] = new RouteStop[stops.Length - i - 1];
                    for (int j = i + 1; j < stops.Length; j++)
                    {
                        targets[i][j - (i + 1)] = stops[j];
                    }
                }
                Array.Resize<RouteStop>(ref stops, stops.Length - 1);
                return targets;
            }
            else
            {
                RouteStop[][] targets = new RouteStop[stops.Length][];
                for (int i = 0; i < stops.Length; i++)
                {
                    targets[i] = stops;
                }
                return targets;
            }
        }

        /// <summary>
        /// Turns solver routes into chains. allStops puts the depot at index 0 and destination k at
        /// index k + 1, matching the numbering of the fleet matrix, so each pair of consecutive
        /// NodeIndexes is one leg. All legs are routed in one batch, then each chain gets its
        /// departure time, stop kinds, cost scale and mode.
        /// </summary>
        internal RouteChain[] BuildFleetRoutes(FleetResult result, FleetCalculationOptions settings, FleetRouteOptions request, RouteStop depot, RouteStop[] destinations)
        {
            _network.LockHandle.EnterReadLock();
            try
            {
                ValidateArray(destinations);

                // A missing result or one with no routes gives null rather than an empty array.
                if (result == null || result.NrRoutes == 0)
                {
                    return null;
                }

                List<RouteStop> allStops = new List<RouteStop>(destinations.Length + 1);
                allStops.Add(depot);
                allStops.AddRange(destinations);

                RouteStop[][] origins = new RouteStop[result.NrRoutes][];
                RouteStop[][] targets = new RouteStop[result.NrRoutes][];
                for (int j = 0; j < result.NrRoutes; j++)
                {
                    var route = result.Routes[j];
                    // A route of k nodes gives k - 1 legs. NodeIndexes [0, 3, 1, 0] gives depot to
                    // destinations[2], destinations[2] to destinations[0], and destinations[0]
                    // back to the depot.
                    origins[j] = new RouteStop[route.NodeCount - 1];
                    targets[j] = new RouteStop[route.NodeCount - 1];
                    for (int i = 0; i < route.NodeCount - 1; i++)
                    {
                        origins[j][i] = allStops[route.NodeIndexes[i]];
                        targets[j][i] = allStops[route.NodeIndexes[i + 1]];
                    }
                }

                RouteChain[] chains = GetRouteSetMatrices(origins, targets);

                // Null here means the batch was cancelled before it ran.
                if (chains == null)
                {
                    return null;
                }

                // Any destination with a time window switches every chain to a time-window mode
                // below.
                bool hasTimeWindows = false;
                for (int i = 0; i < destinations.Length; i++)
                {
                    hasTimeWindows = hasTimeWindows || destinations[i].HasTimeWindow;
                }

                for (int i = 0; i < chains.Length; i++)
                {
                    // Each chain departs at the request's planned start time unless the delay
                    // below applies.
                    DateTime departure = request.Start.GetPlannedTime();

                    if (chains[i].Count > 0)
                    {
                        // With time windows requested, or with chain options marked fixed, the
                        // departure is pushed back by the route's slack as computed by GetSlack,
                        // in seconds added to the planned start.
                        if (request.UseTimeWindows || (chains[i].Options != null && chains[i].Options.IsFixed))
                        {
                            double delay = result.Routes[i].GetSlack(settings);
                            departure = request.Start.GetPlannedTime().AddSeconds(delay);
                        }
                    }

                    // These SetKind calls change the RouteStop objects themselves, so stops shared
                    // between chains or with the caller see the new kinds.
                    chains[i][0].Origin().SetKind(StopKind.Start);
                    chains[i].ReanchorStartQuiet(departure);
                    // Only inbound plans mark the final destination as the chain's end.
                    if (request.RouteType2 == FleetRouteType.Inbound)
                        chains[i][chains[i].Count - 1].Destination().SetKind(StopKind.End);

                    // StopIndex picks the vehicle profile for the route; a negative value means
                    // none, and StartOffset is used as the scale instead.
                    int vehicle = result.Routes[i].StopIndex;
                    if (settings.Vehicles != null && vehicle >= 0)
                    {
                        // A vehicle Duration other than 1.0 becomes the CostScale of every leg in
                        // that chain; the vehicle becomes the chain's options either way.
                        if (settings.Vehicles[vehicle].Duration != 1.0d)
                        {
                            for (int j = 0; j < chains[i].Count; j++)
                            {
                                chains[i][j].CostScale = settings.Vehicles[vehicle].Duration;
                            }
                        }
                        chains[i].Options = settings.Vehicles[vehicle];
                    }
                    else if (settings.StartOffset != 1.0d)
                    {
                        for (int j = 0; j < chains[i].Count; j++)
                        {
                            chains[i][j].CostScale = settings.StartOffset;
                        }
                    }

                    // The mode is the same for every chain, decided by whether any destination had
                    // a time window.
                    if (hasTimeWindows)
                    {
                        chains[i].Mode = ChainMode.FleetWithTimeWindows;
                    }
                    else
                    {
                        chains[i].Mode = ChainMode.Fleet;
                    }
                }

                return chains;
            }
            finally
            {
                _network.LockHandle.ExitReadLock();
            }
        }

        /// <summary>
        /// Validates the depot and converts the destinations to ids; the destination array is used
        /// without its own null check here.
        /// </summary>
        internal RouteChain[] BuildFleetRoutes(FleetResult result, FleetCalculationOptions settings, FleetRouteOptions request, NetworkNode depot, NetworkNode[] destinations)
        {
            _network.LockHandle.EnterReadLock();
            try
            {
                ValidateNode(depot);
                return BuildFleetRoutes(result, settings, request, depot.Index, _network.NodeIds(destinations));
            }
            finally
            {
                _network.LockHandle.ExitReadLock();
            }
        }

        /// <summary>
        /// Builds a Start-kind depot stop with a string-table label and Destination-kind stops
        /// labelled with a string-table prefix and a number from 1, then builds the chains from
        /// them.
        /// </summary>
        internal RouteChain[] BuildFleetRoutes(FleetResult result, FleetCalculationOptions settings, FleetRouteOptions request, int depot, int[] destinations)
        {
            _network.LockHandle.EnterReadLock();
            try
            {
                ValidateArray(destinations);
                RouteStop depotStop = new RouteStop(_network, depot, StopKind.Start, StringTable.GetString126(), null);
                RouteStop[] destinationStops = new RouteStop[destinations.Length];
                for (int i = 0; i < destinations.Length; i++)
                {
                    destinationStops[i] = new RouteStop(_network, destinations[i], StopKind.Destination, StringTable.GetEntry883() + (i + 1), null);
                }

                return BuildFleetRoutes(result, settings, request, depotStop, destinationStops);
            }
            finally
            {
                _network.LockHandle.ExitReadLock();
            }
        }

        /// <summary>
        /// matrix is indexed in the order of ordered; this maps it back to the order of original.
        /// positions[i] is where original[i] sits in ordered, and the result cell [i][j] is read
        /// from matrix[positions[i]][positions[j]]. With original [7, 4, 9] and ordered [9, 7, 4],
        /// positions is [1, 2, 0]. When a value occurs twice, the last match wins.
        /// </summary>
        private double[][] ReorderMatrix(double[][] matrix, int[] original, int[] ordered)
        {
            int[] positions = new int[original.Length];
            for (int i = 0; i < original.Length; i++)
            {
                for (int j = 0; j < original.Length; j++)
                {
                    if (original[i] == ordered[j])
                    {
                        positions[i] = j;
                    }
                }
            }

            double[][] results = new double[original.Length][];
            for (int i = 0; i < original.Length; i++)
            {
                results[i] = new double[original.Length];
                for (int j = 0; j < original.Length; j++)
                {
                    results[i][j] = matrix[positions[i]][positions[j]];
                }
            }

            return results;
        }

        /// <summary>
        /// Distance/time version of the reordering, with the same position lookup.
        /// </summary>
        private Coordinate[][] ReorderMatrix(Coordinate[][] matrix, int[] original, int[] ordered)
        {
            int[] positions = new int[original.Length];
            for (int i = 0; i < original.Length; i++)
            {
                for (int j = 0; j < original.Length; j++)
                {
                    if (original[i] == ordered[j])
                    {
                        positions[i] = j;
                    }
                }
            }

            Coordinate[][] results = new Coordinate[original.Length][];
            for (int i = 0; i < original.Length; i++)
            {
                results[i] = new Coordinate[original.Length];
                for (int j = 0; j < original.Length; j++)
                {
                    results[i][j] = matrix[positions[i]][positions[j]];
                }
            }

            return results;
        }

        /// <summary>
        /// Orders nodes from the largest to the smallest sum of straight-line costs to all others,
        /// from a matrix built with accuracy temporarily set to StraightLine and progress reporting
        /// muted. Sums [5, 9, 3] for nodes [a, b, c] sort ascending to [c, a, b] and reverse to [b,
        /// a, c]. Null or empty input returns null.
        /// </summary>
        private int[] OrderByRemoteness(int[] nodes)
        {
            if (nodes == null || nodes.Length == 0)
            {
                return null;
            }

            double[][] matrix;

            // GetMatrixForIndices reads the accuracy from _options, so it is switched here and
            // restored in the finally block even if the matrix build throws.
            DistanceMatrixAccuracy previousAccuracy = _options.GetMatrixAccuracy();
            _options.SetMatrixAccuracy(DistanceMatrixAccuracy.StraightLine);

            try
            {
                // Progress is muted only when it was on, so a reporter that was already muted is
                // not switched back on afterwards.
                if (_progress != null && !_progress.DisableProgress)
                {
                    _progress.DisableProgress = true;
                    try
                    {
                        matrix = GetMatrixForIndices(nodes);
                    }
                    finally
                    {
                        _progress.DisableProgress = false;
                    }
                }
                else
                {
                    matrix = GetMatrixForIndices(nodes);
                }
            }
            finally
            {
                _options.SetMatrixAccuracy(previousAccuracy);
            }

            double[] sums = new double[nodes.Length];
            for (int i = 0; i < nodes.Length; i++)
            {
                double sum = 0d;
                for (int j = 0; j < nodes.Length; j++)
                {
                    sum += matrix[i][j];
                }
                sums[i] = sum;
            }

            // The input is cloned because Array.Sort reorders the key and item arrays together;
            // nodes with equal sums may end up in any order.
            int[] ordered = (int[])nodes.Clone();

            Array.Sort<double, int>(sums, ordered);
            Array.Reverse(ordered);
            return ordered;
        }

        /// <summary>
        /// Returns 0 for every count.
        /// </summary>
        private double GetDefaultAlpha(int count)
        {
            return 0d;
        }

        /// <summary>
        /// Time limit grows linearly with the stop count: 40 stops give 2.0, which the tour loop
        /// compares with watch.Seconds.
        /// </summary>
        private double GetDefaultTimeLimit(int count)
        {
            return count * 0.05;
        }

        /// <summary>
        /// Start-to-end tour between snapped coordinates with via points in between.
        /// </summary>
        public RouteChain CalculateSpeedRoute(double startX, double startY, double endX, double endY, double[] viaX, double[] viaY, bool snap)
        {
            return CalculateSpeedRouteKind(startX, startY, endX, endY, viaX, viaY, TourKind.StartToEnd, snap);
        }

        /// <summary>
        /// Snaps start, each via point and end to their nearest nodes, forwarding the snap flag,
        /// then solves the tour over those nodes in that order. viaX and viaY must be non-empty and
        /// of equal length.
        /// </summary>
        public RouteChain CalculateSpeedRouteKind(double startX, double startY, double endX, double endY, double[] viaX, double[] viaY, TourKind kind, bool snap)
        {
            _network.LockHandle.EnterReadLock();
            try
            {
                ValidateMatchingArrays(viaX, viaY);

                List<NetworkNode> nodes = new List<NetworkNode>();
                nodes.Add(_network.Bounds.FindNearestNode(startX, startY, snap));
                for (int j = 0; j < viaX.Length; j++)
                {
                    nodes.Add(_network.Bounds.FindNearestNode(viaX[j], viaY[j], snap));
                }
                nodes.Add(_network.Bounds.FindNearestNode(endX, endY, snap));
                return CalculateNodeRouteKind(nodes.ToArray(), kind);
            }
            finally
            {
                _network.LockHandle.ExitReadLock();
            }
        }

        /// <summary>
        /// Builds the stop list start, waypoints, then end. The end stop is required and
        /// kind-checked only for StartToEnd; other tour kinds leave it out.
        /// </summary>
        public RouteChain CalculateLoopRoute(RouteStop start, RouteStop end, RouteStop[] waypoints, TourKind kind = TourKind.StartToEnd)
        {
            _network.LockHandle.EnterReadLock();
            try
            {
                ValidateNode(start);
                if (start.GetKind() != StopKind.Start)
                {
                    throw new InvalidArgumentRouteException(StringTable.GetEntry884());
                }
                if (kind == TourKind.StartToEnd)
                {
                    ValidateNode(end);
                    if (end.GetKind() != StopKind.End)
                    {
                        throw new InvalidArgumentRouteException(StringTable.GetEntry885());
                    }
                }
                ValidateArray(waypoints);
                // With three waypoints, StartToEnd needs 5 slots and the other kinds 4.
                RouteStop[] stops = new RouteStop[waypoints.Length + (kind == TourKind.StartToEnd ? 2 : 1)];
                stops[0] = start;
                for (int i = 0; i < waypoints.Length; i++)
                {
                    stops[i + 1] = waypoints[i];
                }

                if (kind == TourKind.StartToEnd)
                {
                    stops[stops.Length - 1] = end;
                }
                return CalculateRouteKind(stops, kind);
            }
            finally
            {
                _network.LockHandle.ExitReadLock();
            }
        }

        /// <summary>
        /// For kinds other than StartToEnd the end node is ignored and -1 is passed in its place.
        /// </summary>
        public RouteChain CalculateNodeRoute(NetworkNode start, NetworkNode end, NetworkNode[] waypoints, TourKind kind = TourKind.StartToEnd)
        {
            _network.LockHandle.EnterReadLock();
            try
            {
                ValidateNode(start);
                if (kind == TourKind.StartToEnd)
                {
                    ValidateNode(end);
                }
                ValidateArray(waypoints);
                return CalculateIndexRoute(start.Index, kind == TourKind.StartToEnd ? end.Index : -1, _network.NodeIds(waypoints), kind);
            }
            finally
            {
                _network.LockHandle.ExitReadLock();
            }
        }

        /// <summary>
        /// Creates a labelled Start stop, an End stop only for StartToEnd, and Waypoint stops
        /// numbered from 1, then builds the tour from them.
        /// </summary>
        public RouteChain CalculateIndexRoute(int start, int end, int[] waypoints, TourKind kind = TourKind.StartToEnd)
        {
            _network.LockHandle.EnterReadLock();
            try
            {
                ValidateNodeIndex(start);
                if (kind == TourKind.StartToEnd)
                {
                    ValidateNodeIndex(end);
                }
                ValidateArray(waypoints);
                RouteStop startStop = new RouteStop(_network, start, StopKind.Start, StringTable.GetString243(), null);
                RouteStop endStop = kind == TourKind.StartToEnd ? new RouteStop(_network, end, StopKind.End, StringTable.GetString247(), null) : null;
                RouteStop[] viaStops = new RouteStop[waypoints.Length];
                for (int i = 0; i < viaStops.Length; i++)
                {
                    viaStops[i] = new RouteStop(_network, waypoints[i], StopKind.Waypoint, StringTable.GetString245() + (i + 1), null);
                }
                return CalculateLoopRoute(startStop, endStop, viaStops, kind);
            }
            finally
            {
                _network.LockHandle.ExitReadLock();
            }
        }

        /// <summary>
        /// Uses the default alpha and time limit for the stop count.
        /// </summary>
        public RouteChain CalculateRouteKind(RouteStop[] stops, TourKind kind)
        {
            return CalculateRouteWithLimits(stops, kind, GetDefaultAlpha(stops.Length), GetDefaultTimeLimit(stops.Length));
        }

        public RouteChain CalculateNodeRouteKind(NetworkNode[] nodes, TourKind kind)
        {
            return CalculateIndexRouteWithLimits(_network.NodeIds(nodes), kind, GetDefaultAlpha(nodes.Length), GetDefaultTimeLimit(nodes.Length));
        }

        public RouteChain CalculateIndexRouteKind(int[] nodes, TourKind kind)
        {
            return CalculateIndexRouteWithLimits(nodes, kind, GetDefaultAlpha(nodes.Length), GetDefaultTimeLimit(nodes.Length));
        }

        /// <summary>
        /// Solves an ordered tour over the stops. Exactly one Start stop is needed, one End stop
        /// only for StartToEnd, and every other stop must be a Waypoint. With caching enabled in
        /// the options, a full matrix goes to TravelingSalesmanSolver on a separate thread and its
        /// tour order is routed; otherwise the stops are routed in the order given. Returns null on
        /// an invalid matrix, cancellation or any failed leg.
        /// </summary>
        public RouteChain CalculateRouteWithLimits(RouteStop[] stops, TourKind kind, double alpha, double timeLimit)
        {
            if (stops == null)
            {
                throw new ArgumentNullRouteException(StringTable.GetEntry886());
            }
            // StartToEnd needs start, at least one waypoint and end; RoundTrip and OpenEnd need
            // start plus at least one more stop. Other kinds are not counted here.
            if (kind == TourKind.StartToEnd && stops.Length < 3)
            {
                throw new InvalidArgumentRouteException(StringTable.GetEntry887() + kind.ToString());
            }
            if (kind == TourKind.RoundTrip || kind == TourKind.OpenEnd)
            {
                if (stops.Length < 2)
                {
                    throw new InvalidArgumentRouteException(StringTable.GetEntry887() + kind.ToString());
                }
            }

            _network.LockHandle.EnterReadLock();
            try
            {
                int[] nodeIndices = new int[stops.Length];
                int viaNumber = 1;
                bool hasTimeWindows = false;
                bool hasLabels = false;
                int startIndex = -1;
                int endIndex = -1;
                RouteChain results;

                // One pass checks the kinds and gathers node indices, any time window and any
                // existing label.
                for (int i = 0; i < stops.Length; i++)
                {
                    if (stops[i].GetKind() == StopKind.Start)
                    {
                        if (startIndex != -1)
                        {
                            throw new InvalidArgumentRouteException(StringTable.GetEntry888());
                        }
                        startIndex = i;
                    }
                    else if (stops[i].GetKind() == StopKind.End)
                    {
                        // An End stop is accepted only for StartToEnd tours; a second End or
                        // second Start is rejected.
                        if (kind != TourKind.StartToEnd)
                        {
                            throw new InvalidArgumentRouteException(StringTable.GetEntry889());
                        }
                        if (endIndex != -1)
                        {
                            throw new InvalidArgumentRouteException(StringTable.GetEntry890());
                        }
                        endIndex = i;
                    }
                    else if (stops[i].GetKind() != StopKind.Waypoint)
                    {
                        throw new InvalidOperationRouteException(StringTable.GetEntry891());
                    }

                    nodeIndices[i] = stops[i].NodeIndex;
                    hasTimeWindows = hasTimeWindows || stops[i].HasTimeWindow;
                    hasLabels = hasLabels || stops[i].GetLabel() != null;
                }

                if (startIndex == -1)
                {
                    throw new InvalidArgumentRouteException(StringTable.GetEntry892());
                }

                if (endIndex == -1 && kind == TourKind.StartToEnd)
                {
                    throw new InvalidArgumentRouteException(StringTable.GetEntry893());
                }

                viaNumber = 1;
                // Labels are filled in only when no stop has one; then the start and end get fixed
                // labels and waypoints are numbered in list order from 1.
                if (!hasLabels)
                {
                    for (int i = 0; i < stops.Length; i++)
                    {
                        if (stops[i].GetKind() == StopKind.Start)
                        {
                            stops[i].SetLabel(StringTable.GetString243());
                        }
                        else if (stops[i].GetKind() == StopKind.End)
                        {
                            stops[i].SetLabel(StringTable.GetString247());
                        }
                        else if (stops[i].GetKind() == StopKind.Waypoint)
                        {
                            stops[i].SetLabel(StringTable.GetString245() + (viaNumber++));
                        }
                    }
                }

                // Matrix rows follow the order of stops, so the solver's tour values are positions
                // in stops.
                if (_options.GetEnableCaching())
                {
                    // Clearing the flag makes ProcessWork skip its per-job reset while this matrix
                    // is built; the finally block restores it even when the build fails.
                    _resetWorkers = false;
                    double[][] matrix;
                    try
                    {
                        matrix = GetMatrixForIndices(nodeIndices);
                        // A ragged or negative matrix means the tour cannot be solved, so the
                        // method returns null.
                        if (!IsMatrixValid(matrix))
                        {
                            return null;
                        }
                    }
                    finally
                    {
                        _resetWorkers = true;
                    }

                    if (_progress != null)
                    {
                        _progress.RaiseEvent(this, StringTable.GetEntry894(), 0d, false, null);
                    }

                    // State handed to RunSolver; ThreadId names the thread whose read locks
                    // RunSolver releases and re-enters.
                    RouteWorkerState state = new RouteWorkerState();
                    state.Calculation = new TravelingSalesmanSolver(_workerPool, _threads, _network, matrix);
                    state.Calculation.Parallelism = _threads;
                    state.Kind = kind;
                    state.Alpha = alpha;
                    state.TimeLimit = timeLimit;
                    state.StartIndex = startIndex;
                    state.EndIndex = endIndex;
                    state.ThreadId = Thread.CurrentThread.ManagedThreadId;

                    Thread solverThread = new Thread(new ParameterizedThreadStart(RunSolver));
                    // The flag is cleared before the thread starts so the loop below waits for
                    // this run and not an earlier one.
                    _solverDone = false;
                    solverThread.Start(state);

                    // Polls every 10 ms. Progress is elapsed seconds over the time limit, capped
                    // at 1: with a 2-second limit, 0.5 seconds elapsed reports 0.25.
                    Watch watch = new Watch();
                    double fraction = 0d;
                    while (!_solverDone)
                    {
                        if (_cancelled)
                        {
                            try
                            {
                                // Thread.Abort may throw or be refused. Any exception is ignored,
                                // and the call returns null either way, once the solver has handed
                                // this thread's read locks back.
                                solverThread.Abort();
                            }
                            catch
                            {
                            }
                            // Join returns only after RunSolver's finally block has run, so the
                            // read locks are held again before the method returns.
                            solverThread.Join();
                            return null;
                        }

                        fraction = Math.Min(watch.Seconds / timeLimit, 1d);

                        if (fraction > 0d && _progress != null)
                        {
                            _progress.RaiseEvent(this, StringTable.GetEntry894(), fraction, false, null);
                        }

                        Thread.Sleep(10);
                    }

                    if (_progress != null)
                    {
                        _progress.RaiseEvent(this, StringTable.GetEntry894(), 1d, true, null);
                    }

                    // Fewer than two positions cannot form a leg, so the method returns null.
                    int[] tour = state.Calculation.Tour;
                    if (tour == null || tour.Length < 2)
                    {
                        return null;
                    }

                    // RoundTrip adds a closing leg from the last position back to the first: tour
                    // [0, 2, 1, 3] gives 0-2, 2-1, 1-3 and 3-0, while other kinds stop after 1-3.
                    int legCount = kind == TourKind.RoundTrip ? tour.Length : tour.Length - 1;
                    RouteStop[] fromStops = new RouteStop[legCount];
                    RouteStop[] toStops = new RouteStop[legCount];
                    for (int i = 0; i < legCount; i++)
                    {
                        // Reached only for the closing RoundTrip leg, since other kinds stop one
                        // index earlier.
                        if (i == tour.Length - 1)
                        {
                            fromStops[i] = stops[tour[i]];
                            toStops[i] = stops[tour[0]];
                        }
                        else
                        {
                            fromStops[i] = stops[tour[i]];
                            toStops[i] = stops[tour[i + 1]];
                        }
                    }
                    // The legs in tour order are routed as one batch, each pair in its own route.
                    results = GetRouteSetCost(fromStops, toStops);
                }
                else
                {
                    // Without caching, the start is swapped to the front and the end to the back
                    // of the caller's stops array, in place, and the remaining stops keep their
                    // order.
                    int legCount = kind == TourKind.RoundTrip ? stops.Length : stops.Length - 1;
                    RouteStop[] fromStops = new RouteStop[legCount];
                    RouteStop[] toStops = new RouteStop[legCount];

                    if (startIndex != 0)
                    {
                        RouteStop swap = stops[startIndex];
                        stops[startIndex] = stops[0];
                        stops[0] = swap;
                    }
                    if (endIndex != -1 && endIndex != stops.Length - 1)
                    {
                        RouteStop swap = stops[endIndex];
                        stops[endIndex] = stops[stops.Length - 1];
                        stops[stops.Length - 1] = swap;
                    }

                    // Consecutive stops form the legs; for RoundTrip the last leg returns to
                    // stops[0].
                    for (int i = 0; i < legCount; i++)
                    {
                        if (i == stops.Length - 1)
                        {
                            fromStops[i] = stops[i];
                            toStops[i] = stops[0];
                        }
                        else
                        {
                            fromStops[i] = stops[i];
                            toStops[i] = stops[i + 1];
                        }
                    }
                    results = GetRouteSetCost(fromStops, toStops);
                }

                if (_progress != null)
                {
                    _progress.RaiseEvent(this, StringTable.GetEntry895(), 1d, true, null);
                }

                // A cancelled calculation gives no chain, and one unroutable leg fails the whole
                // tour.
                if (results == null)
                {
                    // A null chain here means the batch never ran.
                    return null;
                }
                for (int i = 0; i < results.Count; i++)
                {
                    if (results[i] == null)
                    {
                        return null;
                    }
                }

                // The mode records whether any stop had a time window.
                results.Mode = hasTimeWindows ? ChainMode.TourWithTimeWindows : ChainMode.Tour;

                if (_options.GetPenalties() != null)
                {
                    _options.GetPenalties().Record(results, false, new DateTime(0L));
                }

                return results;
            }
            finally
            {
                _network.LockHandle.ExitReadLock();
            }
        }

        /// <summary>
        /// Converts the nodes to indices and solves the tour with the given limits.
        /// </summary>
        public RouteChain CalculateNodeRouteWithLimits(NetworkNode[] nodes, TourKind kind, double alpha, double timeLimit)
        {
            return CalculateIndexRouteWithLimits(_network.NodeIds(nodes), kind, alpha, timeLimit);
        }

        /// <summary>
        /// The first node becomes the Start stop, the last becomes End for StartToEnd, and every
        /// other node becomes a numbered Waypoint, whatever the tour kind.
        /// </summary>
        public RouteChain CalculateIndexRouteWithLimits(int[] nodes, TourKind kind, double alpha, double timeLimit)
        {
            if (nodes == null)
            {
                throw new ArgumentNullRouteException(StringTable.GetEntry896());
            }

            RouteStop[] stops = new RouteStop[nodes.Length];
            int viaNumber = 1;
            for (int i = 0; i < nodes.Length; i++)
            {
                if (i == 0)
                {
                    stops[i] = new RouteStop(_network, nodes[i], StopKind.Start, StringTable.GetString243(), null);
                }
                else if (kind == TourKind.StartToEnd && i == nodes.Length - 1)
                {
                    stops[i] = new RouteStop(_network, nodes[i], StopKind.End, StringTable.GetString247(), null);
                }
                else
                {
                    stops[i] = new RouteStop(_network, nodes[i], StopKind.Waypoint, StringTable.GetString245() + (viaNumber++), null);
                }
            }
            return CalculateRouteWithLimits(stops, kind, alpha, timeLimit);
        }

        /// <summary>
        /// Runs on the solver thread. It releases every read lock held by the calling thread,
        /// identified by state.ThreadId, for the length of the solve, then re-enters them and
        /// clears WakeOnlyAppend in the finally block. _solverDone is set last, so the waiting loop
        /// resumes only after the locks are back.
        /// </summary>
        private void RunSolver(object argument)
        {
            RouteWorkerState state = (RouteWorkerState)argument;
            try
            {
                _network.LockHandle.WakeOnlyAppend = true;
                _network.LockHandle.ExitAllReadLocks(state.ThreadId);
                state.Calculation.SolveWithTimeLimit(state.Kind, state.StartIndex, state.EndIndex, state.Alpha, state.TimeLimit);
            }
            finally
            {
                _network.LockHandle.ReEnterAllReadLocks(state.ThreadId);
                _network.LockHandle.WakeOnlyAppend = false;
                _solverDone = true;
            }
        }

        /// <summary>
        /// Runs ComputeReach from the request's nodes with its maximum duration and speeds and
        /// returns only the per-node costs.
        /// </summary>
        public DynamicArray<double> GetRouteCost(RouteRequest request)
        {
            _network.LockHandle.EnterReadLock();
            try
            {
                RouteSearch.CacheResult reach = _search.ComputeReach(_options.Clone(), _ownerThreadId, request.NodeIndices2, request.MaxDuration2, request.Speeds2, StringTable.GetEntry897(), StringTable.GetEntry898());
                if (_reuseCache)
                {
                    _search.ResetSearchState();
                }
                return reach.Costs;
            }
            finally
            {
                _network.LockHandle.ExitReadLock();
            }
        }

        /// <summary>
        /// Costs from all nodes of the path taken together as origins, with no targets and the
        /// options' offset.
        /// </summary>
        public DynamicArray<double> GetPathDurations(Route2 path)
        {
            if (path == null || path.NodeIds == null)
            {
                throw new ArgumentNullRouteException(StringTable.GetEntry899());
            }
            return GetDurationMatrix(path.NodeIds, null, _options.GetOffset());
        }

        /// <summary>
        /// Same as above with the caller's offset; an offset of zero or less falls back to the
        /// options' offset in GetDurationMatrix.
        /// </summary>
        public DynamicArray<double> GetPathDurations(Route2 path, double offset)
        {
            if (path == null || path.NodeIds == null)
            {
                throw new ArgumentNullRouteException(StringTable.GetEntry899());
            }
            return GetDurationMatrix(path.NodeIds, null, offset);
        }

        /// <summary>
        /// Costs from a single validated node index, with no targets.
        /// </summary>
        public DynamicArray<double> GetNodeDuration(int node)
        {
            ValidateNodeIndex(node);
            return GetDurationMatrix(new int[] { node }, null, _options.GetOffset());
        }

        public DynamicArray<double> GetNodeDurations(NetworkNode node)
        {
            ValidateNode(node);
            return GetDurationMatrix(new int[] { node.Index }, null, _options.GetOffset());
        }

        public DynamicArray<double> GetRouteNodeDurations(RouteStop stop)
        {
            ValidateNode(stop);
            // Uses the stop's Node object for the origin, while ValidateNode checks its NodeIndex.
            return GetDurationMatrix(new int[] { stop.Node.Index }, null, _options.GetOffset());
        }

        public DynamicArray<double> GetDurationFromIndex(int node, double offset)
        {
            ValidateNodeIndex(node);
            return GetDurationMatrix(new int[] { node }, null, offset);
        }

        public DynamicArray<double> GetDurationFromNode(NetworkNode node, double offset)
        {
            ValidateNode(node);
            return GetDurationMatrix(new int[] { node.Index }, null, offset);
        }

        public DynamicArray<double> GetDurationFromRouteNode(RouteStop stop, double offset)
        {
            ValidateNode(stop);
            return GetDurationMatrix(new int[] { stop.Node.Index }, null, offset);
        }

        /// <summary>
        /// Passes the nodes unchanged as origins to GetDurationMatrix, with no targets and the
        /// options' offset.
        /// </summary>
        public DynamicArray<double> SortByDistance(int[] nodes)
        {
            return GetDurationMatrix(nodes, null, _options.GetOffset());
        }

        public DynamicArray<double> GetNodeDurations(NetworkNode[] nodes)
        {
            return GetDurationMatrix(_network.NodeIds(nodes), null, _options.GetOffset());
        }

        public DynamicArray<double> GetStopDurations(RouteStop[] stops)
        {
            return GetDurationMatrix(_network.CollectStartNodeIds(stops), null, _options.GetOffset());
        }

        public DynamicArray<double> GetDurationsWithSpeed(int[] nodes, double offset)
        {
            return GetDurationMatrix(nodes, null, offset);
        }

        public DynamicArray<double> GetNodeDurations(NetworkNode[] nodes, double offset)
        {
            return GetDurationMatrix(_network.NodeIds(nodes), null, offset);
        }

        public DynamicArray<double> GetRouteNodeDurationsWithSpeed(RouteStop[] stops, double offset)
        {
            return GetDurationMatrix(_network.CollectStartNodeIds(stops), null, offset);
        }

        /// <summary>
        /// Start node ids of both stop arrays are passed as origins and targets.
        /// </summary>
        public DynamicArray<double> GetPairwiseDistances(RouteStop[] origins, RouteStop[] targets)
        {
            return GetDurationMatrix(_network.CollectStartNodeIds(origins), _network.CollectStartNodeIds(targets), _options.GetOffset());
        }

        public DynamicArray<double> GetPairwiseDistances(NetworkNode[] origins, NetworkNode[] targets)
        {
            return GetDurationMatrix(_network.NodeIds(origins), _network.NodeIds(targets), _options.GetOffset());
        }

        public DynamicArray<double> GetDurationPair(int[] origins, int[] targets)
        {
            return GetDurationMatrix(origins, targets, _options.GetOffset());
        }

        public DynamicArray<double> GetDurationMatrix(RouteStop[] origins, RouteStop[] targets, double offset)
        {
            return GetDurationMatrix(_network.CollectStartNodeIds(origins), _network.CollectStartNodeIds(targets), offset);
        }

        public DynamicArray<double> GetDurationMatrix(NetworkNode[] origins, NetworkNode[] targets, double offset)
        {
            return GetDurationMatrix(_network.NodeIds(origins), _network.NodeIds(targets), offset);
        }

        /// <summary>
        /// An offset of zero or less is replaced by the options' offset, so passing 0 means use the
        /// default. ComputeMatrix gets limit 0 here, where the one-to-many methods pass -1 or a
        /// caller value.
        /// </summary>
        public DynamicArray<double> GetDurationMatrix(int[] origins, int[] targets, double offset)
        {
            _network.LockHandle.EnterReadLock();
            try
            {
                if (offset <= 0d)
                {
                    offset = _options.GetOffset();
                }
                DynamicArray<double> results = _search.ComputeMatrix(_options.Clone(), _ownerThreadId, origins, targets, offset, StringTable.GetEntry879(), StringTable.GetEntry880(), false, 0);
                if (_reuseCache)
                {
                    _search.ResetSearchState();
                }
                return results;
            }
            finally
            {
                _network.LockHandle.ExitReadLock();
            }
        }

        /// <summary>
        /// Reachability from one node with no maximum duration; RouteRequest then holds
        /// double.MaxValue.
        /// </summary>
        public RouteGroupAnalyzer.ThresholdNodeGroup GetRouteFromNode(NetworkNode node)
        {
            return CalculateRouteRequest(new RouteRequest(new int[] { node.Index }));
        }

        /// <summary>
        /// Reachability from one node bounded by maxDuration.
        /// </summary>
        public RouteGroupAnalyzer.ThresholdNodeGroup GetRouteFromNodeWithSpeed(NetworkNode node, double maxDuration)
        {
            return CalculateRouteRequest(new RouteRequest(new int[] { node.Index }, maxDuration));
        }

        public RouteGroupAnalyzer.ThresholdNodeGroup GetRouteFromNodes(NetworkNode[] nodes)
        {
            return CalculateRouteRequest(new RouteRequest(_network.NodeIds(nodes)));
        }

        public RouteGroupAnalyzer.ThresholdNodeGroup GetRouteFromNodesWithSpeed(NetworkNode[] nodes, double maxDuration)
        {
            return CalculateRouteRequest(new RouteRequest(_network.NodeIds(nodes), maxDuration));
        }

        /// <summary>
        /// Reachability from all nodes of a path taken together as sources.
        /// </summary>
        public RouteGroupAnalyzer.ThresholdNodeGroup GetRouteFromPath(Route2 path)
        {
            if (path == null || path.NodeIds == null)
            {
                throw new ArgumentNullRouteException(StringTable.GetEntry899());
            }
            return CalculateRouteRequest(new RouteRequest(path.NodeIds));
        }

        public RouteGroupAnalyzer.ThresholdNodeGroup GetRouteFromPathWithSpeed(Route2 path, double maxDuration)
        {
            if (path == null || path.NodeIds == null)
            {
                throw new ArgumentNullRouteException(StringTable.GetEntry899());
            }
            return CalculateRouteRequest(new RouteRequest(path.NodeIds, maxDuration));
        }

        public RouteGroupAnalyzer.ThresholdNodeGroup GetRouteFromIndex(int node)
        {
            return CalculateRouteRequest(new RouteRequest(new int[] { node }));
        }

        public RouteGroupAnalyzer.ThresholdNodeGroup GetRouteFromIndexWithSpeed(int node, double maxDuration)
        {
            return CalculateRouteRequest(new RouteRequest(new int[] { node }, maxDuration));
        }

        public RouteGroupAnalyzer.ThresholdNodeGroup GetRouteFromIndices(int[] nodes)
        {
            return CalculateRouteRequest(new RouteRequest(nodes));
        }

        public RouteGroupAnalyzer.ThresholdNodeGroup GetRouteFromIndicesWithSpeed(int[] nodes, double maxDuration)
        {
            return CalculateRouteRequest(new RouteRequest(nodes, maxDuration));
        }

        /// <summary>
        /// Expands from the request's nodes with ComputeReach, then lists every node whose cost is
        /// not negative and wraps the search arrays in a ThresholdNodeGroup. Returns null for an
        /// empty node set or when ComputeReach gives no result.
        /// </summary>
        public RouteGroupAnalyzer.ThresholdNodeGroup CalculateRouteRequest(RouteRequest request)
        {
            _network.LockHandle.EnterReadLock();
            try
            {
                if (request.NodeIndices2 == null || request.NodeIndices2.Length == 0)
                {
                    return null;
                }
                // The progress text is overridden only during the search and cleared in the
                // finally block, even if ComputeReach throws.
                if (_progress != null)
                {
                    _progress.ProgressTextOverride = StringTable.GetEntry900();
                }
                RouteSearch.CacheResult reach;
                try
                {
                    reach = _search.ComputeReach(_options.Clone(), _ownerThreadId, request.NodeIndices2, request.MaxDuration2, request.Speeds2, StringTable.GetEntry897(), StringTable.GetEntry898());
                }
                finally
                {
                    if (_progress != null)
                    {
                        _progress.ProgressTextOverride = null;
                    }
                }
                if (reach == null)
                {
                    return null;
                }
                // The list is sized by ExpandedCount and filled in node index order with the nodes
                // whose cost is zero or more.
                int[] reached = new int[reach.ExpandedCount];
                int count = 0;
                for (int i = 0; i < reach.Costs.Length; i++)
                {
                    if (reach.Costs[i] >= 0d)
                    {
                        reached[count++] = i;
                    }
                }
                // The group receives the requested nodes as its sources, 0 as the lower bound and
                // the request's maximum duration.
                RouteGroupAnalyzer.ThresholdNodeGroup group = new RouteGroupAnalyzer.ThresholdNodeGroup(_network, reached, reach.LinkKinds, reach.ReachedLinks, reach.BlockedLinks, reach.FrontierLinks, reach.Parents, reach.Origins, reach.Costs, request.NodeIndices2, 0d, request.MaxDuration2);
                if (_reuseCache)
                {
                    _search.ResetSearchState();
                }
                return group;
            }
            finally
            {
                _network.LockHandle.ExitReadLock();
            }
        }

        /// <summary>
        /// Sets the flag, stops a running fleet search and records a cancellation message. The flag
        /// is not cleared here or by the next call, so every later call that checks it returns null
        /// until ClearCancel runs.
        /// </summary>
        public void Cancel()
        {
            _cancelled = true;
            if (_fleetSearch != null)
            {
                _fleetSearch.Cancel();
            }
            _lastError = StringTable.GetEntry901();
        }

        public bool IsCancelled
        {
            get { return _cancelled; }
        }

        /// <summary>
        /// Only this clears the flag set by Cancel or Dispose.
        /// </summary>
        public void ClearCancel()
        {
            _cancelled = false;
        }

        /// <summary>
        /// Plans routes for a fleet: checks the request, builds a cost or distance/time matrix over
        /// the depot and destinations, derives a ConstraintRule per stop, runs FleetSearch and
        /// turns its routes into chains. Failures set LastError and return null; invalid requests
        /// throw.
        /// </summary>
        public RouteList CalculateRoute(FleetRouteOptions request)
        {
            // A null graph is allowed: the lock and node checks are skipped, and a successful run
            // returns a list without chains.
            if (_network != null)
            {
                _network.LockHandle.EnterReadLock();
            }
            // The timeout may be replaced below with a default; the original is kept so the
            // finally block can put it back.
            TimeSpan originalTimeout = request.CalculationTimeout;
            try
            {
                if (_network != null)
                {
                    ValidateNode(request.Start);
                    ValidateArray(request.Destinations);
                }
                _lastError = null;
                if (request.Start == null)
                {
                    throw new InvalidArgumentRouteException(StringTable.GetEntry902());
                }
                if (request.Destinations == null || request.Destinations.Length == 0)
                {
                    throw new ArgumentNullRouteException(StringTable.GetEntry903());
                }
                // The depot must be a Start or End stop.
                if (request.Start.GetKind() != StopKind.Start && request.Start.GetKind() != StopKind.End)
                {
                    throw new InvalidArgumentRouteException(StringTable.GetEntry904());
                }
                for (int i = 0; i < request.Destinations.Length; i++)
                {
                    if (request.Destinations[i].GetKind() != StopKind.Destination)
                    {
                        throw new InvalidArgumentRouteException(StringTable.GetEntry905());
                    }
                }
                // The depot may carry no service duration and no time-window end.
                if (request.Start.ServiceDuration.TotalSeconds > 0d || request.Start.GetTimeWindowEnd().Ticks > 0L)
                {
                    throw new InvalidArgumentRouteException(StringTable.GetEntry906());
                }
                // TimeAndDistance always uses money cost, so the price checks below apply to it.
                if (_options.GetRouteKind() == ComputeMode.TimeAndDistance)
                {
                    request.TimeWindowCost = TimeWindowCostOptions.MoneyCost;
                }
                // Money cost needs vehicles, each with a time or distance price above zero. Prices
                // are averaged over the vehicles, so time prices 30 and 50 give 40. When the
                // options have no constraints, a CostFunction with these averages is stored in
                // _options and stays there for later calls.
                if (request.TimeWindowCost == TimeWindowCostOptions.MoneyCost)
                {
                    if (request.Vehicles == null || request.Vehicles.Segments == null || request.Vehicles.Segments.Length == 0)
                    {
                        throw new InvalidArgumentRouteException(StringTable.GetEntry907());
                    }
                    double distancePrice = 0d;
                    double timePrice = 0d;
                    double fixedPrice = 0d;
                    for (int i = 0; i < request.Vehicles.Segments.Length; i++)
                    {
                        RouteSegment vehicle = request.Vehicles.Segments[i];
                        // && binds tighter than ||, so a vehicle fails when it has no profile or
                        // when both its prices are zero or less.
                        if (vehicle.Profile == null || vehicle.Profile.TimePrice <= 0d && vehicle.Profile.DistancePrice <= 0d)
                        {
                            throw new InvalidArgumentRouteException(StringTable.GetEntry908());
                        }
                        timePrice += vehicle.Profile.TimePrice;
                        distancePrice += vehicle.Profile.DistancePrice;
                        fixedPrice += vehicle.Profile.FixedPrice;
                    }
                    timePrice /= request.Vehicles.Segments.Length;
                    distancePrice /= request.Vehicles.Segments.Length;
                    fixedPrice /= request.Vehicles.Segments.Length;
                    if (_options.GetConstraints() == null)
                    {
                        _options.SetConstraints(new CostFunction(_network.ElevationUnit, distancePrice, timePrice));
                        _options.GetConstraints().FixedPrice = fixedPrice;
                    }
                    if (_options.GetConstraints() == null || _options.GetConstraints().TimePrice <= 0d && _options.GetConstraints().DistancePrice <= 0d)
                    {
                        throw new InvalidArgumentRouteException(StringTable.GetEntry909());
                    }
                }

                List<RouteStop> stops = new List<RouteStop>();
                stops.Add(request.Start);
                stops.AddRange(request.Destinations);
                // The same object twice, depot included, is rejected by reference; distinct
                // objects with equal values pass.
                for (int i = 0; i < stops.Count - 1; i++)
                {
                    for (int j = i + 1; j < stops.Count; j++)
                    {
                        if (ReferenceEquals(stops[i], stops[j]))
                        {
                            throw new InvalidArgumentRouteException(string.Concat(new object[] { StringTable.GetEntry910(), i, StringTable.CachedString638(), j }));
                        }
                    }
                }
                if (request.CostConfig2 == null)
                {
                    throw new InvalidOperationRouteException(StringTable.GetEntry911());
                }
                if (request.Vehicles != null && request.Vehicles.Segments != null)
                {
                    for (int i = 0; i < request.Vehicles.Segments.Length; i++)
                    {
                        if (request.Vehicles.Segments[i].Location == null)
                        {
                            throw new InvalidOperationRouteException(StringTable.GetEntry912());
                        }
                    }
                }
                for (int i = 0; i < request.Destinations.Length; i++)
                {
                    if (request.Destinations[i].GetRestrictions() == null)
                    {
                        throw new InvalidOperationRouteException(StringTable.GetEntry913());
                    }
                }

                // Set when any vehicle location carries rules; it later becomes ForceFullSearch.
                bool hasRules = false;
                if (request.Vehicles != null && request.Vehicles.Segments != null)
                {
                    for (int i = 0; i < request.Vehicles.Segments.Length; i++)
                    {
                        if (request.Vehicles.Segments[i].Location.Rules != null && request.Vehicles.Segments[i].Location.Rules.Length != 0)
                        {
                            hasRules = true;
                        }
                    }
                }
                if (request.CostConfig2 != null && request.CostConfig2.Rules != null)
                {
                    throw new InvalidOperationRouteException(StringTable.GetEntry914());
                }
                // For each destination, each vehicle it allows that has rules may match at most
                // one of those rules; two or more matches throw, with the destination, the count
                // and the vehicle in the message.
                if (hasRules)
                {
                    for (int i = 0; i < request.Destinations.Length; i++)
                    {
                        RouteCandidate candidate = request.Destinations[i].GetRestrictions();
                        for (int j = 0; j < request.Vehicles.Segments.Length; j++)
                        {
                            RouteSegment vehicle = request.Vehicles.Segments[j];
                            if (candidate.AllowsEndpoint(vehicle) && vehicle.Location != null && vehicle.Location.Rules != null && vehicle.Location.Rules.Length != 0)
                            {
                                int matches = 0;
                                for (int k = 0; k < vehicle.Location.Rules.Length; k++)
                                {
                                    if (vehicle.Location.Rules[k].Applies(candidate))
                                    {
                                        matches++;
                                    }
                                }
                                if (matches > 1)
                                {
                                    throw new InvalidOperationRouteException(string.Concat(new object[] { StringTable.GetEntry915(), i, StringTable.GetEntry916(), matches, StringTable.GetEntry917(), j, StringTable.GetEntry918() }));
                                }
                            }
                        }
                    }
                }

                bool hasTimeWindows = false;
                bool needsTiming = false;
                bool hasKinds = false;
                bool hasPriorities = false;
                bool hasOffCargo = false;
                bool hasOnCargo = false;
                bool hasConstrained = false;
                bool parallel = false;
                // Index 0 is the depot rule and index i the rule of destination i - 1, the same
                // numbering as the matrix rows.
                ConstraintRule[] rules = new ConstraintRule[stops.Count];
                rules[0] = ConstraintRule.CreateDepot();
                for (int i = 1; i < rules.Length; i++)
                {
                    // Each rule is built from its destination and the depot's planned start time.
                    rules[i] = new ConstraintRule(request.Destinations[i - 1], request.Start.GetPlannedTime());
                    if (rules[i].Candidate != null && rules[i].Candidate.Priority != 0)
                    {
                        hasPriorities = true;
                    }
                    if (rules[i].Candidate.IsConstrained)
                    {
                        hasConstrained = true;
                    }
                    if (rules[i].Candidate.CargoType == ToggleState.Off)
                    {
                        hasOffCargo = true;
                    }
                    else
                    {
                        hasOnCargo = true;
                    }
                    if (rules[i].Kind != 0)
                    {
                        hasKinds = true;
                    }
                    if (rules[i].HasReadyTime || rules[i].HasDueTime)
                    {
                        hasTimeWindows = true;
                    }
                    if (rules[i].IsParallel)
                    {
                        parallel = true;
                    }
                    if (rules[i].RequiresTiming())
                    {
                        needsTiming = true;
                    }
                }
                // Each destination sets either the Off or the On flag. When none is Off and some
                // are On, every destination's cargo type is switched to Off in the request's own
                // restriction objects, and the flags are swapped to match.
                if (!hasOffCargo & hasOnCargo)
                {
                    for (short i = 1; i < rules.Length; i++)
                    {
                        rules[i].Candidate.CargoType = ToggleState.Off;
                    }
                    hasOffCargo = true;
                    hasOnCargo = false;
                }

                // With no timing, or a zero calculation-time timeout, the timeout becomes 0.1
                // seconds per destination, or 0.2 with time windows: 50 destinations with windows
                // give 10 seconds.
                if (request.CalculationTiming2 == null || (request.CalculationTimeout.Ticks == 0L && request.CalculationTiming2.TimeType == TimingType.CalculationTime))
                {
                    request.CalculationTimeout = TimeSpan.FromSeconds(request.Destinations.Length * (hasTimeWindows ? 0.2 : 0.1));
                }

                if (hasTimeWindows)
                {
                    // Time windows need a planned start time with a non-zero tick count.
                    if (request.Start.GetPlannedTime().Ticks == 0L)
                    {
                        throw new InvalidArgumentRouteException(StringTable.GetEntry919());
                    }
                }
                // | binds tighter than &&, so this throws when either time windows or
                // timing-dependent rules exist and the mode is neither Fastest nor
                // TimeAndDistance.
                if (hasTimeWindows | needsTiming && _options.GetRouteKind() != ComputeMode.Fastest && _options.GetRouteKind() != ComputeMode.TimeAndDistance)
                {
                    throw new InvalidArgumentRouteException(StringTable.GetEntry920());
                }

                DistanceMatrixAccuracy accuracy = _options.GetMatrixAccuracy();
                // Operator precedence groups this as (Approximated | hasTimeWindows) || penalties
                // set, and any of these switches the matrix to Accurate; otherwise the configured
                // accuracy is kept.
                if (accuracy == DistanceMatrixAccuracy.Approximated | hasTimeWindows || _options.GetPenalties() != null)
                {
                    accuracy = DistanceMatrixAccuracy.Accurate;
                }

                double[][] costMatrix;
                Coordinate[][] pairMatrix;
                // TimeAndDistance plans work on distance/time pairs; other modes use a single cost
                // matrix. A matrix supplied in the request is used as given instead of being
                // computed.
                if (_options.GetRouteKind() == ComputeMode.TimeAndDistance)
                {
                    if (request.SegmentMatrix == null)
                    {
                        pairMatrix = GetCostPairMatrixForRouteAccuracy(stops.ToArray(), accuracy);
                    }
                    else
                    {
                        pairMatrix = request.SegmentMatrix;
                    }
                    if (pairMatrix == null)
                    {
                        if (_cancelled)
                        {
                            _lastError = StringTable.GetEntry921();
                        }
                        else
                        {
                            _lastError = StringTable.GetEntry922();
                        }
                        return null;
                    }
                    // The matrix must have one row per destination plus the depot row; the
                    // validity check below then requires every row to be square and non-negative.
                    if (pairMatrix.Length != request.Destinations.Length + 1)
                    {
                        throw new InvalidOperationException(StringTable.GetEntry923());
                    }
                    for (int i = 0; i < request.Destinations.Length; i++)
                    {
                        if (pairMatrix[i].Length != request.Destinations.Length + 1)
                        {
                            throw new InvalidOperationException(StringTable.GetEntry923());
                        }
                    }
                    if (!IsCostPairMatrixValid(pairMatrix))
                    {
                        _lastError = StringTable.GetEntry924();
                        return null;
                    }
                    costMatrix = null;
                    // Node 0 is the depot. Inbound zeroes row 0, the legs leaving the depot, and
                    // the solver's first node is removed from each route later; Outbound zeroes
                    // column 0, the legs returning to it, and the last node is removed.
                    if (request.RouteType2 == FleetRouteType.Inbound)
                    {
                        for (int i = 0; i < pairMatrix.Length; i++)
                        {
                            pairMatrix[0][i].Y = 0d;
                            pairMatrix[0][i].X = 0d;
                        }
                    }
                    else if (request.RouteType2 == FleetRouteType.Outbound)
                    {
                        for (int i = 0; i < pairMatrix.Length; i++)
                        {
                            pairMatrix[i][0].Y = 0d;
                            pairMatrix[i][0].X = 0d;
                        }
                    }
                }
                else
                {
                    if (request.CostMatrix == null)
                    {
                        costMatrix = GetAccuracyMatrix(stops.ToArray(), accuracy);
                    }
                    else
                    {
                        costMatrix = request.CostMatrix;
                    }
                    if (costMatrix == null)
                    {
                        if (_cancelled)
                        {
                            _lastError = StringTable.GetEntry921();
                        }
                        else
                        {
                            _lastError = StringTable.GetEntry922();
                        }
                        return null;
                    }
                    if (costMatrix.Length != request.Destinations.Length + 1)
                    {
                        throw new InvalidOperationException(StringTable.GetEntry923());
                    }
                    for (int i = 0; i < request.Destinations.Length; i++)
                    {
                        if (costMatrix[i].Length != request.Destinations.Length + 1)
                        {
                            throw new InvalidOperationException(StringTable.GetEntry923());
                        }
                    }
                    if (!IsMatrixValid(costMatrix))
                    {
                        _lastError = StringTable.GetEntry924();
                        return null;
                    }
                    pairMatrix = null;
                    // Same depot handling for the single cost matrix: row 0 for Inbound, column 0
                    // for Outbound.
                    if (request.RouteType2 == FleetRouteType.Inbound)
                    {
                        for (int i = 0; i < costMatrix.Length; i++)
                        {
                            costMatrix[0][i] = 0d;
                        }
                    }
                    else if (request.RouteType2 == FleetRouteType.Outbound)
                    {
                        for (int i = 0; i < costMatrix.Length; i++)
                        {
                            costMatrix[i][0] = 0d;
                        }
                    }
                }
                // Cancellation or disposal during the matrix build ends the run before the search
                // starts, with no error message of its own.
                if (_cancelled)
                {
                    return null;
                }
                if (_disposed)
                {
                    return null;
                }

                // Gathers the request fields and the flags found above into the solver settings.
                // Several derived flags land in fields with other names: hasKinds sets UseCache,
                // hasPriorities AllowSplitDelivery, hasOffCargo LogDetails, hasOnCargo
                // StopOnFirstError, hasConstrained BalanceLoad, hasRules ForceFullSearch and
                // parallel ParallelEvaluation.
                FleetCalculationOptions settings = new FleetCalculationOptions();
                settings.Equipment = this;
                settings.EquipmentKind = request;
                settings.Fleet = _options.Clone();
                settings.Solver = _options.GetRouteKind();
                settings.CostMatrix = costMatrix;
                settings.SegmentMatrix = pairMatrix;
                settings.UsePriorities = request.UsePriorities;
                // Negative costs and counts from the request are clamped to zero.
                settings.MinTimeCost = Math.Max(0d, request.MinTimeCost);
                settings.VehicleCount = Math.Max(0, request.VehicleCount);
                settings.Constraints = rules;
                settings.AllowBreaks = request.AllowBreaks;
                settings.UseTimeWindows = request.UseTimeWindows;
                settings.AllowOvertime = request.AllowOvertime;
                settings.StartOffset = request.StartOffset;
                if (request.Vehicles != null && request.Vehicles.Segments != null && request.Vehicles.Segments.Length != 0)
                {
                    settings.Vehicles = request.Vehicles.Segments;
                    settings.OptimizeTime = request.Vehicles.IsClosed;
                    settings.AllowEmptyRoutes = request.Vehicles.IsValid;
                    // ReportProgress is turned on when any vehicle Duration differs from 1 or
                    // StartOffset differs from 1, the same conditions under which BuildFleetRoutes
                    // sets a CostScale.
                    settings.ReportProgress = false;
                    for (int i = 0; i < settings.Vehicles.Length; i++)
                    {
                        if (settings.Vehicles[i].Duration != 1d)
                        {
                            settings.ReportProgress = true;
                        }
                    }
                }
                if (settings.StartOffset != 1d)
                {
                    settings.ReportProgress = true;
                }
                settings.MaxTimeCost = Math.Max(0d, request.MaxTimeCost);
                // The penalties evaluator reaches the search only when time windows exist.
                if (hasTimeWindows)
                {
                    settings.Evaluator = _options.GetPenalties();
                }
                settings.DistanceWeight = Math.Max(0d, request.DistanceWeight);
                // TimeAndDistance replaces the requested distance weight with 1.
                if (settings.Solver == ComputeMode.TimeAndDistance)
                {
                    settings.DistanceWeight = 1d;
                }
                settings.OptimizeDistance = request.OptimizeDistance;
                settings.Schedule = request.Settings;
                settings.TimeWindowCost = request.TimeWindowCost;
                settings.Timing = request.CalculationTiming2;
                settings.AllowPartialService = request.AllowPartialService;
                settings.RoundTrips = request.RoundTrips;
                settings.Checksummer = new Crc32Calculator();
                settings.TimeWeight = request.TimeWeight;
                settings.AllowCapacityOverflow = request.AllowCapacityOverflow;
                settings.UseCache = hasKinds;
                settings.AllowSplitDelivery = hasPriorities;
                settings.Cache = request.CostConfig2;
                settings.LogDetails = hasOffCargo;
                settings.StopOnFirstError = hasOnCargo;
                // TimeSpan.MaxValue means no limit and becomes the value 1e+100; any other span is
                // taken in seconds. TimeLimitB feeds MaxLoad, TimeLimitC MaxDistance and
                // TimeLimitA MaxDuration, so an 8-hour TimeLimitA gives 28800.
                if (request.TimeLimitB == TimeSpan.MaxValue)
                {
                    settings.MaxLoad = 1e+100;
                }
                else
                {
                    settings.MaxLoad = request.TimeLimitB.TotalSeconds;
                }
                if (request.TimeLimitC == TimeSpan.MaxValue)
                {
                    settings.MaxDistance = 1e+100;
                }
                else
                {
                    settings.MaxDistance = request.TimeLimitC.TotalSeconds;
                }
                if (request.TimeLimitA == TimeSpan.MaxValue)
                {
                    settings.MaxDuration = 1e+100;
                }
                else
                {
                    settings.MaxDuration = request.TimeLimitA.TotalSeconds;
                }
                settings.ReuseSolutions = request.ReuseSolutions;
                settings.KeepHistory = settings.Vehicles != null && settings.Vehicles.Length != 0;
                settings.Observer = request.Observer;
                settings.PreferShortRoutes = request.PreferShortRoutes;
                settings.BalanceLoad = hasConstrained;
                settings.ForceFullSearch = hasRules;
                settings.ParallelEvaluation = parallel;
                settings.StartTime = request.Start.GetPlannedTime();
                // Statistics are tracked only with UseTimeWindows and either an evaluator or a
                // finite MaxDistance.
                settings.TrackStatistics = request.UseTimeWindows && (settings.Evaluator != null || settings.MaxDistance < 1e+100);

                // Stored in the field so that Cancel can reach the running search; the finally
                // block clears it.
                _fleetSearch = new FleetSearch(settings);
                // The pool is handed to the search only with more than one thread.
                if (WorkerPool != null && _threads > 1)
                {
                    _fleetSearch.Solution = _workerPool;
                    _fleetSearch.WorkerCount = _threads;
                }
                if (_progress != null)
                {
                    _fleetSearch.ProgressReporter = _progress;
                }
                FleetResult result = _fleetSearch.Run();
                if (_cancelled)
                {
                    return null;
                }

                double[][] resultMatrix;
                // For TimeAndDistance the list keeps the combined money cost derived from the
                // pairs; otherwise the cost matrix itself.
                if (_options.GetRouteKind() == ComputeMode.TimeAndDistance)
                {
                    resultMatrix = ExtractMatrix(pairMatrix, MatrixSelection.CombinedCost);
                }
                else
                {
                    resultMatrix = costMatrix;
                }

                if (result != null && !_disposed)
                {
                    // Matches the depot zeroing above: Inbound removes position 0 from each route,
                    // Outbound removes the last position, and the totals are then recomputed.
                    if (request.RouteType2 == FleetRouteType.Inbound)
                    {
                        for (short i = 0; i < result.NrRoutes; i++)
                        {
                            result.Routes[i].RemoveNodes(result, i, 0, 1, -1, 0d);
                        }
                        result.UpdateTotals(true);
                    }
                    else if (request.RouteType2 == FleetRouteType.Outbound)
                    {
                        for (short i = 0; i < result.NrRoutes; i++)
                        {
                            result.Routes[i].RemoveNodes(result, i, (short)(result.Routes[i].NodeCount - 1), 1, -1, 0d);
                        }
                        result.UpdateTotals(true);
                    }
                    // Without a graph no chains can be routed, so the list carries only the solver
                    // result, the search and the matrix.
                    if (_network == null)
                    {
                        RouteList emptyList = new RouteList(new RouteChain[0], request, resultMatrix);
                        emptyList.Result = result;
                        emptyList.CostModel = _fleetSearch;
                        return emptyList;
                    }
                    // The chains set their stops' kinds, so they get copies: the request stays
                    // valid for another run or a save.
                    RouteChain[] chains = BuildFleetRoutes(result, settings, request, request.Start.Clone(), Array.ConvertAll(request.Destinations, stop => stop.Clone()));
                    // Null chains after a successful search give a fixed error message.
                    if (chains != null)
                    {
                        RouteList routeList = new RouteList(chains, request, resultMatrix);
                        routeList.Result = result;
                        routeList.CostModel = _fleetSearch;
                        if (_options.GetPenalties() != null)
                        {
                            _options.GetPenalties().Record(routeList);
                        }
                        return routeList;
                    }
                    _lastError = StringTable.GetEntry925();
                    return null;
                }
                // With no result, the search's own status message is preferred, then a disposal
                // message, then a generic one.
                if (_fleetSearch.StatusMessage != null)
                {
                    _lastError = _fleetSearch.StatusMessage;
                }
                else if (_disposed)
                {
                    _lastError = StringTable.GetEntry926();
                }
                else
                {
                    _lastError = StringTable.GetEntry927();
                }
                return null;
            }
            finally
            {
                // The original timeout is put back only when it changed and the timing is still of
                // the calculation-time type.
                if (originalTimeout != request.CalculationTimeout && request.CalculationTiming2 != null && request.CalculationTiming2.TimeType == TimingType.CalculationTime)
                {
                    request.CalculationTimeout = originalTimeout;
                }
                if (_network != null)
                {
                    _network.LockHandle.ExitReadLock();
                }
                // Cleared so that a later Cancel does not reach a finished search.
                _fleetSearch = null;
            }
        }

        /// <summary>
        /// Straight-line matrix: planar distance between node coordinates, converted to travel time
        /// with the graph's AverageLinkWeight when the mode is Fastest. The diagonal is 0 and
        /// cancellation is not checked here.
        /// </summary>
        private double[][] BuildStraightLineMatrix(int[] nodes)
        {
            double[][] matrix = new double[nodes.Length][];
            for (int i = 0; i < nodes.Length; i++)
            {
                double[] row = matrix[i] = new double[nodes.Length];
                for (int j = 0; j < nodes.Length; j++)
                {
                    if (i != j)
                    {
                        row[j] = _network.DistanceGrid.GetPlanarDistance(_network.GetNodeX(nodes[i]), _network.GetNodeY(nodes[i]), _network.GetNodeX(nodes[j]), _network.GetNodeY(nodes[j]));
                        if (_options.GetRouteKind() == ComputeMode.Fastest)
                        {
                            row[j] = _network.DistanceGrid.ComputeTravelTime(row[j], _network.AverageLinkWeight);
                        }
                    }
                    else
                    {
                        row[j] = 0d;
                    }
                }
            }
            return matrix;
        }

        /// <summary>
        /// Straight-line pairs: Y is the planar distance and X the travel time derived from it.
        /// Returns null as soon as cancellation is seen, leaving the diagonal at its default value.
        /// </summary>
        private Coordinate[][] BuildStraightLinePairs(int[] nodes)
        {
            Coordinate[][] matrix = new Coordinate[nodes.Length][];
            for (int i = 0; i < nodes.Length; i++)
            {
                Coordinate[] row = matrix[i] = new Coordinate[nodes.Length];
                for (int j = 0; j < nodes.Length; j++)
                {
                    if (_cancelled)
                    {
                        return null;
                    }
                    if (i != j)
                    {
                        row[j].Y = _network.DistanceGrid.GetPlanarDistance(_network.GetNodeX(nodes[i]), _network.GetNodeY(nodes[i]), _network.GetNodeX(nodes[j]), _network.GetNodeY(nodes[j]));
                        row[j].X = _network.DistanceGrid.ComputeTravelTime(row[j].Y, _network.AverageLinkWeight);
                    }
                }
            }
            return matrix;
        }

        /// <summary>
        /// Valid means non-null, square and free of negative distance or time; a 3-row matrix with
        /// a 2-element row fails.
        /// </summary>
        public bool IsCostPairMatrixValid(Coordinate[][] matrix)
        {
            if (matrix == null)
            {
                return false;
            }
            for (int i = 0; i < matrix.Length; i++)
            {
                if (matrix[i] == null || matrix[i].Length != matrix.Length)
                {
                    return false;
                }
                for (int j = 0; j < matrix[i].Length; j++)
                {
                    if (matrix[i][j].Y < 0d || matrix[i][j].X < 0d)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Same check for a single cost matrix: non-null, square and no negative entry.
        /// </summary>
        public bool IsMatrixValid(double[][] matrix)
        {
            if (matrix == null)
            {
                return false;
            }
            for (int i = 0; i < matrix.Length; i++)
            {
                if (matrix[i] == null || matrix[i].Length != matrix.Length)
                {
                    return false;
                }
                for (int j = 0; j < matrix[i].Length; j++)
                {
                    if (matrix[i][j] < 0d)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Uses each stop's NodeIndex and the accuracy configured in the options.
        /// </summary>
        public double[][] GetNodeMatrix(RouteStop[] stops)
        {
            _network.LockHandle.EnterReadLock();
            try
            {
                ValidateArray(stops);
                int[] nodes = new int[stops.Length];
                for (int i = 0; i < stops.Length; i++)
                {
                    nodes[i] = stops[i].NodeIndex;
                }
                return GetMatrixForIndices(nodes);
            }
            finally
            {
                _network.LockHandle.ExitReadLock();
            }
        }

        /// <summary>
        /// Uses each stop's NodeIndex with the accuracy given by the caller.
        /// </summary>
        public double[][] GetAccuracyMatrix(RouteStop[] stops, DistanceMatrixAccuracy accuracy)
        {
            _network.LockHandle.EnterReadLock();
            try
            {
                ValidateArray(stops);
                int[] nodes = new int[stops.Length];
                for (int i = 0; i < stops.Length; i++)
                {
                    nodes[i] = stops[i].NodeIndex;
                }
                return GetAccuracyMatrixFromIndices(nodes, accuracy);
            }
            finally
            {
                _network.LockHandle.ExitReadLock();
            }
        }

        public double[][] GetAccuracyMatrix(NetworkNode[] nodes, DistanceMatrixAccuracy accuracy)
        {
            return GetAccuracyMatrixFromIndices(_network.NodeIds(nodes), accuracy);
        }

        public double[][] GetStraightMatrixForNodes(NetworkNode[] nodes)
        {
            return GetMatrixForIndices(_network.NodeIds(nodes));
        }

        /// <summary>
        /// Builds the cost matrix with the accuracy configured in the options.
        /// </summary>
        public double[][] GetMatrixForIndices(int[] nodes)
        {
            return GetAccuracyMatrixFromIndices(nodes, _options.GetMatrixAccuracy());
        }

        /// <summary>
        /// StraightLine is built directly. Accurate computes every ordered pair in input order.
        /// Approximated sorts the nodes by remoteness, computes the upper triangle with the
        /// approximate search, mirrors it and maps it back to input order. Any other value throws.
        /// </summary>
        public double[][] GetAccuracyMatrixFromIndices(int[] nodes, DistanceMatrixAccuracy accuracy)
        {
            if (nodes == null || nodes.Length == 0)
            {
                throw new InvalidArgumentRouteException(StringTable.GetEntry928());
            }
            _network.LockHandle.EnterReadLock();
            try
            {
                // The straight-line path brackets the build with start and end progress events and
                // takes no search state.
                if (accuracy == DistanceMatrixAccuracy.StraightLine)
                {
                    if (_progress != null)
                    {
                        _progress.RaiseEvent(this, StringTable.GetEntry929(), 0d, false, null);
                    }
                    double[][] straight = BuildStraightLineMatrix(nodes);
                    if (_progress != null)
                    {
                        _progress.RaiseEvent(this, StringTable.GetEntry929(), 1d, true, null);
                    }
                    return straight;
                }
                int[] ordered;
                if (accuracy == DistanceMatrixAccuracy.Accurate)
                {
                    ordered = nodes;
                }
                else
                {
                    // Only Approximated reaches this sort among the handled values, since
                    // StraightLine has already returned.
                    ordered = OrderByRemoteness(nodes);
                }
                double[][] matrix;
                if (accuracy == DistanceMatrixAccuracy.Approximated)
                {
                    try
                    {
                        if (_progress != null)
                        {
                            _progress.ProgressTextOverride = StringTable.GetEntry929();
                        }
                        matrix = GetIndexMatrixByMode(ordered, DetailLevel.Approximate);
                    }
                    finally
                    {
                        if (_progress != null)
                        {
                            _progress.ProgressTextOverride = null;
                        }
                    }
                }
                else if (accuracy == DistanceMatrixAccuracy.Accurate)
                {
                    try
                    {
                        if (_progress != null)
                        {
                            _progress.ProgressTextOverride = StringTable.GetEntry929();
                        }
                        matrix = GetIndexMatrixByMode(ordered, DetailLevel.Full);
                    }
                    finally
                    {
                        if (_progress != null)
                        {
                            _progress.ProgressTextOverride = null;
                        }
                    }
                }
                else
                {
                    throw new InvalidArgumentRouteException(StringTable.GetEntry930() + accuracy.ToString());
                }
                // A cancelled batch can leave a partial matrix, so cancellation is rechecked here
                // and yields null.
                if (matrix == null || _cancelled)
                {
                    return null;
                }
                if (accuracy == DistanceMatrixAccuracy.Approximated)
                {
                    // Rows and columns follow the remoteness order until this maps them back to
                    // the caller's order.
                    matrix = ReorderMatrix(matrix, nodes, ordered);
                }
                return matrix;
            }
            finally
            {
                _network.LockHandle.ExitReadLock();
            }
        }

        /// <summary>
        /// Uses each stop's NodeIndex and the accuracy configured in the options.
        /// </summary>
        public Coordinate[][] GetCostPairMatrixForRoutes(RouteStop[] stops)
        {
            _network.LockHandle.EnterReadLock();
            try
            {
                ValidateArray(stops);
                int[] nodes = new int[stops.Length];
                for (int i = 0; i < stops.Length; i++)
                {
                    nodes[i] = stops[i].NodeIndex;
                }
                return GetCostPairMatrixByIndices(nodes);
            }
            finally
            {
                _network.LockHandle.ExitReadLock();
            }
        }

        public Coordinate[][] GetCostPairMatrixForRouteAccuracy(RouteStop[] stops, DistanceMatrixAccuracy accuracy)
        {
            _network.LockHandle.EnterReadLock();
            try
            {
                ValidateArray(stops);
                int[] nodes = new int[stops.Length];
                for (int i = 0; i < stops.Length; i++)
                {
                    nodes[i] = stops[i].NodeIndex;
                }
                return GetCostPairMatrixByAccuracy(nodes, accuracy);
            }
            finally
            {
                _network.LockHandle.ExitReadLock();
            }
        }

        public Coordinate[][] GetCostPairMatrixByNodes(NetworkNode[] nodes, DistanceMatrixAccuracy accuracy)
        {
            return GetCostPairMatrixByAccuracy(_network.NodeIds(nodes), accuracy);
        }

        public Coordinate[][] GetCostPairMatrix(NetworkNode[] nodes)
        {
            return GetCostPairMatrixByIndices(_network.NodeIds(nodes));
        }

        public Coordinate[][] GetCostPairMatrixByIndices(int[] nodes)
        {
            return GetCostPairMatrixByAccuracy(nodes, _options.GetMatrixAccuracy());
        }

        /// <summary>
        /// Distance/time counterpart of GetAccuracyMatrixFromIndices, with the same three
        /// accuracies and the same reordering for Approximated.
        /// </summary>
        public Coordinate[][] GetCostPairMatrixByAccuracy(int[] nodes, DistanceMatrixAccuracy accuracy)
        {
            if (nodes == null || nodes.Length == 0)
            {
                throw new InvalidArgumentRouteException(StringTable.GetEntry928());
            }
            _network.LockHandle.EnterReadLock();
            try
            {
                if (accuracy == DistanceMatrixAccuracy.StraightLine)
                {
                    if (_progress != null)
                    {
                        _progress.RaiseEvent(this, StringTable.GetEntry929(), 0d, false, null);
                    }
                    Coordinate[][] straight = BuildStraightLinePairs(nodes);
                    if (_progress != null)
                    {
                        _progress.RaiseEvent(this, StringTable.GetEntry929(), 1d, true, null);
                    }
                    return straight;
                }
                int[] ordered;
                if (accuracy == DistanceMatrixAccuracy.Accurate)
                {
                    ordered = nodes;
                }
                else
                {
                    ordered = OrderByRemoteness(nodes);
                }
                Coordinate[][] matrix;
                if (accuracy == DistanceMatrixAccuracy.Approximated)
                {
                    try
                    {
                        if (_progress != null)
                        {
                            _progress.ProgressTextOverride = StringTable.GetEntry929();
                        }
                        matrix = GetCostPairsByIndexMode(ordered, DetailLevel.Approximate);
                    }
                    finally
                    {
                        if (_progress != null)
                        {
                            _progress.ProgressTextOverride = null;
                        }
                    }
                }
                else if (accuracy == DistanceMatrixAccuracy.Accurate)
                {
                    try
                    {
                        if (_progress != null)
                        {
                            _progress.ProgressTextOverride = StringTable.GetEntry929();
                        }
                        matrix = GetCostPairsByIndexMode(ordered, DetailLevel.Full);
                    }
                    finally
                    {
                        if (_progress != null)
                        {
                            _progress.ProgressTextOverride = null;
                        }
                    }
                }
                else
                {
                    throw new InvalidArgumentRouteException(StringTable.GetEntry930() + accuracy.ToString());
                }
                if (matrix == null || _cancelled)
                {
                    return null;
                }
                if (accuracy == DistanceMatrixAccuracy.Approximated)
                {
                    matrix = ReorderMatrix(matrix, nodes, ordered);
                }
                return matrix;
            }
            finally
            {
                _network.LockHandle.ExitReadLock();
            }
        }

        /// <summary>
        /// Distance takes Y, Duration takes X, and CombinedCost is TimePrice times X / 3600 plus
        /// DistancePrice times Y. With X = 1800, Y = 10, TimePrice 40 and DistancePrice 0.5 that is
        /// 20 + 5 = 25. CombinedCost reads the options' constraints, which CalculateRoute sets up
        /// for TimeAndDistance plans.
        /// </summary>
        public double[][] ExtractMatrix(Coordinate[][] pairs, MatrixSelection selection)
        {
            if (pairs == null || pairs.Length == 0)
            {
                return null;
            }
            double[][] matrix = new double[pairs.Length][];
            for (int i = 0; i < pairs.Length; i++)
            {
                matrix[i] = new double[pairs[i].Length];
                for (int j = 0; j < pairs[i].Length; j++)
                {
                    switch (selection)
                    {
                        case MatrixSelection.Distance:
                            matrix[i][j] = pairs[i][j].Y;
                            break;
                        case MatrixSelection.Duration:
                            matrix[i][j] = pairs[i][j].X;
                            break;
                        case MatrixSelection.CombinedCost:
                            matrix[i][j] = _options.GetConstraints().TimePrice * pairs[i][j].X / 3600.0 + _options.GetConstraints().DistancePrice * pairs[i][j].Y;
                            break;
                        default:
                            throw new InvalidArgumentRouteException(StringTable.GetEntry931() + selection.ToString());
                    }
                }
            }
            return matrix;
        }

        /// <summary>
        /// Body of one batch job, run inline or on a pool worker. It sets up its worker search
        /// slot, claims item indices from the shared counter until none remain and writes each
        /// result to its own index of the shared output array, so jobs never write the same cell.
        /// The finally block resets the slot, reports completion and releases the read lock.
        /// </summary>
        private object ProcessWork(object argument)
        {
            ParallelTaskArgs args = (ParallelTaskArgs)argument;
            // Returning here happens before the read lock is taken, so the finally block below is
            // not involved.
            if (_cancelled)
            {
                return null;
            }
            int item;
            lock (_lock)
            {
                // The slot array is rebuilt whenever the thread count no longer matches its
                // length, dropping the earlier worker searches.
                if (_workerSearches == null || _workerSearches.Length != _threads)
                {
                    _workerSearches = new RouteSearch[_threads];
                }
                if (_workerSearches[args.CacheIndex] == null)
                {
                    // A new slot gets a clone of the main search bound to the requesting owner
                    // thread.
                    _workerSearches[args.CacheIndex] = _search.CloneForSubsearch();
                    _workerSearches[args.CacheIndex].SetOwnerThread(args.OwnerThreadId);
                }
                // The first claim is made inside the lock. After ResetItemCounter sets -1, three
                // jobs take items 0, 1 and 2, and each later increment hands out the next index
                // until one reaches ItemCount.
                item = ++_nextItem;
                // The read lock is taken inside the monitor but held for the whole job and
                // released in the finally block.
                _network.LockHandle.EnterReadLock();
            }
            if (args.ProgressText != null && _progress != null)
            {
                _progress.RaiseEvent(this, args.ProgressText, 0d, false, null);
            }
            try
            {
                if (args.Work == WorkKind.MatrixWork)
                {
                    switch (args.Result)
                    {
                        // Matrix work with route results: each item routes one origin to its whole
                        // target list as a chain.
                        case ResultKind.RouteResults:
                            {
                                RouteStop[] origins = (RouteStop[])args.Origins;
                                RouteStop[][] targets = (RouteStop[][])args.Targets;
                                RouteChain[] chains = (RouteChain[])args.Output;
                                while (item < args.ItemCount)
                                {
                                    chains[item] = _workerSearches[args.CacheIndex].FindRoutes(args.Options, args.CacheIndex, origins[item], targets[item], args.ProgressText, StringTable.GetEntry932(), args.Approximate, -1);
                                    item = Interlocked.Increment(ref _nextItem);
                                    // A cancelled job returns null, leaving the shared array
                                    // partly filled; the finally block still runs.
                                    if (_cancelled)
                                    {
                                        return null;
                                    }
                                    if (args.ProgressText != null && _progress != null)
                                    {
                                        // Progress is the claimed index over the total: item 5 of
                                        // 20 reports 0.25.
                                        _progress.RaiseEvent(this, args.ProgressText, (double)item / args.ItemCount, false, null);
                                    }
                                }
                                return chains;
                            }
                        // Each item computes one cost row from a single origin, using the offset
                        // of _options rather than args.Options.
                        case ResultKind.SingleValues:
                            {
                                double[][] matrix = (double[][])args.Output;
                                int[] origins = (int[])args.Origins;
                                int[][] targets = (int[][])args.Targets;
                                while (item < args.ItemCount)
                                {
                                    DynamicArray<double> row = _workerSearches[args.CacheIndex].ComputeMatrix(args.Options, args.CacheIndex, new int[] { origins[item] }, targets[item], _options.GetOffset(), args.ProgressText, StringTable.GetEntry932(), args.Approximate, -1);
                                    matrix[item] = row.ToArray();
                                    item = Interlocked.Increment(ref _nextItem);
                                    if (_cancelled)
                                    {
                                        return null;
                                    }
                                    if (args.ProgressText != null && _progress != null)
                                    {
                                        _progress.RaiseEvent(this, args.ProgressText, (double)item / args.ItemCount, false, null);
                                    }
                                }
                                return matrix;
                            }
                        // Each item computes one distance/time row from a single origin.
                        case ResultKind.CostPairs:
                            {
                                Coordinate[][] matrix = (Coordinate[][])args.Output;
                                int[] origins = (int[])args.Origins;
                                int[][] targets = (int[][])args.Targets;
                                while (item < args.ItemCount)
                                {
                                    DynamicArray<Coordinate> row = _workerSearches[args.CacheIndex].GetDistanceAndTime(args.Options, args.CacheIndex, origins[item], targets[item], _options.GetOffset(), args.ProgressText, StringTable.GetEntry932(), args.Approximate, -1);
                                    matrix[item] = row.ToArray();
                                    item = Interlocked.Increment(ref _nextItem);
                                    if (_cancelled)
                                    {
                                        return null;
                                    }
                                    if (args.ProgressText != null && _progress != null)
                                    {
                                        _progress.RaiseEvent(this, args.ProgressText, (double)item / args.ItemCount, false, null);
                                    }
                                }
                                return matrix;
                            }
                        default:
                            throw new InvalidArgumentRouteException(StringTable.GetEntry933() + args.Result.ToString());
                    }
                }
                // Route work: each item is a single leg origins[item] to targets[item].
                if (args.Work == WorkKind.RouteWork)
                {
                    switch (args.Result)
                    {
                        // Both result kinds route full legs; CostPairs then keeps only each
                        // route's seconds as X and distance as Y.
                        case ResultKind.RouteResults:
                        case ResultKind.CostPairs:
                            {
                                Route2[] routes = (Route2[])args.Output;
                                RouteStop[] origins = (RouteStop[])args.Origins;
                                RouteStop[] targets = (RouteStop[])args.Targets;
                                while (item < args.ItemCount)
                                {
                                    routes[item] = _workerSearches[args.CacheIndex].FindRoute(args.Options, origins[item], targets[item], args.Options.ComputeSpreadFactor(), args.ProgressText, StringTable.GetEntry932());
                                    item = Interlocked.Increment(ref _nextItem);
                                    if (_cancelled)
                                    {
                                        return null;
                                    }
                                    if (args.ProgressText != null && _progress != null)
                                    {
                                        _progress.RaiseEvent(this, args.ProgressText, (double)item / args.ItemCount, false, null);
                                    }
                                }
                                if (args.Result == ResultKind.RouteResults)
                                {
                                    return routes;
                                }
                                Coordinate[] pairs = new Coordinate[routes.Length];
                                for (int i = 0; i < routes.Length; i++)
                                {
                                    pairs[i].X = routes[i].TotalSeconds;
                                    pairs[i].Y = routes[i].TotalDistance;
                                }
                                return pairs;
                            }
                        // Each item computes only the cost of one leg.
                        case ResultKind.SingleValues:
                            {
                                double[] costs = (double[])args.Output;
                                int[] origins = (int[])args.Origins;
                                int[] targets = (int[])args.Targets;
                                while (item < args.ItemCount)
                                {
                                    costs[item] = _workerSearches[args.CacheIndex].FindCost(args.Options, origins[item], targets[item], args.Options.ComputeSpreadFactor(), args.ProgressText, StringTable.GetEntry932(), true);
                                    item = Interlocked.Increment(ref _nextItem);
                                    if (_cancelled)
                                    {
                                        return null;
                                    }
                                    if (args.ProgressText != null && _progress != null)
                                    {
                                        _progress.RaiseEvent(this, args.ProgressText, (double)item / args.ItemCount, false, null);
                                    }
                                }
                                return costs;
                            }
                        default:
                            throw new InvalidArgumentRouteException(StringTable.GetEntry933() + args.Result.ToString());
                    }
                }
                // Reached only when the work kind is neither value of WorkKind.
                throw new InternalErrorRouteException(StringTable.GetEntry934());
            }
            finally
            {
                // Skipped while CalculateRouteWithLimits builds its matrix.
                if (_resetWorkers)
                {
                    _workerSearches[args.CacheIndex].ResetSearchState();
                }
                if (args.ProgressText != null && _progress != null)
                {
                    _progress.RaiseEvent(this, args.ProgressText, 1d, true, null);
                }
                _network.LockHandle.ExitReadLock();
            }
        }

        /// <summary>
        /// Sets the counter to -1 so that the first claim in ProcessWork yields item 0.
        /// </summary>
        private void ResetItemCounter(int workers)
        {
            _nextItem = -1;
        }

        /// <summary>
        /// Routes the legs origins[i] to targets[i]. The options are configured once for the whole
        /// batch. Without a pool worker, one inline job with slot 0 processes every leg; otherwise
        /// min(threads, legs) jobs are queued, so 4 threads and 2 legs give 2 jobs, each with its
        /// own slot.
        /// </summary>
        private RouteChain ComputeRouteChain(RouteStop[] origins, RouteStop[] targets, string progressText)
        {
            Route2[] routes = new Route2[origins.Length];
            RouteOptions options = _search.ConfigureOptions(_options, false);
            if (_cancelled)
            {
                return null;
            }
            if (_workerPool == null || _workerPool.Worker == null)
            {
                ResetItemCounter(1);
                routes = (Route2[])ProcessWork(new ParallelTaskArgs(options, _ownerThreadId, origins, targets, progressText, 0, origins.Length, routes, WorkKind.RouteWork, ResultKind.RouteResults));
                return new RouteChain(routes, ChainMode.Segments);
            }
            ResetItemCounter(_threads);
            int workers = Math.Min(_threads, origins.Length);
            TaskJob[] jobs = new TaskJob[workers];
            for (int i = 0; i < workers; i++)
            {
                jobs[i] = _workerPool.Worker.Enqueue(new TaskJob(new TaskDelegateArg(ProcessWork), new ParallelTaskArgs(options, _ownerThreadId, origins, targets, progressText, i, origins.Length, routes, WorkKind.RouteWork, ResultKind.RouteResults)));
            }
            // The chain is built from routes right after this call, so the queued jobs must have
            // written their legs by then.
            _network.ApplySections(_workerPool, jobs);
            return new RouteChain(routes, ChainMode.Segments);
        }

        /// <summary>
        /// One chain per origin from its own target list, using the same inline or pooled split as
        /// ComputeRouteChain.
        /// </summary>
        private RouteChain[] ComputeRouteChains(RouteStop[] origins, RouteStop[][] targets, string progressText)
        {
            RouteChain[] chains = new RouteChain[origins.Length];
            RouteOptions options = _search.ConfigureOptions(_options, false);
            if (_cancelled)
            {
                return null;
            }
            if (_workerPool == null || _workerPool.Worker == null)
            {
                ResetItemCounter(1);
                return (RouteChain[])ProcessWork(new ParallelTaskArgs(options, _ownerThreadId, origins, targets, progressText, 0, origins.Length, chains, WorkKind.MatrixWork, ResultKind.RouteResults));
            }
            ResetItemCounter(_threads);
            int workers = Math.Min(_threads, origins.Length);
            TaskJob[] jobs = new TaskJob[workers];
            for (int i = 0; i < workers; i++)
            {
                jobs[i] = _workerPool.Worker.Enqueue(new TaskJob(new TaskDelegateArg(ProcessWork), new ParallelTaskArgs(options, _ownerThreadId, origins, targets, progressText, i, origins.Length, chains, WorkKind.MatrixWork, ResultKind.RouteResults)));
            }
            _network.ApplySections(_workerPool, jobs);
            return chains;
        }

        /// <summary>
        /// Cost rows for each origin against its target list; the approximate flag is applied both
        /// to the configured options and to each pooled job's arguments.
        /// </summary>
        private double[][] ComputeCostMatrix(int[] origins, int[][] targets, bool approximate, string progressText)
        {
            double[][] matrix = new double[origins.Length][];
            RouteOptions options = _search.ConfigureOptions(_options, approximate);
            if (_cancelled)
            {
                return null;
            }
            if (_workerPool == null || _workerPool.Worker == null)
            {
                ResetItemCounter(1);
                return (double[][])ProcessWork(new ParallelTaskArgs(options, _ownerThreadId, origins, targets, progressText, 0, origins.Length, matrix, WorkKind.MatrixWork, ResultKind.SingleValues));
            }
            ResetItemCounter(_threads);
            int workers = Math.Min(_threads, origins.Length);
            TaskJob[] jobs = new TaskJob[workers];
            for (int i = 0; i < workers; i++)
            {
                ParallelTaskArgs args = new ParallelTaskArgs(options, _ownerThreadId, origins, targets, progressText, i, origins.Length, matrix, WorkKind.MatrixWork, ResultKind.SingleValues);
                args.Approximate = approximate;
                jobs[i] = _workerPool.Worker.Enqueue(new TaskJob(new TaskDelegateArg(ProcessWork), args));
            }
            _network.ApplySections(_workerPool, jobs);
            return matrix;
        }

        /// <summary>
        /// Distance/time rows, with the same inline or pooled split and approximate handling as
        /// ComputeCostMatrix.
        /// </summary>
        private Coordinate[][] ComputeCostPairMatrix(int[] origins, int[][] targets, bool approximate, string progressText)
        {
            Coordinate[][] matrix = new Coordinate[origins.Length][];
            RouteOptions options = _search.ConfigureOptions(_options, approximate);
            if (_cancelled)
            {
                return null;
            }
            if (_workerPool == null || _workerPool.Worker == null)
            {
                ResetItemCounter(1);
                return (Coordinate[][])ProcessWork(new ParallelTaskArgs(options, _ownerThreadId, origins, targets, progressText, 0, origins.Length, matrix, WorkKind.MatrixWork, ResultKind.CostPairs));
            }
            ResetItemCounter(_threads);
            int workers = Math.Min(_threads, origins.Length);
            TaskJob[] jobs = new TaskJob[workers];
            for (int i = 0; i < workers; i++)
            {
                ParallelTaskArgs args = new ParallelTaskArgs(options, _ownerThreadId, origins, targets, progressText, i, origins.Length, matrix, WorkKind.MatrixWork, ResultKind.CostPairs);
                args.Approximate = approximate;
                jobs[i] = _workerPool.Worker.Enqueue(new TaskJob(new TaskDelegateArg(ProcessWork), args));
            }
            _network.ApplySections(_workerPool, jobs);
            return matrix;
        }

        /// <summary>
        /// Carries the solver and its inputs from CalculateRouteWithLimits to RunSolver; the
        /// solver's Tour is read only after _solverDone is set.
        /// </summary>
        private class RouteWorkerState
        {
            public TravelingSalesmanSolver Calculation;
            public double Alpha;
            public double TimeLimit;
            public TourKind Kind;
            public int StartIndex;
            public int EndIndex;
            public int ThreadId;

            public RouteWorkerState()
            {
            }
        }

        /// <summary>
        /// Input for a reachability search: source node indices, an upper bound on duration and
        /// optional per-source speeds.
        /// </summary>
        public class RouteRequest
        {
            private double _maxDuration;
            private double[] _speeds;
            private int[] _nodeIndices;

            public int[] NodeIndices2
            {
                get { return _nodeIndices; }
                set
                {
                    // The nodes must be non-empty and are stored as a copy, so later changes to
                    // the caller's array do not affect the request.
                    if (value == null || value.Length == 0)
                    {
                        throw new InvalidArgumentRouteException(StringTable.GetEntry953());
                    }
                    _nodeIndices = (int[])value.Clone();
                }
            }

            public double[] Speeds2
            {
                get { return _speeds; }
                set
                {
                    // Speeds need the nodes already set, which is why the constructors assign
                    // NodeIndices2 first. There must be one speed per node, each above zero; null
                    // clears them.
                    if (value != null && value.Length != NodeIndices2.Length)
                    {
                        throw new InvalidArgumentRouteException(StringTable.GetEntry954());
                    }

                    if (value != null)
                    {
                        for (int i = 0; i < value.Length; i++)
                        {
                            if (value[i] <= 0d)
                            {
                                throw new InvalidArgumentRouteException(StringTable.GetEntry955());
                            }
                        }
                    }

                    _speeds = value;
                }
            }

            public double MaxDuration2
            {
                get { return _maxDuration; }
            }

            public RouteRequest(int[] nodeIndices)
            {
                NodeIndices2 = nodeIndices;
                // Without a bound the maximum duration is double.MaxValue.
                _maxDuration = double.MaxValue;
            }

            public RouteRequest(int[] nodeIndices, double maxDuration)
                : this(nodeIndices)
            {
                _maxDuration = maxDuration;
            }

            public RouteRequest(int[] nodeIndices, double maxDuration, double[] speeds)
                : this(nodeIndices)
            {
                _maxDuration = maxDuration;
                Speeds2 = speeds;
            }
        }

        /// <summary>
        /// XML-serialisable request for CalculateRoute. Node 0 of the fleet problem is Start and
        /// node k is Destinations[k - 1]; CalculateRoute may change CalculationTimeout,
        /// TimeWindowCost and the destinations' cargo types.
        /// </summary>
        public class FleetRouteOptions
        {
            public FleetRouteType RouteType2 { get; set; }

            public RoutingTable CostConfig2 { get; set; }

            /// <summary>
            /// Read from CalculationTiming2: zero unless the timing is of the calculation-time
            /// type. Setting it replaces the timing with a new calculation-time timing of the given
            /// seconds, so 30 s gives (CalculationTime, 30, 0); when a timing of another type is
            /// set, it throws.
            /// </summary>
            [XmlElement(Type = typeof(XmlTimeSpan))]
            public TimeSpan CalculationTimeout
            {
                get
                {
                    if (CalculationTiming2 == null || CalculationTiming2.TimeType != TimingType.CalculationTime)
                    {
                        return TimeSpan.Zero;
                    }
                    return TimeSpan.FromSeconds(CalculationTiming2.NrSeconds);
                }
                set
                {
                    if (CalculationTiming2 == null || CalculationTiming2.TimeType == TimingType.CalculationTime)
                    {
                        CalculationTiming2 = new FleetCalculationTiming(TimingType.CalculationTime, value.TotalSeconds, 0);
                        return;
                    }
                    throw new InvalidOperationRouteException(StringTable.GetEntry956());
                }
            }

            public FleetCalculationTiming CalculationTiming2 { get; set; }

            public bool AllowCapacityOverflow { get; set; }

            public int VehicleCount { get; set; }

            public double MinTimeCost { get; set; }

            [XmlElement(Type = typeof(XmlTimeSpan))]
            public TimeSpan TimeLimitA { get; set; }

            [XmlElement(Type = typeof(XmlTimeSpan))]
            public TimeSpan TimeLimitB { get; set; }

            public bool AllowBreaks { get; set; }

            public bool AllowOvertime { get; set; }

            public bool UseTimeWindows { get; set; }

            public double MaxTimeCost { get; set; }

            public double DistanceWeight { get; set; }

            /// <summary>
            /// Kept out of XML, so it is lost by SaveToFile and LoadFromFile.
            /// </summary>
            [XmlIgnore]
            public NodeFilter Settings { get; set; }

            public TimeWindowCostOptions TimeWindowCost { get; set; }

            public double[][] CostMatrix { get; set; }

            public Coordinate[][] SegmentMatrix { get; set; }

            public bool OptimizeDistance { get; set; }

            public bool AllowPartialService { get; set; }

            public bool UsePriorities { get; set; }

            public bool RoundTrips { get; set; }

            /// <summary>
            /// Kept out of both XML and field serialization.
            /// </summary>
            [XmlIgnore]
            [field: NonSerialized]
            public object ExtraObject { get; set; }

            public SegmentList Vehicles { get; set; }

            public RouteStop Start { get; set; }

            public double TimeWeight { get; set; }

            [XmlElement(Type = typeof(XmlTimeSpan))]
            public TimeSpan TimeLimitC { get; set; }

            public bool ReuseSolutions { get; set; }

            public SearchLimits Observer { get; set; }

            public bool PreferShortRoutes { get; set; }

            public double StartOffset { get; set; }

            public RouteStop[] Destinations { get; set; }

            /// <summary>
            /// Defaults: two-way routes, all three time limits unlimited, distance weight 0.99,
            /// time-window cost ignored, time weight -1 and a cost table of zeros.
            /// </summary>
            public FleetRouteOptions()
            {
                RouteType2 = FleetRouteType.TwoWay;
                VehicleCount = 0;
                MinTimeCost = 0d;
                AllowBreaks = false;
                OptimizeDistance = false;
                MaxTimeCost = 0d;
                DistanceWeight = 0.99;
                UseTimeWindows = false;
                TimeWindowCost = TimeWindowCostOptions.IgnoreTimeWindows;
                AllowPartialService = true;
                UsePriorities = true;
                RoundTrips = true;
                TimeWeight = -1d;
                AllowCapacityOverflow = false;
                TimeSpan unlimited;
                // The chained assignment sets TimeLimitA, TimeLimitB and TimeLimitC all to
                // TimeSpan.MaxValue, which CalculateRoute treats as no limit.
                TimeLimitB = unlimited = TimeLimitA = TimeSpan.MaxValue;
                TimeLimitC = unlimited;
                ReuseSolutions = true;
                PreferShortRoutes = false;
                StartOffset = 1d;
                CostConfig2 = new RoutingTable(0d, 0d, 0, null);
            }

            /// <summary>
            /// Requires a start and destinations, rejects the start appearing among the
            /// destinations by reference, then derives the timeout at 0.1 seconds per destination
            /// (0.2 with any time window) and the matching time-window cost option.
            /// </summary>
            public FleetRouteOptions(RouteStop start, RouteStop[] destinations, FleetRouteType routeType, RoutingTable costConfig)
                : this()
            {
                if (start == null || destinations == null)
                {
                    throw new ArgumentNullRouteException(StringTable.GetEntry957());
                }
                for (int i = 0; i < destinations.Length; i++)
                {
                    if (ReferenceEquals(start, destinations[i]))
                    {
                        throw new ArgumentNullRouteException(StringTable.GetEntry958());
                    }
                }

                Start = start;
                Destinations = destinations;
                RouteType2 = routeType;
                CostConfig2 = costConfig;

                bool hasTimeWindows = false;
                for (int i = 0; i < destinations.Length; i++)
                {
                    hasTimeWindows = hasTimeWindows || destinations[i].HasTimeWindow;
                }

                CalculationTimeout = TimeSpan.FromSeconds(destinations.Length * (hasTimeWindows ? 0.2 : 0.1));

                if (hasTimeWindows)
                {
                    TimeWindowCost = TimeWindowCostOptions.HigherCostType1;
                    return;
                }
                TimeWindowCost = TimeWindowCostOptions.IgnoreTimeWindows;
            }

            /// <summary>
            /// Sums each destination's restriction Distance, Weight and order, then adds vehicle
            /// capacities one vehicle at a time, configured vehicles first and then the CostConfig2
            /// values, until one running capacity exceeds its total. Lower is compared with
            /// Distance, Upper with Weight and Depth with order. With a Distance total of 25 and
            /// Lower 10 per vehicle (other totals not reached), it counts 3. No destinations gives
            /// 0.
            /// </summary>
            public int CountStopsWithinLimits()
            {
                if (Destinations == null || Destinations.Length == 0)
                {
                    return 0;
                }

                double totalDistance = 0d;
                double totalWeight = 0d;
                double totalOrder = 0d;

                double capacityLower = 0d;
                double capacityDepth = 0d;
                double capacityUpper = 0d;

                int count;
                foreach (RouteStop stop in Destinations)
                {
                    totalDistance += stop.GetRestrictions().Distance;
                    totalWeight += stop.GetRestrictions().Weight;
                    totalOrder += stop.GetRestrictions().order;
                }

                count = 0;
                // The comparisons use <=, so a capacity equal to its total still adds another
                // vehicle.
                while (capacityLower <= totalDistance && (capacityUpper <= totalWeight && capacityDepth <= totalOrder))
                {
                    if (Vehicles != null && Vehicles.Segments != null && count < Vehicles.Segments.Length)
                    {
                        capacityLower += Vehicles.Segments[count].Location.Lower;
                        capacityUpper += Vehicles.Segments[count].Location.Upper;
                        capacityDepth += Vehicles.Segments[count].Location.Depth;
                    }
                    else
                    {
                        capacityLower += CostConfig2.Lower;
                        capacityUpper += CostConfig2.Upper;
                        capacityDepth += CostConfig2.Depth;
                    }
                    count++;
                }

                return count;
            }

            /// <summary>
            /// The stops in node order: node n of the fleet problem is stop n - 1.
            /// </summary>
            internal RouteStop[] GetStops()
            {
                // The fleet problem numbers this array from node 1, after the depot.
                return Destinations;
            }

            internal RouteStop[] GetItems()
            {
                return Destinations;
            }

            /// <summary>
            /// The depot, node 0 of the fleet problem.
            /// </summary>
            internal RouteStop GetDepot()
            {
                return Start;
            }

            /// <summary>
            /// Saves the options to an XML file.
            /// </summary>
            /// <param name="fileName">The file name.</param>
            public void SaveToFile(string fileName)
            {
                // FileMode.Create replaces any existing file with the serialized options.
                using (FileStream stream = new FileStream(fileName, FileMode.Create))
                {
                    RouteOptions.WriteValue("FleetRouteOptions", this).Save(stream);
                }
            }

            /// <summary>
            /// Rebinds a loaded stop to the graph: it attaches the graph, picks the nearest node to
            /// the saved coordinates with snapping on and copies the saved weight and state onto
            /// that node.
            /// </summary>
            private static void RestoreStop(RoadGraph network, RouteStop stop)
            {
                if (stop == null)
                {
                    return;
                }
                stop.Route = network;
                stop.Node = network.Bounds.FindNearestNode(stop.Snapshot.X, stop.Snapshot.Y, true);
                stop.Node.Weight = stop.Snapshot.Weight;
                stop.Node.State = stop.Snapshot.State;
            }

            /// <summary>
            /// Throws FileNotFoundException when the file is missing, deserializes the options,
            /// then restores the start and each destination under the graph's write lock, since
            /// RestoreStop writes to graph nodes.
            /// </summary>
            public static FleetRouteOptions LoadFromFile(RoadGraph network, string fileName)
            {
                if (!File.Exists(fileName))
                {
                    throw new FileNotFoundException(StringTable.GetString277() + fileName + StringTable.GetString278());
                }

                FleetRouteOptions results;
                using (FileStream stream = new FileStream(fileName, FileMode.Open))
                {
                    // The file is parsed as an XElement and converted through
                    // RouteOptions.ReadValue into this type.
                    results = (FleetRouteOptions)RouteOptions.ReadValue(System.Xml.Linq.XElement.Load(stream), typeof(FleetRouteOptions));
                }

                network.LockHandle.EnterWriteLock(false);
                try
                {
                    RestoreStop(network, results.Start);
                    if (results.Destinations != null)
                    {
                        foreach (RouteStop stop in results.Destinations)
                        {
                            RestoreStop(network, stop);
                        }
                    }
                }
                finally
                {
                    network.LockHandle.ExitWriteLock();
                }

                return results;
            }
        }

        /// <summary>
        /// Used for passing the arguments of one work item into a multithreaded function.
        /// </summary>
        private class ParallelTaskArgs
        {
            /// <summary>
            /// Options already configured for the batch; each job uses them for every item it
            /// claims.
            /// </summary>
            public RouteOptions Options;
            /// <summary>
            /// Origins and Targets are typed by the work kind: RouteStop arrays for route results,
            /// int arrays for cost values and pairs, jagged on the target side for matrix work.
            /// </summary>
            public object Origins;
            public object Targets;
            public string ProgressText;
            /// <summary>
            /// Total number of items shared by all jobs, not the number this job will process.
            /// </summary>
            public int ItemCount;
            /// <summary>
            /// Index of this job's slot in _workerSearches; the inline path uses 0.
            /// </summary>
            public int CacheIndex;
            /// <summary>
            /// Shared result array that every job of the batch writes into at its claimed indices.
            /// </summary>
            public object Output;
            public WorkKind Work;
            public ResultKind Result;
            /// <summary>
            /// Left false by the constructor; the cost matrix builders set it after construction
            /// for pooled jobs.
            /// </summary>
            public bool Approximate;
            public int OwnerThreadId;

            /// <summary>
            /// Only Approximate is left out of the parameters, so it starts false.
            /// </summary>
            public ParallelTaskArgs(RouteOptions options, int ownerThreadId, object origins, object targets, string progressText, int cacheIndex, int itemCount, object output, WorkKind work, ResultKind result)
            {
                OwnerThreadId = ownerThreadId;
                Options = options;
                Origins = origins;
                Targets = targets;
                ProgressText = progressText;
                CacheIndex = cacheIndex;
                ItemCount = itemCount;
                Output = output;
                Work = work;
                Result = result;
                Approximate = false;
            }
        }

        /// <summary>
        /// Possible values that can be taken from a cost pair matrix.
        /// </summary>
        public enum MatrixSelection : int
        {
            /// <summary>
            /// Uses the options' time and distance prices; see ExtractMatrix.
            /// </summary>
            CombinedCost = 1,
            /// <summary>
            /// Takes the Y component of each pair.
            /// </summary>
            Distance = 2,
            /// <summary>
            /// Takes the X component of each pair, in seconds.
            /// </summary>
            Duration = 3,
        }

        private enum WorkKind : int
        {
            /// <summary>
            /// Each item is one origin against a list of targets, producing a row or a chain.
            /// </summary>
            MatrixWork = 1,
            /// <summary>
            /// Each item is one origin and target pair, producing one leg.
            /// </summary>
            RouteWork = 2,
        }

        /// <summary>
        /// Represents the possible result types.
        /// </summary>
        private enum ResultKind : int
        {
            /// <summary>
            /// Routes, or for matrix work, chains of routes.
            /// </summary>
            RouteResults = 1,
            /// <summary>
            /// Plain costs: one row per origin, or one value per leg.
            /// </summary>
            SingleValues = 2,
            /// <summary>
            /// Distance and time pairs.
            /// </summary>
            CostPairs = 3,
        }
    }
}
