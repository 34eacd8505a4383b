using System;
using System.Threading;
using System.Linq;
using RenroRo.Shared;
using RenroRo.FleetRoute;
using App.Routing;

namespace Routing
{
    /// <summary>
    /// One search worker that moves blocks of stops, or whole routes, between routes. Clones run in
    /// parallel and exchange results through the shared FleetSearch.
    /// </summary>
    internal sealed class RouteSearch
    {
        /// <summary>
        /// Marks ruled-out arcs and insertions. It is above the relaxed 5e+99 threshold, so an
        /// Infinity cost does not fit a budget.
        /// </summary>
        internal const double Infinity = 1e+100;

        private bool mStopSearch;
        private bool mCollectHistory;
        private bool mForceFeasible;
        private bool mIsRunning;
        private int mParallelism;
        private int mGeneration;
        private int mSwapCount;
        private int mMergeCount;
        private int mFlaggedRounds;
        private int mUnflaggedRounds;
        private int mFailedRounds;
        private FleetResult mBestResult;
        private FleetSearch mAlgorithmPool;
        private ResultFlagTable mTerminator;
        private SolutionPool mSchedule;
        private SingleInstanceGuard mNeighborhood;
        private FleetCalculationOptions mMainSettings;
        private FleetRouteCalculator mNullCapacityInitialization;
        private ObjectPool<FleetResult> mAllOptimalResults;
        internal bool penaltyEnabled;
        internal bool keepBestOnly;
        internal bool useExactDistances;
        private int mExtraNrTries;
        private Watch mProgressWatch;
        private FleetResult[] mSnapshots;
        private short mSearchDepth = 1;
        /// <summary>
        /// Columns after Kind are RequiresFeasible, RequiresCapacity, CheckLimit, AllowInQuick,
        /// AllowInVeryQuick, AllowInQuickOnly and UsesCostCheck. RequiresFeasible selects
        /// AddNode0AndMax over AddAllMax, and RequiresCapacity becomes addBoth. Order matters,
        /// because each round takes the first step that yields a result. Every instance, clones
        /// included, gets its own array, so Active flags are not shared.
        /// </summary>
        private SearchStep[] mSteps = new SearchStep[]
        {
            new SearchStep(SearchPhase.Primary, MoveKind.Full, true, true, true, true, true, true, false),
            new SearchStep(SearchPhase.Primary, MoveKind.Full, false, false, true, true, true, true, true),
            new SearchStep(SearchPhase.Primary, MoveKind.Single, false, false, true, true, false, true, false),
            new SearchStep(SearchPhase.Primary, MoveKind.Half, true, true, true, true, false, true, false),
            new SearchStep(SearchPhase.Primary, MoveKind.Half, false, false, true, true, false, false, false)
        };

        internal RouteSearch(FleetSearch pool, FleetCalculationOptions mainSettings)
        {
            mAlgorithmPool = pool;
            mParallelism = 1;
            mMainSettings = mainSettings;
        }

        /// <summary>
        /// Terminator and Schedule are shared with every clone, so these resets reach all copies.
        /// </summary>
        internal void Release()
        {
            mAlgorithmPool = null;
            if (mTerminator != null)
                mTerminator.Reset();
            mTerminator = null;
            if (mSchedule != null)
                mSchedule.Reset(mAllOptimalResults);
            mSchedule = null;
            if (mAllOptimalResults != null)
                mAllOptimalResults.Clear();
            mAllOptimalResults = null;
            mNullCapacityInitialization = null;
        }

        /// <summary>
        /// The clone shares the pool, settings, terminator, schedule and neighborhood, copies the
        /// counters as starting values, and gets its own result pool. CollectHistory, ForceFeasible
        /// and Generation are not copied and start at false and 0.
        /// </summary>
        internal RouteSearch Clone()
        {
            RouteSearch thread = new RouteSearch(mAlgorithmPool, mMainSettings);
            thread.mTerminator = mTerminator;
            thread.mSchedule = mSchedule;
            thread.mNeighborhood = mNeighborhood;
            thread.Parallelism = Parallelism;
            thread.mMergeCount = mMergeCount;
            thread.useExactDistances = useExactDistances;
            thread.mMainSettings = mMainSettings;
            thread.mSwapCount = mSwapCount;
            thread.mFlaggedRounds = mFlaggedRounds;
            thread.mUnflaggedRounds = mUnflaggedRounds;
            thread.mFailedRounds = mFailedRounds;
            thread.keepBestOnly = keepBestOnly;
            thread.penaltyEnabled = penaltyEnabled;
            thread.mNullCapacityInitialization = null;
            thread.mAllOptimalResults = new ObjectPool<FleetResult>();
            thread.mSearchDepth = mSearchDepth;
            return thread;
        }

        internal FleetCalculationOptions Problem { get { return mMainSettings; } }
        internal int Parallelism { get { return mParallelism; } set { mParallelism = value; } }
        internal FleetResult BestResult { get { return mBestResult; } }
        internal SingleInstanceGuard Neighborhood
        {
            get { return mNeighborhood; }
            // Without a neighborhood the search runs as a single worker.
            set { if (value == null) mParallelism = 1; mNeighborhood = value; }
        }
        internal ResultFlagTable Terminator { get { return mTerminator; } set { mTerminator = value; } }
        internal SolutionPool Schedule { get { return mSchedule; } set { mSchedule = value; } }

        internal bool IsTimeBounded
        {
            // Time-based modes are bounded. Iteration modes are bounded only with NrIterations
            // above 1, so NumberOfIterations with 1 takes the untimed path.
            get
            {
                if (mMainSettings.Timing.TimeType == TimingType.CalculationTime ||
                    mMainSettings.Timing.TimeType == TimingType.SecondsSinceLastImprovement)
                    return true;
                if (mMainSettings.Timing.TimeType == TimingType.IterationsSinceLastImprovement ||
                    mMainSettings.Timing.TimeType == TimingType.NumberOfIterations)
                    if (mMainSettings.Timing.NrIterations > 1)
                        return true;
                return false;
            }
        }

        internal bool StopRequested { get { return mStopSearch; } set { mStopSearch = value; } }
        internal int MergeCount { get { return mMergeCount; } set { mMergeCount = value; } }
        internal int SwapCount { get { return mSwapCount; } set { mSwapCount = value; } }

        public int CreatedResults { get { return mAllOptimalResults.HitCount; } }
        public int RecycledResults { get { return mAllOptimalResults.MissCount; } }

        /// <summary>
        /// Adds this worker's merges, rounds, flagged, unflagged and failed rounds to the caller's
        /// totals.
        /// </summary>
        internal void AccumulateCounters(ref int a1, ref int a2, ref int a3, ref int a4, ref int a5)
        {
            a1 = a1 + mMergeCount;
            a2 = a2 + mSwapCount;
            a3 = a3 + mFlaggedRounds;
            a4 = a4 + mUnflaggedRounds;
            a5 = a5 + mFailedRounds;
        }

        /// <summary>
        /// As InsertBestNode calls it, fromRouteIndex holds the node being moved and oldFromEndNode
        /// holds the route it leaves. The first successful insertion clones input into output and
        /// later insertions edit that clone, so input itself is never changed here.
        /// </summary>
        private bool AddNode0AndMax(FleetResult input, ref FleetResult output, ObjectPool<FleetResult> allopts, short fromRouteIndex, short oldFromEndNode, bool addBoth, SampleBuffer mn, double maxnewdelta, ref double newdelta)
        {
            double d1;
            short minindex1 = -1, minindex2 = -1;
            FleetRouteCalculator cci = null;
            double ld = mMainSettings.MinTimeCost;
            short routeIndex;

            FleetRoute[] routes1 = output.Routes;
            int[] ali1 = output.NodeLocations;

            d1 = Infinity;
            int np1 = 0;
            short[] res = mMainSettings.IndexMatrix[fromRouteIndex];
            short maxres = (short)(res.Length / 4);

            if (np1 < 2 && !addBoth)
                return false;

            for (int i = 0; i < res.Length; i++)
            {
                routeIndex = res[i];
                // NodeLocations packs two values per node. The low 16 bits give the route index
                // and the high 16 bits give eni; for example 0x00030002 yields route 2 and eni 3.
                short rrI = (short)(ali1[routeIndex] & 0xFFFF);

                // Index 0 and the route the node leaves are never insertion targets.
                if (rrI == oldFromEndNode || routeIndex == 0)
                    continue;

                if (useExactDistances)
                    ld = routes1[rrI].GetDurationLimit(mMainSettings);

                if (routes1[rrI].CanAllowCargo(mMainSettings, null, fromRouteIndex, true, true, FleetRoute.CargoAllowedOperations.NodeAddCheck, -1))
                {
                    short eni = (short)(ali1[routeIndex] >> 16);

                    if (mMainSettings.Schedule != null && cci == null)
                    {
                        // The calculator is built once per instance and then reused. Clone leaves
                        // it null, so every copy builds its own.
                        if (mNullCapacityInitialization == null)
                            mNullCapacityInitialization = new FleetRouteCalculator(mMainSettings);
                        cci = mNullCapacityInitialization;
                    }

                    double d4 = routes1[rrI].FindBestInsertion(mMainSettings, fromRouteIndex, eni, cci, ld, out short bi1);

                    if (bi1 != -1 && d4 < d1)
                    {
                        np1++;
                        d1 = d4;
                        minindex1 = bi1;
                        minindex2 = rrI;
                    }
                }

                // With addBoth the scan stops after the first route that yields a position, so the
                // order of entries in IndexMatrix decides which route gets the node.
                if (addBoth && np1 > 0 || !addBoth && np1 > maxres)
                    break;
            }

            // When no route offered a position, d1 is still Infinity and minindex2 is -1. This
            // budget test is what keeps that case out of the insert branch. With normal removal
            // savings, even the relaxed 5e+99 threshold from ImproveSolution still fails here.
            if (newdelta + d1 < maxnewdelta)
            {
                newdelta += d1;
                if (input == output)
                {
                    output = input.CloneResult(allopts, true);
                    routes1 = output.Routes;
                }
                routes1[minindex2].AddNode(output, minindex2, fromRouteIndex, minindex1, d1);
                output.AddToCost(d1);
            }
            else
            {
                // Any clone made by an earlier insertion goes back to the pool. newdelta =
                // double.MaxValue marks the whole block move as rejected.
                if (input != output)
                    allopts.Return(ref output);
                newdelta = double.MaxValue;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Scans every route except the one the node leaves and uses the cheapest FindBestPosition.
        /// A stop request returns false at once.
        /// </summary>
        private bool AddAllMax(FleetResult input, ref FleetResult output, ObjectPool<FleetResult> allopts, short fromRouteIndex, short oldFromEndNode, SampleBuffer mn, double maxnewdelta, ref double newdelta)
        {
            double d1 = Infinity;
            short np1 = output.NrRoutes;
            short minindex1 = -1, minindex2 = -1;
            FleetRouteCalculator cci = null;
            double ld = mMainSettings.MinTimeCost;
            FleetRoute[] routes1 = output.Routes;

            for (short i = 0; i < np1; i++)
            {
                if (i == oldFromEndNode)
                    continue;
                if (mStopSearch)
                    return false;

                if (useExactDistances)
                    ld = routes1[i].GetDurationLimit(mMainSettings);

                if (routes1[i].CanAllowCargo(mMainSettings, null, fromRouteIndex, true, true, FleetRoute.CargoAllowedOperations.NodeAddCheck, -1))
                {
                    if (mMainSettings.Schedule != null && cci == null)
                    {
                        if (mNullCapacityInitialization == null)
                            mNullCapacityInitialization = new FleetRouteCalculator(mMainSettings);
                        cci = mNullCapacityInitialization;
                    }

                    double d4 = routes1[i].FindBestPosition(mMainSettings, fromRouteIndex, cci, ld, out short bi1);

                    if (bi1 != -1 && d4 < d1)
                    {
                        d1 = d4;
                        minindex1 = bi1;
                        minindex2 = i;
                    }
                }
            }

            if (newdelta + d1 < maxnewdelta)
            {
                newdelta += d1;
                if (input == output)
                {
                    output = input.CloneResult(allopts, true);
                    routes1 = output.Routes;
                }
                routes1[minindex2].AddNode(output, minindex2, fromRouteIndex, minindex1, d1);
                output.AddToCost(d1);
            }
            else
            {
                if (input != output)
                    allopts.Return(ref output);
                newdelta = double.MaxValue;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Takes a block of i2 consecutive stops, starting at position i3, out of route
        /// fromRouteIndex and reinserts each stop elsewhere. A move is kept only if the removal
        /// delta plus all insertion costs beats the current threshold. Accepted results go to best,
        /// which may tighten that threshold.
        /// </summary>
        private void InsertBestNode(FleetResult input, short fromRouteIndex, double mostminnewdelta,
            SampleBuffer mn, MoveKind insertionType, bool isRandomized, bool boost, bool addBoth,
            bool store, BranchResult best, ObjectPool<FleetResult> allopts)
        {
            // Full moves run only while there are more routes than VehicleCount. With VehicleCount
            // 0 this guard skips nothing.
            if (mMainSettings.VehicleCount >= input.NrRoutes && insertionType == MoveKind.Full)
                return;
            if (input.NrRoutes == 1)
                return;
            if (input.Routes[fromRouteIndex].StopIndex >= 0 && insertionType == MoveKind.Full)
            {
                // A route with StopIndex >= 0 is dissolved only when OptimizeTime is on and
                // nothing is unassigned. With AllowEmptyRoutes, it must also be the last route.
                if (!mMainSettings.OptimizeTime || input.UnassignedCount > 0)
                    return;
                if (mMainSettings.AllowEmptyRoutes && fromRouteIndex < input.NrRoutes - 1)
                    return;
            }

            short i2, i3, oldFromEndNode;
            short jstep, np3;
            double mostminnewdelta1, mostminnewdelta2, newdelta;
            bool removed;
            short[] ai1 = input.Routes[fromRouteIndex].Nodes;
            FleetRoute[] routes1 = input.Routes;
            // minl counts the stops between the two end nodes, at positions 1..minl. For NodeCount
            // 7 (minl 5): Full takes one block of 5, Half takes sizes 2 then 1, Tail takes sizes 4
            // down to 1, and Single takes size 1.
            short minl = (short)(routes1[fromRouteIndex].NodeCount - 2);

            short ip2, ip1;
            switch (insertionType)
            {
                case MoveKind.Full:
                    ip2 = minl;
                    ip1 = minl;
                    break;
                case MoveKind.Half:
                    ip2 = 1;
                    ip1 = (short)((minl - 1) / 2);
                    break;
                case MoveKind.Tail:
                    ip2 = 1;
                    ip1 = (short)(minl - 1);
                    break;
                case MoveKind.Single:
                    ip2 = 1;
                    ip1 = 1;
                    // Single returns when the route has at most one stop.
                    if (ip1 >= minl)
                        return;
                    break;
                default:
                    throw new InvalidArgumentRouteException(Resources.StringTable.GetString168());
            }
            for (i2 = ip1; i2 >= ip2; i2--)
            {
                // The block i3..i3+i2-1 never passes minl. For minl 5 and i2 2 the starts run from
                // 1 to 4.
                for (i3 = 1; i3 <= 1 + minl - i2; i3++)
                {
                    // np3 = 2 lets jstep take only the value 1, so blocks are always contiguous.
                    np3 = 2;

                    for (jstep = 1; jstep < np3; jstep++)
                    {
                        FleetResult p = input;
                        if (mStopSearch)
                            return;

                        // Only Full reaches i2 == minl, so the whole route and its full cost go.
                        // mostminnewdelta2, the figure tested against the threshold and used for
                        // the reinsertion budget, also subtracts GetMaxCostLimit. RemoveRoute
                        // below receives the same sum.
                        if (i2 == minl)
                        {
                            mostminnewdelta2 = mostminnewdelta1 = -routes1[fromRouteIndex].ComputeTotalCost(mMainSettings);
                            mostminnewdelta2 -= routes1[fromRouteIndex].GetMaxCostLimit(mMainSettings);
                        }
                        else
                        {
                            mostminnewdelta2 = mostminnewdelta1 = routes1[fromRouteIndex].EvaluateRemove(mMainSettings, i3, i2, jstep);

                            if ((mMainSettings.UseCache && !routes1[fromRouteIndex].CheckAdjacentPrecedence(mMainSettings, i3, i2)) ||
                                (routes1[fromRouteIndex].CargoCount > 0 && !mMainSettings.OptimizeDistance && routes1[fromRouteIndex].IsFeasibleRange(mMainSettings, i3, i2, -1, -1)))
                                continue;
                        }

                        // The removal alone must beat the threshold. What remains, mostminnewdelta
                        // - mostminnewdelta2, is the budget for all reinsertions together.
                        // Example: threshold -1e-07 and removal delta -12 leave a budget just
                        // under 12.
                        if (mostminnewdelta2 < mostminnewdelta)
                        {
                            newdelta = 0;
                            // On odd mExtraNrTries the block is reinserted from its last stop
                            // backward, otherwise front to back. The counter rises after every
                            // completed removal, so the order alternates between successes.
                            if (jstep == 1 && !isRandomized && (mExtraNrTries & 1) > 0)
                            {
                                for (oldFromEndNode = (short)(i3 + i2 - 1); oldFromEndNode >= i3; oldFromEndNode--)
                                {
                                    if (boost
                                    ? this.AddNode0AndMax(input, ref p, allopts, ai1[oldFromEndNode], fromRouteIndex, addBoth, mn, mostminnewdelta - mostminnewdelta2, ref newdelta)
                                    : this.AddAllMax(input, ref p, allopts, ai1[oldFromEndNode], fromRouteIndex, mn, mostminnewdelta - mostminnewdelta2, ref newdelta)
                                    ) continue;
                                    break;
                                }
                                removed = oldFromEndNode < i3;
                            }
                            else
                            {
                                for (oldFromEndNode = i3; oldFromEndNode < i3 + i2; oldFromEndNode += jstep)
                                {
                                    if (boost
                                    ? this.AddNode0AndMax(input, ref p, allopts, ai1[oldFromEndNode], fromRouteIndex, addBoth, mn, mostminnewdelta - mostminnewdelta2, ref newdelta)
                                    : this.AddAllMax(input, ref p, allopts, ai1[oldFromEndNode], fromRouteIndex, mn, mostminnewdelta - mostminnewdelta2, ref newdelta)
                                    ) continue;
                                    break;
                                }
                                removed = oldFromEndNode >= i3 + i2;
                            }
                            // A break above means some stop found no place within the budget, and
                            // the candidate is dropped.
                            if (!removed)
                                continue;

                            mExtraNrTries++;
                            if (insertionType == MoveKind.Full)
                                p.RemoveRoute(fromRouteIndex, mostminnewdelta1 - routes1[fromRouteIndex].GetMaxCostLimit(mMainSettings));
                            else
                            {
                                p.Routes[fromRouteIndex].RemoveNodes(p, fromRouteIndex, i3, i2, jstep, mostminnewdelta1);
                                p.AddToCost(mostminnewdelta1);
                            }
                            if (store)
                                p.CalculateCostIncludingPenalty(mn, true, true, 1);
                            // A false return means best did not keep the candidate, so it still
                            // belongs here.
                            if (!best.TryAccept(p, fromRouteIndex))
                                allopts.Return(ref p);
                            // When best uses deltas, later blocks must now come within 1% of the
                            // best improvement found so far.
                            mostminnewdelta = best.Threshold;
                        }
                    }
                }
            }
        }

        private BranchResult CrossRoundAll(FleetResult input, double maxnewdelta, MoveKind insertionType, bool boost, bool addBoth, bool store, SampleBuffer mn)
        {
            // One BranchResult spans all source routes, so a threshold tightened on one route
            // carries to the next. Its depth parameter receives mParallelism and its delta flag
            // receives mCollectHistory.
            BranchResult best = new BranchResult(mTerminator, input, mAllOptimalResults, mSchedule, maxnewdelta, mParallelism, mCollectHistory);

            for (short i = 0; i < input.NrRoutes && !mStopSearch; i++)
                InsertBestNode(input, i, best.Threshold, mn, insertionType, false, boost, addBoth, store, best, mAllOptimalResults);
            return best;
        }

        /// <summary>
        /// Total order on results, returning -1 when input is better. Route count decides first
        /// when the side with more routes passes IsValidCheck. Next come cost and route count, then
        /// per route the node count, StopIndex and node sequence, so results of equal cost still
        /// get a fixed order.
        /// </summary>
        internal static int CompareFull(FleetResult input, FleetResult real)
        {
            if (input.NrRoutes < real.NrRoutes)
            {
                if (IsValidCheck(real))
                    return -1;
            }
            else if (input.NrRoutes > real.NrRoutes && IsValidCheck(input))
                return 1;

            double inputCost = input.TotalCost;
            double realCost = real.TotalCost;

            if (inputCost < realCost)
                return -1;
            if (inputCost > realCost) 
                return 1;

            if (input.NrRoutes < real.NrRoutes)
                return -1;
            if (input.NrRoutes > real.NrRoutes)
                return 1;

            // detailed check
            for (int i = 0; i < input.NrRoutes; i++)
            {
                // Reached only with equal route counts, and the inner loop only with equal node
                // counts, so indexing into real stays in range.
                if (input.Routes[i].NrNodes < real.Routes[i].NrNodes)
                    return -1;
                if (input.Routes[i].NrNodes > real.Routes[i].NrNodes)
                    return 1;

                if (input.Routes[i].StopIndex < real.Routes[i].StopIndex)
                    return -1;
                if (input.Routes[i].StopIndex > real.Routes[i].StopIndex)
                    return 1;

                for (int j = 0; j < input.Routes[i].NrNodes; j++)
                {
                    if (input.Routes[i].Nodes[j] < real.Routes[i].Nodes[j])
                        return -1;
                    if (input.Routes[i].Nodes[j] > real.Routes[i].Nodes[j])
                        return 1;
                }
            }
            return 0;
        }

        /// <summary>
        /// Same as CompareFull without the per-route tie-break. Equal cost and equal route count
        /// give 0.
        /// </summary>
        internal static int CompareByCost(FleetResult input, FleetResult real)
        {
            if (input.NrRoutes < real.NrRoutes)
            {
                if (IsValidCheck(real))
                    return -1;
            }
            else if (input.NrRoutes > real.NrRoutes && IsValidCheck(input))
                return 1;

            double inputCost = input.TotalCost;
            double realCost = real.TotalCost;

            if (inputCost < realCost)
                return -1;
            if (inputCost > realCost)
                return 1;

            if (input.NrRoutes < real.NrRoutes)
                return -1;
            if (input.NrRoutes > real.NrRoutes)
                return 1;
            return 0;
        }

        /// <summary>
        /// True when partial service is allowed or the result uses more routes than a nonzero
        /// VehicleCount. Example: with VehicleCount 5, a 6-route result beats a 7-route one before
        /// cost is compared.
        /// </summary>
        private static bool IsValidCheck(FleetResult r1)
        {
            return r1.Options.AllowPartialService || (r1.Options.VehicleCount > 0 &&
                r1.NrRoutes > r1.Options.VehicleCount);
        }

        // property Results
        public ObjectPool<FleetResult> ResultPool { get { return mAllOptimalResults; } set { mAllOptimalResults = value; } }
        public bool CollectHistory { get { return mCollectHistory; } set { mCollectHistory = value; } }
        public bool ForceFeasible { get { return mForceFeasible; } set { mForceFeasible = value; } }
        public short SearchDepth { get { return mSearchDepth; } set { mSearchDepth = value; } }
        public bool IsRunning { get { return mIsRunning; } set { mIsRunning = value; } }
        public int Generation { get { return mGeneration; } set { mGeneration = value; } }
        // end property Results

        private FleetResult ImproveSolution(FleetResult input, int initialRouteCount)
        {
            // Repeats rounds of moves until no step improves, a stop is requested, or the
            // terminator flags the result Terminal, which returns null. The caller's input is
            // never returned to the pool here, nor handed back: with no gain a copy comes back,
            // since CalculateProgress pools the result it replaces.
            FleetResult current = input;
            int size = mMainSettings.Constraints.Length + 1;
            int partialStreak = 0;
            SampleBuffer buffer = new SampleBuffer(size + 1);
            bool swapped = false;
            // Steps switched off in an earlier call are switched back on.
            for (int s = 0; s < mSteps.Length; s++)
                mSteps[s].Active = true;

            NodeFlags flags;
            BranchResult branch = null;
            while (true)
            {
                if (mTerminator == null)
                    flags = NodeFlags.None;
                else
                    flags = mTerminator.GetFlags(current);
                if ((flags & NodeFlags.Terminal) != 0)
                    return null;
                if (flags != NodeFlags.None)
                    mFlaggedRounds++;
                else
                    mUnflaggedRounds++;

                branch = null;
                foreach (SearchStep step in mSteps)
                {
                    if (mMainSettings.Timing.TimeType == TimingType.VeryQuickSearch && !step.AllowInVeryQuick)
                        continue;
                    if (mMainSettings.Timing.TimeType == TimingType.QuickSearch && !step.AllowInQuickOnly)
                        continue;
                    if (mMainSettings.Timing.TimeType != TimingType.QuickSearch && mMainSettings.Timing.TimeType != TimingType.VeryQuickSearch && !step.AllowInQuick)
                        continue;
                    if (step.RequiresFeasible && !mForceFeasible)
                        continue;
                    if (!step.Active)
                        continue;

                    if (step.Phase == SearchPhase.Primary)
                    {
                        // -1e-07 accepts only real decreases, so rounding noise does not count as
                        // progress. With UsesCostCheck, 5e+99 also lets worse-cost moves through
                        // in two cases: the result passes IsValidCheck, or KeepHistory is set with
                        // vehicles and unassigned stops.
                        double threshold = -1e-07;
                        if (step.UsesCostCheck)
                        {
                            if (IsValidCheck(current))
                                threshold = 5e+99;
                            else if (mMainSettings.KeepHistory && mMainSettings.Vehicles != null && current.UnassignedCount > 0)
                                threshold = 5e+99;
                        }
                        branch = CrossRoundAll(current, threshold, step.Kind, step.RequiresFeasible, step.RequiresCapacity, step.CheckLimit && !mMainSettings.AllowBreaks, buffer);
                    }
                    // After more than five straight rounds won by non-Full steps, the first table
                    // entry is switched off for the rest of the call. The test runs after the step
                    // itself, so it takes effect from the next round.
                    if (step.Active && partialStreak > 5 && step.Kind == MoveKind.Full && step.RequiresFeasible && step.RequiresCapacity)
                        step.Active = false;
                    if (branch != null && branch.HasResult)
                    {
                        if (step.Kind == MoveKind.Full)
                            partialStreak = 0;
                        else
                            partialStreak++;
                        break;
                    }
                }
                // Counts rounds, not route swaps.
                mSwapCount++;

                if (branch != null && branch.HasResult)
                {
                    FleetResult previous = current;
                    current = branch.Best;
                    branch.ReleaseExcept(current);
                    // Intermediate results go back to the pool, but never the caller's input.
                    if (previous != input)
                        mAllOptimalResults.Return(ref previous);

                    FleetResult shared = null;
                    if (!IsTimeBounded && mParallelism > 1)
                    {
                        // Storing this worker's result and fetching the others' best happen under
                        // one lock on mAlgorithmPool.
                        lock (mAlgorithmPool)
                        {
                            mAlgorithmPool.StoreWorkerResult(current, this);
                            shared = mAlgorithmPool.GetBestExcluding(this);
                        }
                    }
                    if (mTerminator != null)
                    {
                        mTerminator.SetFlags(current, false, branch.Empty);
                        if (branch.Empty)
                            return null;
                    }

                    double progress;
                    if (IsTimeBounded)
                    {
                        // The snapshot interval grows with route count. 260 routes give 260 / 50 -
                        // 1 = 4, or 8 with PreferShortRoutes; below 100 routes it is 1 and every
                        // round is kept. When the interval exceeds the parallelism, each worker
                        // keeps the counts whose remainder equals its Generation.
                        int interval = Math.Max(1, current.NrRoutes / 50 - 1);
                        if (mMainSettings.PreferShortRoutes)
                            interval *= 2;
                        if (interval == 1 || (interval > mParallelism && current.NrRoutes % interval == mGeneration || interval <= mParallelism && current.NrRoutes % interval == 0))
                        {
                            if (mMainSettings.PreferShortRoutes)
                                mSchedule.Offer(current, ref mSnapshots, mAllOptimalResults);
                            else
                            {
                                // mSnapshots holds one copy per route count, and the old copy
                                // returns to the pool before it is replaced.
                                if (mSnapshots[current.NrRoutes] != null)
                                    mAllOptimalResults.Return(ref mSnapshots[current.NrRoutes]);
                                mSnapshots[current.NrRoutes] = current.CloneResult(ResultPool, false);
                            }
                        }
                    }
                    else if (mParallelism > 1)
                    {
                        // Switching to another worker's result requires more than 10 straight
                        // partial wins, a cost over 0.5% lower, and CompareFull agreeing. With
                        // current 1000, shared 994 gives 998.97 and switches; 996 gives 1000.98
                        // and does not. The shared result is cloned, not taken.
                        if (shared != null && shared.TotalCost * 1.005 < current.TotalCost && partialStreak > 10 && CompareFull(shared, current) == -1)
                        {
                            partialStreak = 0;
                            mAllOptimalResults.Return(ref current);
                            current = shared.CloneResult(mAllOptimalResults, true);
                        }
                    }

                    if (IsTimeBounded)
                        progress = mSchedule.Progress;
                    else
                        progress = Math.Min(1d, 1d - (double)current.NrRoutes / (double)initialRouteCount);

                    if (mProgressWatch != null && mProgressWatch.Seconds > mAlgorithmPool.ProgressInterval)
                    {
                        mProgressWatch.Reset();
                        // The reported copy is made without a pool, so it is never recycled.
                        mAlgorithmPool.ReportProgress(current.CloneResult((ObjectPool<FleetResult>)null, false), progress, false, mAllOptimalResults);
                    }
                    if (mMainSettings.AllowCapacityOverflow && mMainSettings.Timing.TimeType == TimingType.CalculationTime && progress >= 1d)
                        mStopSearch = true;
                    if (!mStopSearch)
                        continue;
                    return current;
                }

                // Reached when no step improved. At most once per call, and only with vehicles
                // defined and stops unassigned, routes with StopIndex < 0 are swapped with lighter
                // routes that have one. Another round of moves follows only if something was
                // swapped.
                if (swapped || mMainSettings.Vehicles == null || current.UnassignedCount <= 0)
                    break;

                short[] order = buffer.PrimaryShorts;
                double[] loads = buffer.DoubleValues;
                int count = 0;
                bool changed;
                for (short r = 0; r < current.Routes.Length; r++)
                {
                    if (current.Routes[r].StopIndex >= 0)
                    {
                        order[count] = r;
                        loads[count] = current.Routes[r].GetLoadRatio(mMainSettings) + current.Routes[r].GetCapacityUsage(mMainSettings);
                        count++;
                    }
                }
                // Sorted by load ascending, so each route takes the lightest eligible partner.
                // Entries set to -1 are used up.
                Array.Sort(loads, order, 0, count);

                changed = false;
                for (short r = 0; r < current.NrRoutes; r++)
                {
                    if (current.Routes[r].StopIndex < 0)
                    {
                        double load = current.Routes[r].GetLoadRatio(mMainSettings) + current.Routes[r].GetCapacityUsage(mMainSettings);
                        bool force = mMainSettings.ReportProgress || current.Routes[r].IsValid(mMainSettings, FleetRoute.IsValidChecks.MaxCost);
                        for (short k = 0; k < count; k++)
                        {
                            if (order[k] >= 0 && load > loads[k] && current.CanSwapRoutes(order[k], r, force))
                            {
                                current.SwapRoutes(order[k], r);
                                order[k] = -1;
                                changed = true;
                                break;
                            }
                        }
                    }
                }
                swapped = true;
                if (!changed)
                    break;
            }
            // Releases the losing candidates and marks the final result in the terminator.
            if (branch != null)
                branch.ReleaseExcept(current);
            if (mTerminator != null)
                mTerminator.SetFlags(current, true, true);
            return current == input ? input.CloneResult(mAllOptimalResults, true) : current;
        }

        private FleetResult CalculateProgress(FleetResult input)
        {
            // Timed runs restart from results handed out by mSchedule until it runs dry or reports
            // finished. Untimed parallel runs restart from other workers' best, and otherwise one
            // round is run. The returned copy belongs to no pool.
            FleetResult realBest = input.CloneResult(mAllOptimalResults, true);
            FleetResult bestCurr = realBest;
            FleetResult output;
            FleetResult prev = null;
            double progress = 1;

            if (mAlgorithmPool.ProgressReporter != null)
                mProgressWatch = new Watch();

            if (IsTimeBounded)
            {
                if (!mMainSettings.PreferShortRoutes)
                {
                    mSnapshots = new FleetResult[input.NrRoutes + 1];
                    mSnapshots[input.NrRoutes] = input.CloneResult(mAllOptimalResults, false);
                }
            }
            else
                mSnapshots = null;

            bool finished;
            do
            {
                if (mTerminator != null && mTerminator.IsMarked(input))
                    break;
                output = this.ImproveSolution(bestCurr, input.NrRoutes);
                if (output == null)
                {
                    mFailedRounds++;
                    if (mStopSearch)
                        break;
                }
                else
                {
                    // An equal result is taken only while mBestResult is null, so a first round
                    // that merely matches the input still sets it.
                    if (CompareFull(output, realBest) == -1 || mBestResult == null && CompareFull(output, realBest) == 0)
                    {
                        mAllOptimalResults.Return(ref realBest);
                        realBest = output;
                        ResultPool.Return(ref mBestResult);
                        mBestResult = realBest.CloneResult(mAllOptimalResults, true);
                    }

                    if (IsTimeBounded && !mMainSettings.PreferShortRoutes)
                    {
                        mSchedule.Offer(output, ref mSnapshots, mAllOptimalResults);
                        mSnapshots[input.NrRoutes] = input.CloneResult(mAllOptimalResults, false);
                    }
                }

                if (IsTimeBounded)
                    progress = mSchedule.CalculateProgress(out finished);
                else
                    finished = true;
                mAlgorithmPool.ReportProgress(mBestResult, progress, false, mAllOptimalResults);

                mMergeCount++;
                if (IsTimeBounded)
                {
                    mAllOptimalResults.Return(ref prev);
                    // The previous start goes back to the pool first, and a null next result ends
                    // the timed search.
                    bestCurr = prev = mSchedule.NextResult(mAllOptimalResults);
                    if (bestCurr == null)
                        break;
                }
                else if (mParallelism > 1)
                {
                    mAlgorithmPool.CountActiveWorkers();
                    FleetResult value;
                    lock (mAlgorithmPool)
                    {
                        value = mAlgorithmPool.GetBestExcluding(this);
                        mAlgorithmPool.StoreWorkerResult(null, this);
                    }
                    // A result from another worker means another round, used without a copy,
                    // because ImproveSolution never returns its input to the pool. No result ends
                    // the loop.
                    if (value != null)
                    {
                        bestCurr = value;
                        finished = false;
                    }
                }
                // AddNode0AndMax reads NodeLocations, so it is rebuilt for a start result that
                // lacks it.
                if (bestCurr != null && mMainSettings.UsePriorities && bestCurr.NodeLocations == null)
                    bestCurr.UpdateNodeLocations();

                // A cost at or below TimeWeight cancels every worker in the pool.
                if (realBest != null && realBest.TotalCost <= mMainSettings.TimeWeight)
                    mAlgorithmPool.Cancel();
            }
            while (!finished && !mStopSearch);

            return realBest.CloneResult((ObjectPool<FleetResult>)null, false);
        }

        /// <summary>
        /// Returns a copy of d where arc j to k is Infinity when k's due time is still missed. This
        /// assumes leaving j at its ready time, travelling at the largest speed factor (at least 1,
        /// or StartOffset if larger), and serving j. Example: ready 100, distance 60, factor 2 and
        /// service 10 give 140, so a due time of 130 blocks the arc. The diagonal stays 0, and
        /// Constraints needs an entry for every row.
        /// </summary>
        internal double[][] ApplyPenaltyMatrix(double[][] d)
        {
            if (!penaltyEnabled || mMainSettings.AllowOvertime)
                return d;
            double maxEm1 = 1;
            if (mMainSettings.Vehicles != null)
            {
                for (int i = 0; i < mMainSettings.Vehicles.Length; i++)
                {
                    double t = mMainSettings.Vehicles[i].Duration;
                    if (t > maxEm1)
                        maxEm1 = t;
                }
            }
            if (mMainSettings.StartOffset > maxEm1)
                maxEm1 = mMainSettings.StartOffset;

            double[][] d2 = new double[d.Length][];
            for (int j = 0; j < d2.Length; j++)
            {
                d2[j] = new double[d[j].Length];
                for (int k = 0; k < d2[j].Length; k++)
                {
                    if (j == k)
                        continue;
                    if (!mMainSettings.Constraints[k].IgnoreTimeWindow && !mMainSettings.Constraints[j].IgnoreTimeWindow &&
                        mMainSettings.Constraints[k].HasDueTime &&
                        mMainSettings.Constraints[j].HasReadyTime &&
                        mMainSettings.Constraints[j].ReadyTime + d[j][k] / maxEm1 + mMainSettings.Constraints[j].ServiceTime > mMainSettings.Constraints[k].DueTime)
                        d2[j][k] = Infinity;
                    else
                        d2[j][k] = d[j][k];
                }
            }
            return d2;
        }

        /// <summary>
        /// Same rule applied to X. Coordinate is a value type here, so a blocked arc keeps default
        /// values in its other fields.
        /// </summary>
        internal Coordinate[][] ApplyPenaltyMatrixArcs(Coordinate[][] doubleInts)
        {
            if (!penaltyEnabled || mMainSettings.AllowOvertime)
                return doubleInts;
            double maxEm1 = 1;
            if (mMainSettings.Vehicles != null)
            {
                for (int i = 0; i < mMainSettings.Vehicles.Length; i++)
                {
                    double t = mMainSettings.Vehicles[i].Duration;
                    if (t > maxEm1)
                        maxEm1 = t;
                }
            }
            if (mMainSettings.StartOffset > maxEm1)
                maxEm1 = mMainSettings.StartOffset;

            Coordinate[][] d2 = new Coordinate[doubleInts.Length][];
            for (int j = 0; j < d2.Length; j++)
            {
                d2[j] = new Coordinate[doubleInts[j].Length];
                for (int k = 0; k < d2[j].Length; k++)
                {
                    if (j == k)
                        continue;
                    if (!mMainSettings.Constraints[k].IgnoreTimeWindow && !mMainSettings.Constraints[j].IgnoreTimeWindow &&
                        mMainSettings.Constraints[k].HasDueTime &&
                        mMainSettings.Constraints[j].HasReadyTime &&
                        mMainSettings.Constraints[j].ReadyTime + 
                        doubleInts[j][k].X
                        / maxEm1 + mMainSettings.Constraints[j].ServiceTime > mMainSettings.Constraints[k].DueTime)
                        d2[j][k].X = Infinity;
                    else
                        d2[j][k] = doubleInts[j][k];
                }
            }
            return d2;
        }

        internal FleetResult Solve(FleetResult input)
        {
            // Timed runs need a SolutionPool. If interrupted, mBestResult is returned as is and
            // may be null; mIsRunning is cleared on every exit.
            if (mSchedule == null && IsTimeBounded)
                throw new InternalErrorRouteException(Resources.StringTable.GetString188());
            try
            {
                mIsRunning = true;
                mBestResult = null;
                return CalculateProgress(input);
            }
            catch (ThreadAbortException)
            {
                return mBestResult;
            }
            catch (SynchronizationLockException)
            {
                return mBestResult;
            }
            finally
            {
                mIsRunning = false;
            }
        }

        /// <summary>
        /// BestCandidate holds the best unflagged result and AltCandidate the best flagged but
        /// non-Terminal one; Best prefers the former. Replaced candidates go back to Pool.
        /// </summary>
        private class BranchResult
        {
            private ResultFlagTable mTerminator;
            public FleetResult Input;
            public FleetResult BestCandidate;
            public FleetResult AltCandidate;
            public bool Empty;
            public bool useDelta;
            public int Tries;
            public int BestIndex;
            public int Depth;
            public double BaseThreshold;
            public double BaseCost;
            public ObjectPool<FleetResult> Pool;
            public SolutionPool Schedule;
            public double BestCost = -1d;
            public double AltCost = -1d;

            public BranchResult(ResultFlagTable terminator, FleetResult input, ObjectPool<FleetResult> pool, SolutionPool schedule, double threshold, int depth, bool delta)
            {
                mTerminator = terminator;
                Input = input;
                AltCandidate = BestCandidate = null;
                Tries = 0;
                BestIndex = -1;
                Empty = true;
                BaseThreshold = threshold;
                Pool = pool;
                Schedule = schedule;
                Depth = depth;
                useDelta = delta;
                BaseCost = input.TotalCost;
            }

            /// <summary>
            /// True means the candidate is now held here, while false leaves it with the caller.
            /// Terminal results are refused; any other clears Empty.
            /// </summary>
            public bool TryAccept(FleetResult candidate, int index)
            {
                NodeFlags flags;
                if (mTerminator == null)
                    flags = NodeFlags.None;
                else
                    flags = mTerminator.GetFlags(candidate);
                if ((flags & NodeFlags.Terminal) == 0)
                    Empty = false;
                else
                    return false;

                if (flags == NodeFlags.None)
                {
                    if (BestCandidate == null || CompareFull(candidate, BestCandidate) == -1)
                    {
                        if (BestCandidate != null)
                            Pool.Return(ref BestCandidate);
                        BestCandidate = candidate;
                        BestCost = BestCandidate.TotalCost;
                        BestIndex = index;
                        return true;
                    }
                }
                else if (AltCandidate == null || CompareFull(candidate, AltCandidate) == -1)
                {
                    if (AltCandidate != null)
                        Pool.Return(ref AltCandidate);
                    AltCandidate = candidate;
                    AltCost = AltCandidate.TotalCost;
                    // BestIndex follows the alternate only while no unflagged candidate exists.
                    if (BestCandidate == null)
                        BestIndex = index;
                    return true;
                }
                return false;
            }

            public FleetResult Best
            {
                get
                {
                    if (BestCandidate == null)
                        return AltCandidate;
                    return BestCandidate;
                }
            }

            /// <summary>
            /// With useDelta the threshold becomes 99% of the best improvement: base 1000 and best
            /// 990 give -9.9. Without it the threshold never moves.
            /// </summary>
            public double Threshold
            {
                get
                {
                    if (useDelta)
                    {
                        if (BestCandidate != null)
                            return (BestCost - BaseCost) * 0.99;
                        if (AltCandidate != null)
                            return (AltCost - BaseCost) * 0.99;
                        return BaseThreshold;
                    }
                    return BaseThreshold;
                }
            }

            public bool HasResult
            {
                get { return BestCandidate != null || AltCandidate != null; }
            }

            /// <summary>
            /// keep is the result the caller adopted and is never returned.
            /// </summary>
            public void ReleaseExcept(FleetResult keep)
            {
                if (keep != BestCandidate && BestCandidate != null)
                    Pool.Return(ref BestCandidate);
                if (keep != AltCandidate && AltCandidate != null)
                    Pool.Return(ref AltCandidate);
            }
        }

        private class SearchStep
        {
            public SearchPhase Phase;
            public bool Active;
            public bool RequiresFeasible;
            public bool RequiresCapacity;
            public bool CheckLimit;
            public bool AllowInQuick;
            public bool AllowInVeryQuick;
            public bool AllowInQuickOnly;
            public bool UsesCostCheck;
            public MoveKind Kind;

            public SearchStep(SearchPhase phase, MoveKind kind, bool requiresFeasible, bool requiresCapacity, bool checkLimit,
                bool allowInQuick, bool allowInVeryQuick, bool allowInQuickOnly, bool usesCostCheck)
            {
                Active = true;
                Phase = phase;
                Kind = kind;
                RequiresFeasible = requiresFeasible;
                RequiresCapacity = requiresCapacity;
                CheckLimit = checkLimit;
                AllowInQuick = allowInQuick;
                AllowInVeryQuick = allowInVeryQuick;
                AllowInQuickOnly = allowInQuickOnly;
                UsesCostCheck = usesCostCheck;
            }
        }

        /// <summary>
        /// InsertBestNode handles Tail, but no entry in mSteps uses it.
        /// </summary>
        private enum MoveKind : int
        {
            Full = 0,
            Tail = 1,
            Half = 2,
            Single = 3,
        }

        private enum SearchPhase : int
        {
            Primary = 1,
        }
    }
}
