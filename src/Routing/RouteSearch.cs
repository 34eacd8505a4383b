/*
 * Improves a fleet routing result by local search: Solve calls CalculateProgress, which calls
 * ImproveSolution repeatedly, and each ImproveSolution round tries the steps in mSteps in order
 * until one yields a candidate. Each step goes through CrossRoundAll to InsertBestNode, which
 * takes blocks of stops off one route and reinserts them through AddNode0AndMax or AddAllMax.
 * Candidates are collected in a BranchResult, which keeps an unflagged and a flagged best and can
 * tighten the acceptance threshold. FleetResult objects are recycled through mResultPool, so each
 * clone either becomes the current result or goes back to the pool. Workers share results under
 * locks on the shared FleetSearch, and timed runs restart from results held in the shared
 * SolutionPool.
 */
using System;
using System.Threading;
using System.Linq;
using RenroRo.Shared;
using RenroRo.FleetRoute;
using App.Routing;

namespace Routing
{
    /// <summary>
    /// One search worker. Clone makes further workers that share the terminator, solution pool and
    /// FleetSearch but keep their own counters, result pool and step table.
    /// </summary>
    internal sealed class RouteSearch
    {
        /// <summary>
        /// Sentinel cost for "no position found" and for blocked arcs. It is an ordinary number, so
        /// a relaxed budget of 5e+99 still stays below it and the budget test rejects it.
        /// </summary>
        internal const double Infinity = 1e+100;

        /// <summary>
        /// Checked inside the loops of AddAllMax, InsertBestNode, CrossRoundAll, ImproveSolution
        /// and CalculateProgress. It is set through StopRequested, or by ImproveSolution when
        /// progress reaches 1 under capacity overflow and calculation-time timing. Nothing here
        /// clears it.
        /// </summary>
        private bool mStopSearch;
        /// <summary>
        /// Passed to each BranchResult as useDelta. When true, the acceptance threshold tightens to
        /// 99% of the best candidate's cost change.
        /// </summary>
        private bool mCollectHistory;
        /// <summary>
        /// Steps whose RequiresFeasible flag is set run only while this is true. It defaults to
        /// false, so by default the first and fourth steps in mSteps are skipped.
        /// </summary>
        private bool mForceFeasible;
        private bool mIsRunning;
        /// <summary>
        /// A value of 1 means no result sharing between workers. Above 1, untimed runs exchange
        /// results through FleetSearch, and timed runs compare it against the snapshot interval in
        /// ImproveSolution.
        /// </summary>
        private int mParallelism;
        /// <summary>
        /// Used in ImproveSolution to choose which route counts this worker snapshots when the
        /// snapshot interval exceeds the parallelism.
        /// </summary>
        private int mGeneration;
        /// <summary>
        /// mRoundCount counts ImproveSolution rounds and mMergeCount counts CalculateProgress
        /// iterations. Flagged and unflagged rounds depend on whether the terminator flagged the
        /// current result. Failed rounds are ImproveSolution calls that returned null.
        /// </summary>
        private int mRoundCount;
        private int mMergeCount;
        private int mFlaggedRounds;
        private int mUnflaggedRounds;
        private int mFailedRounds;
        /// <summary>
        /// Pool-owned clone of the best result of the current Solve. Solve sets it to null first
        /// and returns it if the thread is aborted.
        /// </summary>
        private FleetResult mBestResult;
        private FleetSearch mFleetSearch;
        /// <summary>
        /// Shared with clones. A Terminal flag ends a round with null, and IsMarked on the input
        /// ends CalculateProgress.
        /// </summary>
        private ResultFlagTable mTerminator;
        /// <summary>
        /// Required whenever IsTimeBounded is true; Solve throws without it.
        /// </summary>
        private SolutionPool mSolutionPool;
        private SingleInstanceGuard mWorkers;
        private FleetCalculationOptions mMainSettings;
        /// <summary>
        /// Built lazily on the first insertion when Schedule is set, then reused across calls.
        /// Clone and Release leave it null.
        /// </summary>
        private FleetRouteCalculator mInsertionCalculator;
        private ObjectPool<FleetResult> mResultPool;
        internal bool penaltyEnabled;
        internal bool keepBestOnly;
        internal bool useExactDistances;
        /// <summary>
        /// Counts every completed block removal. Its lowest bit picks the reinsertion order in
        /// InsertBestNode.
        /// </summary>
        private int mRemovalCount;
        /// <summary>
        /// Created only when FleetSearch has a progress reporter. It throttles the progress reports
        /// sent from ImproveSolution.
        /// </summary>
        private Watch mProgressWatch;
        /// <summary>
        /// Indexed by route count. CalculateProgress sizes it to the input's route count plus one,
        /// so the slot at that count exists. It is null for untimed runs.
        /// </summary>
        private FleetResult[] mSnapshots;
        /// <summary>
        /// Only stored, copied by Clone and exposed through SearchDepth.
        /// </summary>
        private short mSearchDepth = 1;
        /// <summary>
        /// Arguments are phase, kind, requiresFeasible, requiresCapacity, checkLimit, allowInQuick,
        /// allowInVeryQuick, allowInQuickOnly and usesCostCheck. ImproveSolution tries the steps
        /// top-down and stops at the first that yields a candidate, so this order sets their
        /// priority. Each RouteSearch gets a fresh array, so Active flags are not shared between
        /// clones.
        /// </summary>
        private SearchStep[] mSteps = new SearchStep[]
        {
            new SearchStep(SearchPhase.Primary, MoveKind.Full, true, true, true, true, true, true, false),
            new SearchStep(SearchPhase.Primary, MoveKind.Full, false, false, true, true, true, true, true),
            new SearchStep(SearchPhase.Primary, MoveKind.Single, false, false, true, true, false, true, false),
            new SearchStep(SearchPhase.Primary, MoveKind.Half, true, true, true, true, false, true, false),
            new SearchStep(SearchPhase.Primary, MoveKind.Half, false, false, true, true, false, false, false)
        };

        /// <summary>
        /// Parallelism starts at 1. The terminator, solution pool, workers and result pool stay
        /// null here; Clone and the property setters assign them.
        /// </summary>
        internal RouteSearch(FleetSearch fleetSearch, FleetCalculationOptions mainSettings)
        {
            mFleetSearch = fleetSearch;
            mParallelism = 1;
            mMainSettings = mainSettings;
        }

        /// <summary>
        /// Because the terminator and solution pool are shared with clones, resetting them here
        /// affects every worker holding them. The solution pool is reset before mResultPool is
        /// cleared, since Reset is handed that pool.
        /// </summary>
        internal void Release()
        {
            mFleetSearch = null;
            if (mTerminator != null)
                mTerminator.Reset();
            mTerminator = null;
            if (mSolutionPool != null)
                mSolutionPool.Reset(mResultPool);
            mSolutionPool = null;
            if (mResultPool != null)
                mResultPool.Clear();
            mResultPool = null;
            mInsertionCalculator = null;
        }

        /// <summary>
        /// The clone shares the fleet search, settings, terminator, solution pool and workers,
        /// copies the counters as starting values, and gets its own result pool. CollectHistory,
        /// ForceFeasible and Generation are not copied and start at false and 0.
        /// </summary>
        internal RouteSearch Clone()
        {
            // The constructor sets parallelism to 1 and builds a fresh mSteps; the lines below
            // then overwrite the copied fields.
            RouteSearch copy = new RouteSearch(mFleetSearch, mMainSettings);
            copy.mTerminator = mTerminator;
            copy.mSolutionPool = mSolutionPool;
            copy.mWorkers = mWorkers;
            copy.Parallelism = Parallelism;
            copy.mMergeCount = mMergeCount;
            copy.useExactDistances = useExactDistances;
            copy.mMainSettings = mMainSettings;
            copy.mRoundCount = mRoundCount;
            copy.mFlaggedRounds = mFlaggedRounds;
            copy.mUnflaggedRounds = mUnflaggedRounds;
            copy.mFailedRounds = mFailedRounds;
            copy.keepBestOnly = keepBestOnly;
            copy.penaltyEnabled = penaltyEnabled;
            copy.mInsertionCalculator = null;
            copy.mResultPool = new ObjectPool<FleetResult>();
            copy.mSearchDepth = mSearchDepth;
            return copy;
        }

        internal FleetCalculationOptions Problem { get { return mMainSettings; } }
        internal int Parallelism { get { return mParallelism; } set { mParallelism = value; } }
        internal FleetResult BestResult { get { return mBestResult; } }
        internal SingleInstanceGuard Neighborhood
        {
            get { return mWorkers; }
            // Assigning null also forces Parallelism back to 1. A non-null value leaves
            // Parallelism as it was.
            set { if (value == null) mParallelism = 1; mWorkers = value; }
        }
        internal ResultFlagTable Terminator { get { return mTerminator; } set { mTerminator = value; } }
        internal SolutionPool Schedule { get { return mSolutionPool; } set { mSolutionPool = value; } }

        /// <summary>
        /// Recomputed from the settings on every read. Calculation time and
        /// seconds-since-improvement always count as timed. Iteration-based types count only with
        /// more than one iteration, so NrIterations 1 runs like an untimed search, and every other
        /// timing type is untimed.
        /// </summary>
        internal bool IsTimeBounded
        {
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
        /// <summary>
        /// Reads and writes mRoundCount, the number of ImproveSolution rounds.
        /// </summary>
        internal int SwapCount { get { return mRoundCount; } set { mRoundCount = value; } }

        public int CreatedResults { get { return mResultPool.HitCount; } }
        public int RecycledResults { get { return mResultPool.MissCount; } }

        /// <summary>
        /// Adds this worker's counters to the caller's running totals. Nothing is reset, so a
        /// second call adds the same values again.
        /// </summary>
        internal void AccumulateCounters(ref int merges, ref int rounds, ref int flaggedRounds, ref int unflaggedRounds, ref int failedRounds)
        {
            merges = merges + mMergeCount;
            rounds = rounds + mRoundCount;
            flaggedRounds = flaggedRounds + mFlaggedRounds;
            unflaggedRounds = unflaggedRounds + mUnflaggedRounds;
            failedRounds = failedRounds + mFailedRounds;
        }

        /// <summary>
        /// node is the stop being moved and fromRoute the route it leaves. The first successful
        /// insertion clones input into output and later insertions edit that clone, so input itself
        /// is never changed here.
        /// </summary>
        private bool AddNode0AndMax(FleetResult input, ref FleetResult output, ObjectPool<FleetResult> pool, short node, short fromRoute, bool addBoth, SampleBuffer buffer, double budget, ref double insertionCost)
        {
            double bestCost;
            short bestPosition = -1, bestRoute = -1;
            FleetRouteCalculator calculator = null;
            double durationLimit = mMainSettings.MinTimeCost;
            short neighbor;

            FleetRoute[] routes = output.Routes;
            int[] nodeLocations = output.NodeLocations;

            // Only the neighbors listed in IndexMatrix for node are tried, not every route as in
            // AddAllMax.
            bestCost = Infinity;
            int found = 0;
            short[] neighbors = mMainSettings.IndexMatrix[node];
            short maxFound = (short)(neighbors.Length / 4);

            if (found < 2 && !addBoth)
                return false;

            for (int i = 0; i < neighbors.Length; i++)
            {
                neighbor = neighbors[i];
                // NodeLocations packs two values per node. The low 16 bits give the route index
                // and the high 16 bits the position on it; for example 0x00030002 yields route 2
                // and position 3.
                short route = (short)(nodeLocations[neighbor] & 0xFFFF);

                // Neighbors on fromRoute and neighbor 0 are skipped, so the stop is never put back
                // on the route it leaves.
                if (route == fromRoute || neighbor == 0)
                    continue;

                // With exact distances each route uses its own duration limit; otherwise the
                // global MinTimeCost applies to all routes.
                if (useExactDistances)
                    durationLimit = routes[route].GetDurationLimit(mMainSettings);

                // Only routes that pass the cargo check for node are costed at all.
                if (routes[route].CanAllowCargo(mMainSettings, null, node, true, true, FleetRoute.CargoAllowedOperations.NodeAddCheck, -1))
                {
                    // The neighbor's position is passed to FindBestInsertion as a position hint.
                    // AddAllMax calls FindBestPosition, which takes no hint.
                    short neighborPosition = (short)(nodeLocations[neighbor] >> 16);

                    // The calculator is only used when Schedule is set; otherwise null is passed.
                    if (mMainSettings.Schedule != null && calculator == null)
                    {
                        if (mInsertionCalculator == null)
                            mInsertionCalculator = new FleetRouteCalculator(mMainSettings);
                        calculator = mInsertionCalculator;
                    }

                    double cost = routes[route].FindBestInsertion(mMainSettings, node, neighborPosition, calculator, durationLimit, out short position);

                    // A position of -1 means the route has no valid position. The strict < keeps
                    // the earliest of equal costs.
                    if (position != -1 && cost < bestCost)
                    {
                        found++;
                        bestCost = cost;
                        bestPosition = position;
                        bestRoute = route;
                    }
                }

                // With addBoth, the first route that offers any position ends the scan. The stop
                // then goes to the first position found along the neighbor list rather than the
                // cheapest overall.
                if (addBoth && found > 0 || !addBoth && found > maxFound)
                    break;
            }

            // When no route offered a position, bestCost is still Infinity and bestRoute is -1.
            // This budget test is what keeps that case out of the insert branch. With normal
            // removal savings, even the relaxed 5e+99 threshold from ImproveSolution still fails
            // here.
            if (insertionCost + bestCost < budget)
            {
                // insertionCost accumulates over every stop of one block, so the budget left
                // shrinks with each insertion. Example: with budget 12, a first stop costing 5
                // leaves the second stop under 7.
                insertionCost += bestCost;
                // input == output means no clone has been made yet. routes must be re-read because
                // AddNode has to edit the clone's routes, not the input's.
                if (input == output)
                {
                    output = input.CloneResult(pool, true);
                    routes = output.Routes;
                }
                routes[bestRoute].AddNode(output, bestRoute, node, bestPosition, bestCost);
                // Only the insertion cost is added here. InsertBestNode adds the removal delta
                // once the whole block has been placed.
                output.AddToCost(bestCost);
            }
            else
            {
                // Any clone made by an earlier insertion goes back to the pool. insertionCost =
                // double.MaxValue marks the whole block move as rejected.
                if (input != output)
                    pool.Return(ref output);
                insertionCost = double.MaxValue;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Inserts node at the cheapest position over all routes except fromRoute. The budget,
        /// cloning and pooling rules are the same as in AddNode0AndMax. A stop request makes it
        /// return false at once, with insertionCost unchanged.
        /// </summary>
        private bool AddAllMax(FleetResult input, ref FleetResult output, ObjectPool<FleetResult> pool, short node, short fromRoute, SampleBuffer buffer, double budget, ref double insertionCost)
        {
            double bestCost = Infinity;
            short routeCount = output.NrRoutes;
            short bestPosition = -1, bestRoute = -1;
            FleetRouteCalculator calculator = null;
            double durationLimit = mMainSettings.MinTimeCost;
            FleetRoute[] routes = output.Routes;

            for (short i = 0; i < routeCount; i++)
            {
                if (i == fromRoute)
                    continue;
                if (mStopSearch)
                    return false;

                if (useExactDistances)
                    durationLimit = routes[i].GetDurationLimit(mMainSettings);

                if (routes[i].CanAllowCargo(mMainSettings, null, node, true, true, FleetRoute.CargoAllowedOperations.NodeAddCheck, -1))
                {
                    if (mMainSettings.Schedule != null && calculator == null)
                    {
                        if (mInsertionCalculator == null)
                            mInsertionCalculator = new FleetRouteCalculator(mMainSettings);
                        calculator = mInsertionCalculator;
                    }

                    // FindBestPosition searches the whole route, with no neighbor hint.
                    double cost = routes[i].FindBestPosition(mMainSettings, node, calculator, durationLimit, out short position);

                    if (position != -1 && cost < bestCost)
                    {
                        bestCost = cost;
                        bestPosition = position;
                        bestRoute = i;
                    }
                }
            }

            // When no route offered a position, bestCost is still Infinity, so this test fails and
            // bestRoute -1 is never used.
            if (insertionCost + bestCost < budget)
            {
                insertionCost += bestCost;
                if (input == output)
                {
                    output = input.CloneResult(pool, true);
                    routes = output.Routes;
                }
                routes[bestRoute].AddNode(output, bestRoute, node, bestPosition, bestCost);
                output.AddToCost(bestCost);
            }
            else
            {
                // On failure any clone made for earlier stops of this block goes back to the pool,
                // and insertionCost is set to double.MaxValue.
                if (input != output)
                    pool.Return(ref output);
                insertionCost = double.MaxValue;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Takes a block of blockSize consecutive stops, starting at position blockStart, out of
        /// route fromRouteIndex and reinserts each stop elsewhere. A move is kept only if the
        /// removal delta plus all insertion costs beats the current threshold. Accepted results go
        /// to best, which may tighten that threshold.
        /// </summary>
        private void InsertBestNode(FleetResult input, short fromRouteIndex, double threshold,
            SampleBuffer buffer, MoveKind insertionType, bool isRandomized, bool boost, bool addBoth,
            bool store, BranchResult best, ObjectPool<FleetResult> pool)
        {
            // Full moves are skipped when VehicleCount is at least the route count. A single-route
            // result has no other route to reinsert into.
            if (mMainSettings.VehicleCount >= input.NrRoutes && insertionType == MoveKind.Full)
                return;
            if (input.NrRoutes == 1)
                return;
            // A route with StopIndex >= 0 gets a Full move only when time is optimized and nothing
            // is unassigned. If empty routes are allowed, only the last route qualifies.
            if (input.Routes[fromRouteIndex].StopIndex >= 0 && insertionType == MoveKind.Full)
            {
                if (!mMainSettings.OptimizeTime || input.UnassignedCount > 0)
                    return;
                if (mMainSettings.AllowEmptyRoutes && fromRouteIndex < input.NrRoutes - 1)
                    return;
            }

            short blockSize, blockStart, position;
            short step, stepLimit;
            double removalDelta, budgetDelta, insertionCost;
            bool allPlaced;
            // Block positions index input's route. Input is never edited, so these indexes stay
            // valid while the clones change.
            short[] nodes = input.Routes[fromRouteIndex].Nodes;
            FleetRoute[] routes = input.Routes;
            // stopCount counts the stops between the two end nodes, at positions 1..stopCount. For
            // NodeCount 7 (stopCount 5): Full takes one block of 5, Half takes sizes 2 then 1, Tail
            // takes sizes 4 down to 1, and Single takes size 1.
            short stopCount = (short)(routes[fromRouteIndex].NodeCount - 2);

            short minBlockSize, maxBlockSize;
            switch (insertionType)
            {
                case MoveKind.Full:
                    minBlockSize = stopCount;
                    maxBlockSize = stopCount;
                    break;
                case MoveKind.Half:
                    minBlockSize = 1;
                    // Integer division. stopCount 5 gives 2; stopCount 2 gives 0, so the size loop
                    // never runs.
                    maxBlockSize = (short)((stopCount - 1) / 2);
                    break;
                case MoveKind.Tail:
                    minBlockSize = 1;
                    // stopCount - 1 keeps at least one stop on the route.
                    maxBlockSize = (short)(stopCount - 1);
                    break;
                case MoveKind.Single:
                    minBlockSize = 1;
                    maxBlockSize = 1;
                    // Returns when the route has at most one stop, so a Single move never empties
                    // a route.
                    if (maxBlockSize >= stopCount)
                        return;
                    break;
                default:
                    // Any other move kind throws.
                    throw new InvalidArgumentRouteException(Resources.StringTable.GetString168());
            }
            // Block sizes are tried from largest to smallest.
            for (blockSize = maxBlockSize; blockSize >= minBlockSize; blockSize--)
            {
                // The block blockStart..blockStart+blockSize-1 never passes stopCount. For
                // stopCount 5 and blockSize 2 the starts run from 1 to 4.
                for (blockStart = 1; blockStart <= 1 + stopCount - blockSize; blockStart++)
                {
                    // stepLimit = 2 lets step take only the value 1, so blocks are always
                    // contiguous.
                    stepLimit = 2;

                    for (step = 1; step < stepLimit; step++)
                    {
                        // Each try starts from the untouched input. The insert helpers replace
                        // candidate with a pooled clone on their first successful insertion.
                        FleetResult candidate = input;
                        if (mStopSearch)
                            return;

                        // Only Full reaches blockSize == stopCount, so the whole route and its full
                        // cost go. budgetDelta, the figure tested against the threshold and used
                        // for the reinsertion budget, also subtracts GetMaxCostLimit. RemoveRoute
                        // below receives the same sum.
                        if (blockSize == stopCount)
                        {
                            // Removing the whole route saves its full cost, hence the negated
                            // total.
                            budgetDelta = removalDelta = -routes[fromRouteIndex].ComputeTotalCost(mMainSettings);
                            budgetDelta -= routes[fromRouteIndex].GetMaxCostLimit(mMainSettings);
                        }
                        else
                        {
                            // EvaluateRemove gives the cost change for taking the block out; a
                            // saving is negative.
                            budgetDelta = removalDelta = routes[fromRouteIndex].EvaluateRemove(mMainSettings, blockStart, blockSize, step);

                            // Blocks that fail either check are skipped before any reinsertion is
                            // tried.
                            if ((mMainSettings.UseCache && !routes[fromRouteIndex].CheckAdjacentPrecedence(mMainSettings, blockStart, blockSize)) ||
                                (routes[fromRouteIndex].CargoCount > 0 && !mMainSettings.OptimizeDistance && routes[fromRouteIndex].IsFeasibleRange(mMainSettings, blockStart, blockSize, -1, -1)))
                                continue;
                        }

                        // The removal alone must beat the threshold. What remains, threshold
                        // - budgetDelta, is the budget for all reinsertions together.
                        // Example: threshold -1e-07 and removal delta -12 leave a budget just
                        // under 12.
                        if (budgetDelta < threshold)
                        {
                            // The reinsertion cost is summed per block, so it starts again at
                            // zero.
                            insertionCost = 0;
                            // On odd mRemovalCount the block is reinserted from its last stop
                            // backward, otherwise front to back. The counter rises after every
                            // completed removal, so the order alternates between successes.
                            if (step == 1 && !isRandomized && (mRemovalCount & 1) > 0)
                            {
                                // Backward order; when every stop is placed, position ends at
                                // blockStart - 1.
                                for (position = (short)(blockStart + blockSize - 1); position >= blockStart; position--)
                                {
                                    if (boost
                                    ? this.AddNode0AndMax(input, ref candidate, pool, nodes[position], fromRouteIndex, addBoth, buffer, threshold - budgetDelta, ref insertionCost)
                                    : this.AddAllMax(input, ref candidate, pool, nodes[position], fromRouteIndex, buffer, threshold - budgetDelta, ref insertionCost)
                                    ) continue;
                                    break;
                                }
                                // Any failed insertion has already returned its clone to the pool,
                                // so only the successful case holds a clone.
                                allPlaced = position < blockStart;
                            }
                            else
                            {
                                // Forward order with step 1; when every stop is placed, position
                                // ends at blockStart + blockSize.
                                for (position = blockStart; position < blockStart + blockSize; position += step)
                                {
                                    if (boost
                                    ? this.AddNode0AndMax(input, ref candidate, pool, nodes[position], fromRouteIndex, addBoth, buffer, threshold - budgetDelta, ref insertionCost)
                                    : this.AddAllMax(input, ref candidate, pool, nodes[position], fromRouteIndex, buffer, threshold - budgetDelta, ref insertionCost)
                                    ) continue;
                                    break;
                                }
                                allPlaced = position >= blockStart + blockSize;
                            }
                            if (!allPlaced)
                                continue;

                            // The counter rises only after the whole block is placed, so only
                            // completed moves flip the order.
                            mRemovalCount++;
                            if (insertionType == MoveKind.Full)
                                candidate.RemoveRoute(fromRouteIndex, removalDelta - routes[fromRouteIndex].GetMaxCostLimit(mMainSettings));
                            else
                            {
                                // Stops are removed from the clone's copy of the route, and its
                                // cost takes the removal delta; insertion costs were already
                                // added.
                                candidate.Routes[fromRouteIndex].RemoveNodes(candidate, fromRouteIndex, blockStart, blockSize, step, removalDelta);
                                candidate.AddToCost(removalDelta);
                            }
                            // With store set, the candidate's cost is recalculated including
                            // penalties, using buffer, before it is compared.
                            if (store)
                                candidate.CalculateCostIncludingPenalty(buffer, true, true, 1);
                            // A rejected candidate goes back to the pool. An accepted one is now
                            // owned by best, which returns any candidate it replaces.
                            if (!best.TryAccept(candidate, fromRouteIndex))
                                pool.Return(ref candidate);
                            // A tightened threshold applies to the remaining blocks of this route,
                            // and CrossRoundAll passes it on to the next route.
                            threshold = best.Threshold;
                        }
                    }
                }
            }
        }

        private BranchResult CrossRoundAll(FleetResult input, double threshold, MoveKind insertionType, bool boost, bool addBoth, bool store, SampleBuffer buffer)
        {
            // mParallelism is passed as the depth and mCollectHistory as the delta flag. The
            // branch comes back even when empty; callers check HasResult.
            BranchResult best = new BranchResult(mTerminator, input, mResultPool, mSolutionPool, threshold, mParallelism, mCollectHistory);

            // Routes are visited in index order, each starting from best.Threshold, so gains found
            // earlier raise the bar for later routes.
            for (short i = 0; i < input.NrRoutes && !mStopSearch; i++)
                InsertBestNode(input, i, best.Threshold, buffer, insertionType, false, boost, addBoth, store, best, mResultPool);
            return best;
        }

        /// <summary>
        /// Ordering used to decide improvement; -1 means input is better. With equal costs of 100,
        /// 3 routes against 4 gives -1. It returns 0 only when the counts, stop indexes and node
        /// sequences all match.
        /// </summary>
        internal static int CompareFull(FleetResult input, FleetResult other)
        {
            // Having fewer routes wins outright only when the result with more routes passes
            // IsValidCheck; otherwise cost decides.
            if (input.NrRoutes < other.NrRoutes)
            {
                if (IsValidCheck(other))
                    return -1;
            }
            else if (input.NrRoutes > other.NrRoutes && IsValidCheck(input))
                return 1;

            // Costs are compared exactly, with no tolerance.
            double inputCost = input.TotalCost;
            double otherCost = other.TotalCost;

            if (inputCost < otherCost)
                return -1;
            if (inputCost > otherCost) 
                return 1;

            if (input.NrRoutes < other.NrRoutes)
                return -1;
            if (input.NrRoutes > other.NrRoutes)
                return 1;

            // detailed check
            for (int i = 0; i < input.NrRoutes; i++)
            {
                // Reached only with equal route counts, and the inner loop only with equal node
                // counts, so indexing into other stays in range.
                if (input.Routes[i].NrNodes < other.Routes[i].NrNodes)
                    return -1;
                if (input.Routes[i].NrNodes > other.Routes[i].NrNodes)
                    return 1;

                // Equal node counts are broken by StopIndex, then by the node sequence.
                if (input.Routes[i].StopIndex < other.Routes[i].StopIndex)
                    return -1;
                if (input.Routes[i].StopIndex > other.Routes[i].StopIndex)
                    return 1;

                for (int j = 0; j < input.Routes[i].NrNodes; j++)
                {
                    if (input.Routes[i].Nodes[j] < other.Routes[i].Nodes[j])
                        return -1;
                    if (input.Routes[i].Nodes[j] > other.Routes[i].Nodes[j])
                        return 1;
                }
            }
            return 0;
        }

        /// <summary>
        /// The same first three tiers as CompareFull without the structural check, so two different
        /// route sets with equal cost and route count compare as 0.
        /// </summary>
        internal static int CompareByCost(FleetResult input, FleetResult other)
        {
            if (input.NrRoutes < other.NrRoutes)
            {
                if (IsValidCheck(other))
                    return -1;
            }
            else if (input.NrRoutes > other.NrRoutes && IsValidCheck(input))
                return 1;

            double inputCost = input.TotalCost;
            double otherCost = other.TotalCost;

            if (inputCost < otherCost)
                return -1;
            if (inputCost > otherCost)
                return 1;

            if (input.NrRoutes < other.NrRoutes)
                return -1;
            if (input.NrRoutes > other.NrRoutes)
                return 1;
            return 0;
        }

        /// <summary>
        /// Reads the result's own Options rather than mMainSettings. Example: VehicleCount 5 with 6
        /// routes gives true, while VehicleCount 0 gives true only with partial service.
        /// </summary>
        private static bool IsValidCheck(FleetResult result)
        {
            return result.Options.AllowPartialService || (result.Options.VehicleCount > 0 &&
                result.NrRoutes > result.Options.VehicleCount);
        }

        // property Results
        public ObjectPool<FleetResult> ResultPool { get { return mResultPool; } set { mResultPool = value; } }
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
            // The buffer is scratch space shared by penalty cost calculation and the route sort
            // below.
            int size = mMainSettings.Constraints.Length + 1;
            int partialStreak = 0;
            SampleBuffer buffer = new SampleBuffer(size + 1);
            bool swapped = false;
            // Steps are reactivated on each call, because the boosted Full step may have been
            // switched off in an earlier call.
            for (int s = 0; s < mSteps.Length; s++)
                mSteps[s].Active = true;

            NodeFlags flags;
            BranchResult branch = null;
            while (true)
            {
                // Without a terminator every round counts as unflagged and Terminal is never
                // reached.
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
                // VeryQuickSearch needs AllowInVeryQuick, QuickSearch needs AllowInQuickOnly, and
                // every other timing type needs AllowInQuick. In QuickSearch mode the fifth step
                // is therefore skipped.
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
                        // By default a move must bring the cost change below Tolerance. Only a
                        // step with UsesCostCheck, the second one, relaxes this to 5e+99, so any
                        // placeable move is accepted even when it costs more.
                        double threshold = SearchConstants.Tolerance;
                        if (step.UsesCostCheck)
                        {
                            if (IsValidCheck(current))
                                threshold = 5e+99;
                            else if (mMainSettings.KeepHistory && mMainSettings.Vehicles != null && current.UnassignedCount > 0)
                                threshold = 5e+99;
                        }
                        // The step's RequiresFeasible is passed as boost, RequiresCapacity as
                        // addBoth, and CheckLimit as store, the last only when breaks are not
                        // allowed.
                        branch = CrossRoundAll(current, threshold, step.Kind, step.RequiresFeasible, step.RequiresCapacity, step.CheckLimit && !mMainSettings.AllowBreaks, buffer);
                    }
                    // After more than 5 consecutive partial improvements, the boosted Full step is
                    // switched off for the rest of this call. It has already run in this round.
                    if (step.Active && partialStreak > 5 && step.Kind == MoveKind.Full && step.RequiresFeasible && step.RequiresCapacity)
                        step.Active = false;
                    // The first step that yields any candidate ends the step loop. A Full move
                    // resets the partial streak and any other kind extends it.
                    if (branch != null && branch.HasResult)
                    {
                        if (step.Kind == MoveKind.Full)
                            partialStreak = 0;
                        else
                            partialStreak++;
                        break;
                    }
                }
                // Counted whether or not the round improved.
                mRoundCount++;

                if (branch != null && branch.HasResult)
                {
                    // The branch's best becomes current and the other candidates are released. The
                    // previous result is pooled unless it is the caller's input.
                    FleetResult previous = current;
                    current = branch.Best;
                    branch.ReleaseExcept(current);
                    if (previous != input)
                        mResultPool.Return(ref previous);

                    FleetResult shared = null;
                    // Results are shared only in untimed parallel runs.
                    if (!IsTimeBounded && mParallelism > 1)
                    {
                        // Storing this worker's result and fetching the others' best happen under
                        // one lock on mFleetSearch.
                        lock (mFleetSearch)
                        {
                            mFleetSearch.StoreWorkerResult(current, this);
                            shared = mFleetSearch.GetBestExcluding(this);
                        }
                    }
                    if (mTerminator != null)
                    {
                        // current is recorded in the terminator table. The final call at the end
                        // of this method passes true instead of false.
                        mTerminator.SetFlags(current, false, branch.Empty);
                        if (branch.Empty)
                            return null;
                    }

                    double progress;
                    if (IsTimeBounded)
                    {
                        // Snapshot interval from the route count. Example: 200 routes give 3, or 6
                        // with PreferShortRoutes. With interval 3, parallelism 2 and generation 1,
                        // counts such as 4 and 7 are snapshotted; with parallelism 4, only
                        // multiples of 3 are.
                        int interval = Math.Max(1, current.NrRoutes / 50 - 1);
                        if (mMainSettings.PreferShortRoutes)
                            interval *= 2;
                        if (interval == 1 || (interval > mParallelism && current.NrRoutes % interval == mGeneration || interval <= mParallelism && current.NrRoutes % interval == 0))
                        {
                            // PreferShortRoutes hands the result to the solution pool; otherwise
                            // the slot for this route count gets a fresh copy, and the old one
                            // goes back to the pool.
                            if (mMainSettings.PreferShortRoutes)
                                mSolutionPool.Offer(current, ref mSnapshots, mResultPool);
                            else
                            {
                                if (mSnapshots[current.NrRoutes] != null)
                                    mResultPool.Return(ref mSnapshots[current.NrRoutes]);
                                mSnapshots[current.NrRoutes] = current.CloneResult(ResultPool, false);
                            }
                        }
                    }
                    else if (mParallelism > 1)
                    {
                        // The other worker's best is adopted only if it is more than 0.5% cheaper,
                        // the partial streak exceeds 10 and CompareFull ranks it better. Example:
                        // shared 100 and current 101 qualify, because 100.5 < 101. current is
                        // pooled and a clone is used, so the shared object stays with FleetSearch.
                        if (shared != null && shared.TotalCost * 1.005 < current.TotalCost && partialStreak > 10 && CompareFull(shared, current) == -1)
                        {
                            partialStreak = 0;
                            mResultPool.Return(ref current);
                            current = shared.CloneResult(mResultPool, true);
                        }
                    }

                    // Untimed progress is the share of routes removed, capped at 1. Example: 40
                    // initial routes now down to 30 gives 0.25.
                    if (IsTimeBounded)
                        progress = mSolutionPool.Progress;
                    else
                        progress = Math.Min(1d, 1d - (double)current.NrRoutes / initialRouteCount);

                    // Reports are throttled by ProgressInterval, and each reported result is a
                    // copy outside any pool.
                    if (mProgressWatch != null && mProgressWatch.Seconds > mFleetSearch.ProgressInterval)
                    {
                        mProgressWatch.Reset();
                        mFleetSearch.ReportProgress(current.CloneResult((ObjectPool<FleetResult>)null, false), progress, false, mResultPool);
                    }
                    if (mMainSettings.AllowCapacityOverflow && mMainSettings.Timing.TimeType == TimingType.CalculationTime && progress >= 1d)
                        mStopSearch = true;
                    // Without a stop request the next round starts from the improved current.
                    if (!mStopSearch)
                        continue;
                    return current;
                }

                // With no improvement the method ends, unless the route swap below has not run
                // yet, vehicles are set and stops remain unassigned.
                if (swapped || mMainSettings.Vehicles == null || current.UnassignedCount <= 0)
                    break;

                short[] order = buffer.PrimaryShorts;
                double[] loads = buffer.DoubleValues;
                int count = 0;
                bool changed;
                // Routes with StopIndex >= 0 are ranked by load ratio plus capacity usage.
                // Array.Sort reorders order together with loads, lowest score first.
                for (short r = 0; r < current.Routes.Length; r++)
                {
                    if (current.Routes[r].StopIndex >= 0)
                    {
                        order[count] = r;
                        loads[count] = current.Routes[r].GetLoadRatio(mMainSettings) + current.Routes[r].GetCapacityUsage(mMainSettings);
                        count++;
                    }
                }
                Array.Sort(loads, order, 0, count);

                changed = false;
                // Each route with StopIndex < 0 swaps with the first ranked route of lower score
                // that allows it. The ranked route is then marked -1 so it is used only once.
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
                // The swap phase runs at most once per call. If it changed anything, the steps run
                // again on the swapped result.
                swapped = true;
                if (!changed)
                    break;
            }
            // Candidates left in the last branch go back to the pool, except current.
            if (branch != null)
                branch.ReleaseExcept(current);
            if (mTerminator != null)
                mTerminator.SetFlags(current, true, true);
            // The caller's input is never handed back; a clone is returned in its place.
            return current == input ? input.CloneResult(mResultPool, true) : current;
        }

        private FleetResult CalculateProgress(FleetResult input)
        {
            // Timed runs restart from results handed out by mSolutionPool until it runs dry or
            // reports finished. Untimed parallel runs restart from other workers' best, and
            // otherwise one round is run. The returned copy belongs to no pool.
            FleetResult bestSoFar = input.CloneResult(mResultPool, true);
            FleetResult start = bestSoFar;
            FleetResult output;
            FleetResult previousStart = null;
            double progress = 1;

            if (mFleetSearch.ProgressReporter != null)
                mProgressWatch = new Watch();

            if (IsTimeBounded)
            {
                if (!mMainSettings.PreferShortRoutes)
                {
                    // The snapshot slot at the input's route count is seeded with a copy of the
                    // input.
                    mSnapshots = new FleetResult[input.NrRoutes + 1];
                    mSnapshots[input.NrRoutes] = input.CloneResult(mResultPool, false);
                }
            }
            else
                mSnapshots = null;

            bool finished;
            do
            {
                // A marked input ends the search before another round runs.
                if (mTerminator != null && mTerminator.IsMarked(input))
                    break;
                // The input's route count is always the progress reference, even when start came
                // from elsewhere.
                output = this.ImproveSolution(start, input.NrRoutes);
                if (output == null)
                {
                    // A null result counts as a failed round, and the loop goes on unless a stop
                    // was requested.
                    mFailedRounds++;
                    if (mStopSearch)
                        break;
                }
                else
                {
                    // bestSoFar is replaced when output is strictly better, or equal while
                    // mBestResult is still unset. mBestResult is refreshed as a separate clone.
                    if (CompareFull(output, bestSoFar) == -1 || mBestResult == null && CompareFull(output, bestSoFar) == 0)
                    {
                        mResultPool.Return(ref bestSoFar);
                        bestSoFar = output;
                        ResultPool.Return(ref mBestResult);
                        mBestResult = bestSoFar.CloneResult(mResultPool, true);
                    }

                    if (IsTimeBounded && !mMainSettings.PreferShortRoutes)
                    {
                        // After each offer, the slot at the input's route count is refilled with a
                        // fresh copy of the input.
                        mSolutionPool.Offer(output, ref mSnapshots, mResultPool);
                        mSnapshots[input.NrRoutes] = input.CloneResult(mResultPool, false);
                    }
                }

                // Untimed runs finish after one iteration unless another worker's result restarts
                // the loop below.
                if (IsTimeBounded)
                    progress = mSolutionPool.CalculateProgress(out finished);
                else
                    finished = true;
                mFleetSearch.ReportProgress(mBestResult, progress, false, mResultPool);

                // Counts iterations of this loop.
                mMergeCount++;
                if (IsTimeBounded)
                {
                    // The previous start goes back to the pool before the next one is fetched. A
                    // null result from the solution pool ends the search.
                    mResultPool.Return(ref previousStart);
                    start = previousStart = mSolutionPool.NextResult(mResultPool);
                    if (start == null)
                        break;
                }
                else if (mParallelism > 1)
                {
                    // Fetching the others' best and clearing this worker's stored result happen
                    // under one lock. A result found there restarts the loop from it.
                    mFleetSearch.CountActiveWorkers();
                    FleetResult shared;
                    lock (mFleetSearch)
                    {
                        shared = mFleetSearch.GetBestExcluding(this);
                        mFleetSearch.StoreWorkerResult(null, this);
                    }
                    if (shared != null)
                    {
                        start = shared;
                        finished = false;
                    }
                }
                // AddNode0AndMax reads NodeLocations, so they are rebuilt when priorities are used
                // and missing.
                if (start != null && mMainSettings.UsePriorities && start.NodeLocations == null)
                    start.UpdateNodeLocations();

                // Once the best cost is at or below TimeWeight, the whole FleetSearch is
                // cancelled.
                if (bestSoFar != null && bestSoFar.TotalCost <= mMainSettings.TimeWeight)
                    mFleetSearch.Cancel();
            }
            while (!finished && !mStopSearch);

            // The returned copy belongs to no pool.
            return bestSoFar.CloneResult((ObjectPool<FleetResult>)null, false);
        }

        /// <summary>
        /// Returns a copy of matrix where arc j to k is Infinity when k's due time is still missed.
        /// This assumes leaving j at its ready time, travelling at the largest speed factor (at
        /// least 1, or StartOffset if larger), and serving j. Example: ready 100, distance 60,
        /// factor 2 and service 10 give 140, so a due time of 130 blocks the arc. The diagonal stays
        /// 0, and Constraints needs an entry for every row.
        /// </summary>
        internal double[][] ApplyPenaltyMatrix(double[][] matrix)
        {
            // When penalties are disabled or overtime is allowed, the same matrix instance is
            // returned, not a copy.
            if (!penaltyEnabled || mMainSettings.AllowOvertime)
                return matrix;
            double maxSpeedFactor = 1;
            if (mMainSettings.Vehicles != null)
            {
                for (int i = 0; i < mMainSettings.Vehicles.Length; i++)
                {
                    double factor = mMainSettings.Vehicles[i].Duration;
                    if (factor > maxSpeedFactor)
                        maxSpeedFactor = factor;
                }
            }
            if (mMainSettings.StartOffset > maxSpeedFactor)
                maxSpeedFactor = mMainSettings.StartOffset;

            double[][] result = new double[matrix.Length][];
            for (int j = 0; j < result.Length; j++)
            {
                result[j] = new double[matrix[j].Length];
                for (int k = 0; k < result[j].Length; k++)
                {
                    // Diagonal entries keep the array's default of 0.
                    if (j == k)
                        continue;
                    // An arc is blocked only when both ends observe time windows, k has a due time
                    // and j has a ready time.
                    if (!mMainSettings.Constraints[k].IgnoreTimeWindow && !mMainSettings.Constraints[j].IgnoreTimeWindow &&
                        mMainSettings.Constraints[k].HasDueTime &&
                        mMainSettings.Constraints[j].HasReadyTime &&
                        mMainSettings.Constraints[j].ReadyTime + matrix[j][k] / maxSpeedFactor + mMainSettings.Constraints[j].ServiceTime > mMainSettings.Constraints[k].DueTime)
                        result[j][k] = Infinity;
                    else
                        result[j][k] = matrix[j][k];
                }
            }
            return result;
        }

        /// <summary>
        /// Applies the same due-time test as ApplyPenaltyMatrix to each element's X value.
        /// Unblocked elements are copied whole; on a blocked arc only X is written, as Infinity.
        /// </summary>
        internal Coordinate[][] ApplyPenaltyMatrixArcs(Coordinate[][] matrix)
        {
            if (!penaltyEnabled || mMainSettings.AllowOvertime)
                return matrix;
            double maxSpeedFactor = 1;
            if (mMainSettings.Vehicles != null)
            {
                for (int i = 0; i < mMainSettings.Vehicles.Length; i++)
                {
                    double factor = mMainSettings.Vehicles[i].Duration;
                    if (factor > maxSpeedFactor)
                        maxSpeedFactor = factor;
                }
            }
            if (mMainSettings.StartOffset > maxSpeedFactor)
                maxSpeedFactor = mMainSettings.StartOffset;

            Coordinate[][] result = new Coordinate[matrix.Length][];
            for (int j = 0; j < result.Length; j++)
            {
                result[j] = new Coordinate[matrix[j].Length];
                for (int k = 0; k < result[j].Length; k++)
                {
                    if (j == k)
                        continue;
                    if (!mMainSettings.Constraints[k].IgnoreTimeWindow && !mMainSettings.Constraints[j].IgnoreTimeWindow &&
                        mMainSettings.Constraints[k].HasDueTime &&
                        mMainSettings.Constraints[j].HasReadyTime &&
                        mMainSettings.Constraints[j].ReadyTime + 
                        matrix[j][k].X
                        / maxSpeedFactor + mMainSettings.Constraints[j].ServiceTime > mMainSettings.Constraints[k].DueTime)
                        result[j][k].X = Infinity;
                    else
                        result[j][k] = matrix[j][k];
                }
            }
            return result;
        }

        /// <summary>
        /// IsTimeBounded runs need a solution pool. On a thread abort or lock exception mBestResult
        /// is returned, which is null if no best was recorded. IsRunning is cleared on every exit.
        /// </summary>
        internal FleetResult Solve(FleetResult input)
        {
            if (mSolutionPool == null && IsTimeBounded)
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
        /// Collects the candidates of one CrossRoundAll call: BestCandidate is the best unflagged
        /// result and AltCandidate the best flagged, non-terminal one. It owns both and returns
        /// replaced ones to Pool.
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
            public SolutionPool Solutions;
            public double BestCost = -1d;
            public double AltCost = -1d;

            public BranchResult(ResultFlagTable terminator, FleetResult input, ObjectPool<FleetResult> pool, SolutionPool solutions, double threshold, int depth, bool delta)
            {
                mTerminator = terminator;
                Input = input;
                AltCandidate = BestCandidate = null;
                Tries = 0;
                BestIndex = -1;
                Empty = true;
                BaseThreshold = threshold;
                Pool = pool;
                Solutions = solutions;
                Depth = depth;
                useDelta = delta;
                BaseCost = input.TotalCost;
            }

            /// <summary>
            /// A Terminal-flagged candidate is refused and left to the caller. Any other candidate
            /// clears Empty, even when it is not kept. It returns true only when the candidate is
            /// stored; BestIndex follows an alternative only while no unflagged best exists.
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
                    if (BestCandidate == null)
                        BestIndex = index;
                    return true;
                }
                return false;
            }

            /// <summary>
            /// An unflagged best is preferred over the flagged alternative.
            /// </summary>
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
            /// With useDelta, later moves must beat 99% of the best cost change found so far.
            /// Example: base cost 1000 and best 990 give -9.9. Without useDelta the threshold stays
            /// at its initial value.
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
            /// Returns both candidates to the pool except the one the caller keeps.
            /// </summary>
            public void ReleaseExcept(FleetResult keep)
            {
                if (keep != BestCandidate && BestCandidate != null)
                    Pool.Return(ref BestCandidate);
                if (keep != AltCandidate && AltCandidate != null)
                    Pool.Return(ref AltCandidate);
            }
        }

        /// <summary>
        /// One entry of the step table. Active is the only field ImproveSolution changes after
        /// construction.
        /// </summary>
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
        /// Block sizes per kind are chosen in InsertBestNode's switch: Full takes the whole route,
        /// Tail up to one stop fewer, Half up to about half, Single one stop.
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
