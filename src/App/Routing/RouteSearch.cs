/*
 * Finds least-cost paths on a road graph and computes one-to-many costs, routes and reach areas,
 * pricing each move through GetLinkCost and admitting it through CheckTransition. A point-to-point
 * call goes through ComputeCost, which prepares cost factors, lays out node- or link-keyed parent
 * tables and queues, seeds them, and runs either a forward-only search or a search from both ends,
 * inline or as worker tasks; meetings of the two sides go to the segment calculator, and
 * FinishBidirectional leaves the best node sequence in the shared path. ComputeMatrix, FindRoutes
 * and ComputeReach instead run one forward expansion from one or more sources over signed cost
 * arrays. The search entry points hold the graph's read lock, and an expansion may briefly take
 * the write lock to load more of the graph, after which table sizes and cached array references
 * are refreshed. Tables, queues, the prepared flag and the stop flag are fields, shared by the
 * forward and backward tasks of one search.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using RenroRo.Network;
using RenroRo.Shared;
using RenroRo.Tasks;
using Routing;
using Resources;

namespace App.Routing
{
    /// <summary>
    /// Progress goes to the optional IRouteProgress sink: a start event at fraction 0, periodic
    /// events with the expanded count over a node count or a doubled link count, and a final event
    /// at fraction 1 that the finally blocks raise even when a search throws.
    /// </summary>
    internal sealed class RouteSearch : IProgressProducer
    {
        /// <summary>
        /// A meeting replaces the stored best result only when it is cheaper by more than this
        /// amount, so rounding noise between two equal-cost paths does not swap the result back and
        /// forth.
        /// </summary>
        private const double Epsilon = 1e-07;
        /// <summary>
        /// Number of entries one side may dequeue per turn in SearchBidirectional before the
        /// pending counts of both sides are compared again.
        /// </summary>
        private const int StepBatch = 1000;
        /// <summary>
        /// Parent sentinel for a search root and the "no previous node" value in cost and
        /// transition calls. It is never a valid index, so CheckTransition and GetLinkCost skip
        /// their turn checks for it and handlers receive -1 in its place.
        /// </summary>
        private const int NoNode = -2147483646;
        /// <summary>
        /// Parent value that the search loops read as "not reached yet by this side"; any other
        /// value means the entry was seeded, queued through or settled.
        /// </summary>
        private const int Unvisited = -2147483647;

        private RoadGraph network;
        private FleetRouteCalculator owner;
        /// <summary>
        /// Entries expanded by the last search; the progress fractions divide it by a node count or
        /// by twice the link count.
        /// </summary>
        private int expandedCount;
        /// <summary>
        /// Last link reached by the link-based forward-only search, or -1 when ComputeCost starts
        /// or that search runs out of entries.
        /// </summary>
        private int meetingLink;
        /// <summary>
        /// Lane values taken from the links at the start and end nodes, which LanesMatch accepts; a
        /// value of -1 turns the lane filter off.
        /// </summary>
        private int startLanes;
        private int endLanes;
        /// <summary>
        /// Set by ComputeCost when the final cost is -1; BuildRoute then returns null and the path
        /// validation is skipped.
        /// </summary>
        private bool routeNotFound;
        /// <summary>
        /// True when the caller's heuristic factor exceeds 1 and CanUseHeuristic allowed it; queue
        /// priorities then add a straight-line estimate to the cost.
        /// </summary>
        private bool useHeuristic;
        /// <summary>
        /// Tested by every two-sided search loop; a parallel task that finishes first sets it so
        /// the other task ends, and FinishBidirectional clears it before draining.
        /// </summary>
        private bool stopSearch;
        /// <summary>
        /// True only while a search call runs; GetLinkParent and GetNodeParent return -1 outside
        /// that window.
        /// </summary>
        private bool searchActive;
        /// <summary>
        /// Set by Prepare when the extra, custom or base road class group holds any prohibition or
        /// modifier; GetLinkCost and PrepareHeuristic skip a group whose flag is false.
        /// </summary>
        private bool hasExtraClassCosts;
        private bool hasCustomClassCosts;
        private bool hasBaseRoadCosts;
        /// <summary>
        /// Whether Prepare has filled the cost factors for the current options. Every search clears
        /// it on exit, so the next call computes the factors again from its own options.
        /// </summary>
        private bool prepared;
        /// <summary>
        /// True when road classes are in use and the cost model does not ignore road size; turn
        /// costs then depend on the relative sizes of the roads meeting at the junction.
        /// </summary>
        private bool useRoadSizeTurnCosts;
        /// <summary>
        /// Set by Prepare when GetAvoidTolls is on and the graph has per-link road types and a road
        /// class table; it gates vehicle-based type bans and size-aware turn costs.
        /// </summary>
        private bool hasRoadClasses;
        /// <summary>
        /// Set on clones made by CloneForSubsearch; their ComputeCost runs the two-sided search on
        /// the calling thread instead of on the worker pool.
        /// </summary>
        private bool isSubsearch;
        /// <summary>
        /// While set, ReleaseOwnerLocks and RestoreOwnerLocks do nothing; BeginWorkers clears it.
        /// </summary>
        private bool subsearchRunning;
        /// <summary>
        /// Straight-line estimate from start to end, added as a constant to every two-sided
        /// estimate.
        /// </summary>
        private double heuristicOffset;
        /// <summary>
        /// Estimated cost per unit of scaled straight-line distance, already multiplied by the
        /// caller's heuristic factor.
        /// </summary>
        private double heuristicFactor;
        /// <summary>
        /// Per-axis factors from the distance grid for the box spanned by start and end, turning
        /// coordinate differences into distance.
        /// </summary>
        private double scaleX;
        private double scaleY;
        /// <summary>
        /// Travel time for one distance unit at speed one, so a link takes its length times this
        /// value divided by its speed.
        /// </summary>
        private double timeFactor;
        /// <summary>
        /// Cost factors from the options' constraints: cost per graph length unit, cost per length
        /// unit at speed one, and cost per time unit.
        /// </summary>
        private double distanceCostFactor;
        private double timeCostFactor;
        private double timeCostPerSecond;
        private IRouteProgress progress;
        /// <summary>
        /// Optional store of computed costs keyed by options, start and end; null when caching is
        /// off. Subsearch clones share the same cache object.
        /// </summary>
        private RouteResultCache routeCache;
        /// <summary>
        /// Built for the current tables and cost arrays; it turns a meeting point of the two sides
        /// into a full path and its cost.
        /// </summary>
        private SegmentCalculator segmentCalculator;
        /// <summary>
        /// Node sequence of the last found route, start first; BuildRoute and ValidatePath read it.
        /// </summary>
        private Tracker<int> path;
        /// <summary>
        /// Parent tables of the search from the start and of the search from the end. ComputeCost
        /// resets them each call to a node- or link-keyed mode, and each side's meeting test reads
        /// the other side's table.
        /// </summary>
        private LinkTable forwardTable;
        private LinkTable backwardTable;
        /// <summary>
        /// Parent of each node in the one-to-many searches: 0 means unset and NoNode marks a
        /// source.
        /// </summary>
        private DynamicArray<int> predecessors;
        /// <summary>
        /// One ban flag per road type index, 24 entries, or null when neither the options nor the
        /// vehicle class ban any type.
        /// </summary>
        private bool[] prohibitedRoadTypes;
        /// <summary>
        /// Reused argument object for ResultHandler calls, created on first need.
        /// </summary>
        private RouteResult resultArgs;
        /// <summary>
        /// Key queues hold only keys and priorities, so their users keep costs in the signed
        /// arrays; record queues also carry a parent and a cost with each entry.
        /// </summary>
        private KeyPriorityQueue forwardNodeQueue;
        private KeyPriorityQueue backwardNodeQueue;
        private RecordPriorityQueue forwardQueue;
        private RecordPriorityQueue backwardQueue;
        /// <summary>
        /// Queues picked by ComputeCost for this call; their Count values start the pending
        /// counters of the two sides.
        /// </summary>
        private IRoutePlanner activeForward;
        private IRoutePlanner activeBackward;
        /// <summary>
        /// Signed cost per node: 0 unreached, negative tentative and queued, positive settled.
        /// Example: -12 is replaced by -10 when a cheaper way is found and turns into 10 once the
        /// node is dequeued.
        /// </summary>
        private DynamicArray<double> forwardCosts;
        private DynamicArray<double> backwardCosts;
        /// <summary>
        /// Hand-off counters for the threads running one search, changed under lock(this): the
        /// first releases the owner's read locks and the last takes them back.
        /// </summary>
        private int releasedWorkers;
        private int activeWorkers;
        /// <summary>
        /// Half-width and half-height of the area loaded around an Edge node, one tenth of a loader
        /// cell.
        /// </summary>
        private double loadMarginX;
        private double loadMarginY;
        /// <summary>
        /// Managed id of the thread that started the search and holds the read locks, or -1 until
        /// one is recorded; pooled runs record the calling thread here.
        /// </summary>
        private int ownerThread = -1;
        /// <summary>
        /// When on, ComputeCost re-walks each found path and throws if a step is blocked or the
        /// recomputed cost disagrees; FindRoute defers this until the route is built.
        /// </summary>
        private bool validateResults = true;
        /// <summary>
        /// -1 until the first cell load; then the width and height of loader cell (0,0).
        /// </summary>
        private double cellWidth = -1d;
        private double cellHeight = -1d;

        /// <summary>
        /// Takes the graph from the owner. The progress sink may be null, which turns progress
        /// events off; both parent tables are created for that graph here.
        /// </summary>
        public RouteSearch(FleetRouteCalculator owner, IRouteProgress progress)
        {
            this.owner = owner;
            network = owner.Network;
            forwardNodeQueue = new KeyPriorityQueue();
            backwardNodeQueue = new KeyPriorityQueue();
            forwardQueue = new RecordPriorityQueue();
            backwardQueue = new RecordPriorityQueue();
            this.progress = progress;
            prepared = false;
            isSubsearch = false;
            path = new Tracker<int>();
            backwardTable = new LinkTable(network);
            forwardTable = new LinkTable(network);
        }

        /// <summary>
        /// Returns a search on the same owner that shares this instance's route cache, reports no
        /// progress and is marked as a subsearch, so its ComputeCost runs the two-sided search on
        /// the calling thread instead of handing it to the worker pool.
        /// </summary>
        public RouteSearch CloneForSubsearch()
        {
            return new RouteSearch(owner, null) { routeCache = routeCache, isSubsearch = true };
        }

        /// <summary>
        /// Works on options.Clone(). The result has GetAvoidTolls off, which keeps Prepare from
        /// using road classes, and GetOptimizeRoute on, which sends node searches to the record
        /// queues. With simplify it also sets tolerance 0.7 and no round trips, so IsDirected
        /// depends on traffic alone; keeps only the SpeedOverrides flag, so GetLinkCost skips base
        /// road, node, turn and class adjustments; and clears U-turn permission and the cost model,
        /// which turns off turn restrictions and turn costs.
        /// </summary>
        public RouteOptions ConfigureOptions(RouteOptions options, bool simplify)
        {
            RouteOptions result = options.Clone();
            result.SetAvoidTolls(false);
            result.SetOptimizeRoute(true);
            if (simplify)
            {
                result.SetTolerance(0.7);
                result.SetRoundTrip(false);
                result.SetDistanceLimit(SolverOptions.SpeedOverrides);
                result.SetAllowUturns(false);
                result.SetCostModel(null);
            }
            return result;
        }

        public FleetRouteCalculator GetOwner()
        {
            return owner;
        }

        public int GetOwnerThread()
        {
            return ownerThread;
        }

        public void SetOwnerThread(int threadId)
        {
            ownerThread = threadId;
        }

        public RoadGraph GetNetwork()
        {
            return network;
        }

        public void SetNetwork(RoadGraph value)
        {
            // Acts only when the reference changes. The state is reset while the old graph is
            // still set, since ResetSearchState locks that graph, and cached costs are flushed
            // because they were computed on the old graph.
            if (!ReferenceEquals(network, value))
            {
                ResetSearchState();
                network = value;
                FlushRouteCache();
            }
        }

        public bool GetValidateResults()
        {
            return validateResults;
        }

        public void SetValidateResults(bool value)
        {
            validateResults = value;
        }

        public int GetExpandedCount()
        {
            return expandedCount;
        }

        public bool HasRouteCache()
        {
            return routeCache != null;
        }

        /// <summary>
        /// Enabling keeps an existing cache and its entries; disabling drops this instance's
        /// reference, while clones keep the cache object they already hold.
        /// </summary>
        public void SetRouteCache(bool enabled)
        {
            if (enabled)
            {
                if (routeCache == null)
                {
                    routeCache = new RouteResultCache();
                }
            }
            else
            {
                routeCache = null;
            }
        }

        public void FlushRouteCache()
        {
            if (routeCache != null)
            {
                routeCache.Clear();
            }
        }

        public IRouteProgress GetProgress()
        {
            return progress;
        }

        public void SetProgress(IRouteProgress value)
        {
            progress = value;
        }

        /// <summary>
        /// Drops everything a search built: queues emptied, segment calculator released, tables,
        /// predecessors and cost arrays set to null, the path released and the cache flushed.
        /// ComputeCost, ComputeMatrix and FindRoutes rebuild what they need on their next call. The
        /// graph's read lock is held throughout.
        /// </summary>
        public void ResetSearchState()
        {
            network.LockHandle.EnterReadLock();
            try
            {
                forwardNodeQueue.Execute();
                backwardNodeQueue.Execute();
                forwardQueue.Execute();
                backwardQueue.Execute();
                if (segmentCalculator != null)
                {
                    segmentCalculator.Release();
                    segmentCalculator = null;
                }
                // Null tables are recreated lazily by ComputeCost; until then GetLinkParent
                // returns -1.
                forwardTable = null;
                backwardTable = null;
                if (predecessors != null)
                {
                    predecessors.Clear();
                    predecessors = null;
                }
                prepared = false;
                if (forwardCosts != null)
                {
                    forwardCosts.Clear();
                }
                if (backwardCosts != null)
                {
                    backwardCosts.Clear();
                }
                forwardCosts = backwardCosts = null;
                path.Release();
                FlushRouteCache();
            }
            finally
            {
                network.LockHandle.ExitReadLock();
            }
        }

        public double GetTransitionCost(RouteOptions options, NetworkNode from, NetworkNode via, NetworkNode to, bool checkRestrictions)
        {
            return GetTransitionCost(options, from.Index, via.Index, to.Index, checkRestrictions);
        }

        /// <summary>
        /// Forces Prepare with these options, then prices the move from via to to after arriving
        /// from from, with the link looked up between via and to.
        /// </summary>
        public double GetTransitionCost(RouteOptions options, int from, int via, int to, bool checkRestrictions)
        {
            network.LockHandle.EnterReadLock();
            try
            {
                Prepare(options, true);
                // With checkRestrictions off a banned move still gets its normal price; with it
                // on, any stage other than Passable gives the blocked value below.
                if (!checkRestrictions || CheckTransition(options, from, via, to, network.FindLinkBetween(via, to), false) == SearchStage.Passable)
                {
                    return GetLinkCost(options, from, via, to, network.FindLinkBetween(via, to), false);
                }
                // Twice the offset lies past the ceiling that the searches compare costs against,
                // so callers comparing with GetOffset see the move as unusable; GetLinkCost
                // returns the same value for prohibited classes.
                return 2d * options.GetOffset();
            }
            finally
            {
                network.LockHandle.ExitReadLock();
            }
        }

        /// <summary>
        /// Resolves the node triple around one end of a link through GetLinkEnds and prices it like
        /// any other move.
        /// </summary>
        internal double GetLinkCostAtEnd(RouteOptions options, int neighbor, int link, bool fromEnd, bool unused, bool reverse)
        {
            int from, via, to;
            network.GetLinkEnds(neighbor, link, fromEnd, out from, out via, out to);
            return GetLinkCost(options, from, via, to, link, reverse);
        }

        /// <summary>
        /// Returns the cost of entering link at via towards to, having arrived from from, which is
        /// NoNode at a search root. With reverse set the move belongs to the search from the end,
        /// so node costs, node classes and turn types are taken in travel order. Handlers in the
        /// options may replace the cost, adjust it or add to it, and the final value must be
        /// positive.
        /// </summary>
        internal double GetLinkCost(RouteOptions options, int from, int via, int to, int link, bool reverse)
        {
            // A lazy Prepare keeps repeated calls cheap; the search entry points force a fresh
            // Prepare once per call instead.
            if (!prepared)
            {
                Prepare(options, false);
            }
            // A lookup handler replaces all of the pricing below, including the positive-cost
            // check; it receives the incoming link, or -1 at a root, the via node and the link.
            if (options.LookupHandler != null)
            {
                return options.LookupHandler(from == NoNode ? -1 : network.FindLinkBetween(from, via), via, link);
            }
            double nodeCost = 0d;
            // Distance mode prices a link by its stored length alone and goes straight to the
            // handlers.
            double cost = network.Links[link].Length;
            double linkTime = 0d;
            ComputeMode kind = options.GetRouteKind();
            if (kind == ComputeMode.Time || kind == ComputeMode.Cost)
            {
                // Time and cost need per-link speeds, so a graph without weights throws here.
                if (!network.HasWeights)
                {
                    throw new InvalidOperationRouteException(StringTable.GetEntry811());
                }
                SolverOptions flags = options.GetDistanceLimit();
                // The base speed is the link's weight field; a road modification for this link
                // overrides it with its own weight.
                double speed = network.Links[link].Flags;
                if (options.RoadModifications != null && options.RoadModifications.ContainsId(link))
                {
                    speed = options.RoadModifications.FindById(link).GetWeight();
                }
                // Base road settings are indexed by the link's road type. Add raises the speed and
                // Multiply scales it, each with the extra term when BaseRoadsExtra is set.
                // Example: speed 50 with Multiply factor 0.8 becomes 40, and with extra 0.5 as
                // well becomes 20.
                if (hasBaseRoadCosts && (flags & SolverOptions.BaseRoads) != 0)
                {
                    RoadClassSetting setting = options.GetBaseRoadSettings()[(int)network.LinkRoadTypes[link]];
                    switch (setting.GetOrientation())
                    {
                        case Orientation.Add:
                            if ((flags & SolverOptions.BaseRoadsExtra) != 0)
                            {
                                speed += setting.GetFactor() + setting.GetExtra();
                            }
                            else
                            {
                                speed += setting.GetFactor();
                            }
                            break;
                        case Orientation.Multiply:
                            if ((flags & SolverOptions.BaseRoadsExtra) != 0)
                            {
                                speed *= setting.GetFactor() * setting.GetExtra();
                            }
                            else
                            {
                                speed *= setting.GetFactor();
                            }
                            break;
                        default:
                            throw new InvalidArgumentRouteException(StringTable.GetEntry812() + setting.GetOrientation().ToString());
                    }
                }
                // Speed overrides apply in order: a positive GetMaxStops replaces the speed, a
                // positive GetMaxSearchRadius scales it, then a positive GetPriority caps it.
                // Example: speed 90 with radius 0.9 gives 81, and priority 60 lowers that to 60.
                if ((flags & SolverOptions.SpeedOverrides) != 0)
                {
                    if (options.GetMaxStops() > 0)
                    {
                        speed = options.GetMaxStops();
                    }
                    if (options.GetMaxSearchRadius() > 0d)
                    {
                        speed *= options.GetMaxSearchRadius();
                    }
                    if (options.GetPriority() > 0 && options.GetPriority() < speed)
                    {
                        speed = options.GetPriority();
                    }
                }
                // Link time is length times timeFactor over speed; example: length 500 at speed 50
                // gives 10 times timeFactor.
                linkTime = cost * timeFactor / speed;
                // Node costs are charged at the node where the link is entered in travel order:
                // via for a forward move, to for a backward one.
                if (network.NodeCosts != null && (flags & SolverOptions.NodeCosts) != 0)
                {
                    nodeCost = network.NodeCosts[reverse ? to : via];
                }
                // Turn costs need both neighbours, the TurnCosts flag and an enabled cost model.
                // They are charged only at junctions with more than two links (Marker is the link
                // count, as in LinkAt) or on an immediate reversal where from equals to.
                if (from != NoNode && to != NoNode && (flags & SolverOptions.TurnCosts) != 0 && options.GetCostModel() != null && options.GetCostModel().IsEnabled())
                {
                    CostModel model = options.GetCostModel();
                    if (network.Nodes[via].Marker > 2 || from == to)
                    {
                        DistanceCalculator.TurnType turn;
                        // A backward move is replayed in travel order, to then via then from, so
                        // left and right come out as they would for a driver.
                        if (reverse)
                        {
                            turn = network.DistanceGrid.GetTurnTypeAtNode(network, to, via, from);
                        }
                        else
                        {
                            turn = network.DistanceGrid.GetTurnTypeAtNode(network, from, via, to);
                        }
                        switch (turn)
                        {
                            case DistanceCalculator.TurnType.SlightLeft:
                            case DistanceCalculator.TurnType.Left:
                            case DistanceCalculator.TurnType.SharpLeft:
                                // With size-aware costs, a turn onto a larger road uses the up
                                // cost, onto a smaller road the down cost, and between equal sizes
                                // the plain cost. Example: incoming size 2 and outgoing size 3
                                // give GetLeftCostUp.
                                if (useRoadSizeTurnCosts)
                                {
                                    int fromSize = RoadSize(network.FindLinkBetween(from, via));
                                    int toSize = RoadSize(link);
                                    if (fromSize == toSize)
                                    {
                                        nodeCost += model.GetLeftCost();
                                    }
                                    else if (fromSize < toSize)
                                    {
                                        nodeCost += model.GetLeftCostUp();
                                    }
                                    else
                                    {
                                        nodeCost += model.GetLeftCostDown();
                                    }
                                }
                                else
                                {
                                    nodeCost += model.GetLeftCost();
                                }
                                break;
                            case DistanceCalculator.TurnType.SlightRight:
                            case DistanceCalculator.TurnType.Right:
                            case DistanceCalculator.TurnType.SharpRight:
                                // Right turns follow the same size rule with the right-turn costs.
                                if (useRoadSizeTurnCosts)
                                {
                                    int fromSize = RoadSize(network.FindLinkBetween(from, via));
                                    int toSize = RoadSize(link);
                                    if (fromSize == toSize)
                                    {
                                        nodeCost += model.GetRightCost();
                                    }
                                    else if (fromSize < toSize)
                                    {
                                        nodeCost += model.GetRightCostUp();
                                    }
                                    else
                                    {
                                        nodeCost += model.GetRightCostDown();
                                    }
                                }
                                else
                                {
                                    nodeCost += model.GetRightCost();
                                }
                                break;
                            // Straight moves under size-aware costs are priced only at four-link
                            // nodes, by comparing the incoming road with the average size of the
                            // two crossing links; other straight moves add nothing. Example:
                            // crossing sizes 2 and 5 average to 3 by integer division, so an
                            // incoming size 3 gets GetStraightCost.
                            case DistanceCalculator.TurnType.Straight:
                                if (useRoadSizeTurnCosts)
                                {
                                    if (network.Nodes[via].Marker == 4)
                                    {
                                        int fromSize = RoadSize(network.FindLinkBetween(from, via));
                                        int crossA = -1;
                                        int crossB = -1;
                                        // The two slots whose far node is neither from nor to hold
                                        // the crossing links.
                                        for (int slot = 0; slot < 4; slot++)
                                        {
                                            int neighbor = network.GetLinkOtherNode(via, slot);
                                            if (neighbor != from && neighbor != to)
                                            {
                                                if (crossA == -1)
                                                {
                                                    crossA = neighbor;
                                                }
                                                else
                                                {
                                                    crossB = neighbor;
                                                }
                                            }
                                        }
                                        int crossSize = (RoadSize(network.FindLinkBetween(via, crossA)) + RoadSize(network.FindLinkBetween(via, crossB))) / 2;
                                        if (fromSize == crossSize)
                                        {
                                            nodeCost += model.GetStraightCost();
                                        }
                                        else if (fromSize < crossSize)
                                        {
                                            nodeCost += model.GetStraightCostUp();
                                        }
                                        else
                                        {
                                            nodeCost += model.GetStraightCostDown();
                                        }
                                    }
                                }
                                else
                                {
                                    nodeCost += model.GetStraightCost();
                                }
                                break;
                            // U-turns take one fixed cost regardless of road size.
                            case DistanceCalculator.TurnType.UTurn:
                                nodeCost += model.GetUTurnCost();
                                break;
                            default:
                                // Any turn type not listed above, None included, is reported as an
                                // internal error.
                                throw new InternalErrorRouteException(StringTable.GetEntry813() + turn.ToString());
                        }
                    }
                }
                // Custom classes come from the flag bits of the entry node in travel order; bit i
                // selects settings[i], and each selected setting adds to or scales the node cost.
                // Example: flags 5, binary 101, apply settings 0 and 2.
                if (hasCustomClassCosts && (flags & SolverOptions.CustomClasses) != 0)
                {
                    int nodeFlags = network.GetNodeFlags(reverse ? to : via);
                    if (nodeFlags != 0)
                    {
                        RoadClassSetting[] settings = options.GetCustomClassSettings();
                        int count = settings.Length;
                        // Only 32 settings can map onto the bits of an int flag word, so a longer
                        // array throws.
                        if (count > 32)
                        {
                            throw new InvalidOperationRouteException(StringTable.GetEntry814() + count);
                        }
                        for (int bit = 0; bit < count; bit++)
                        {
                            if ((nodeFlags & 1 << bit) != 0)
                            {
                                // A prohibited class ends the pricing at once with twice the
                                // offset, skipping the handlers and the positive-cost check.
                                if (settings[bit].IsProhibited())
                                {
                                    return options.GetOffset() * 2d;
                                }
                                switch (settings[bit].GetOrientation())
                                {
                                    case Orientation.Add:
                                        if ((flags & SolverOptions.CustomClassesExtra) != 0)
                                        {
                                            nodeCost += settings[bit].GetFactor() + settings[bit].GetExtra();
                                        }
                                        else
                                        {
                                            nodeCost += settings[bit].GetFactor();
                                        }
                                        break;
                                    case Orientation.Multiply:
                                        if ((flags & SolverOptions.CustomClassesExtra) != 0)
                                        {
                                            nodeCost *= settings[bit].GetFactor() * settings[bit].GetExtra();
                                        }
                                        else
                                        {
                                            nodeCost *= settings[bit].GetFactor();
                                        }
                                        break;
                                    default:
                                        throw new InvalidArgumentRouteException(StringTable.GetEntry812() + settings[bit].GetOrientation().ToString());
                                }
                            }
                        }
                    }
                }
                // Extra classes come from the link's subnet bits and change the link time rather
                // than the node cost; otherwise they work like the custom classes above.
                if (hasExtraClassCosts && (flags & SolverOptions.ExtraClasses) != 0)
                {
                    int subnet = network.GetLinkSubnet(link);
                    if (subnet != 0)
                    {
                        RoadClassSetting[] settings = options.GetExtraClassSettings();
                        int count = settings.Length;
                        if (count > 32)
                        {
                            throw new InvalidOperationRouteException(StringTable.GetEntry815() + count);
                        }
                        for (int bit = 0; bit < count; bit++)
                        {
                            if ((subnet & 1 << bit) != 0)
                            {
                                if (settings[bit].IsProhibited())
                                {
                                    return options.GetOffset() * 2d;
                                }
                                switch (settings[bit].GetOrientation())
                                {
                                    case Orientation.Add:
                                        if ((flags & SolverOptions.ExtraClassesExtra) != 0)
                                        {
                                            linkTime += settings[bit].GetFactor() + settings[bit].GetExtra();
                                        }
                                        else
                                        {
                                            linkTime += settings[bit].GetFactor();
                                        }
                                        break;
                                    case Orientation.Multiply:
                                        if ((flags & SolverOptions.ExtraClassesExtra) != 0)
                                        {
                                            linkTime *= settings[bit].GetFactor() * settings[bit].GetExtra();
                                        }
                                        else
                                        {
                                            linkTime *= settings[bit].GetFactor();
                                        }
                                        break;
                                    default:
                                        throw new InvalidArgumentRouteException(StringTable.GetEntry812() + settings[bit].GetOrientation().ToString());
                                }
                            }
                        }
                    }
                }
                // Cost mode charges distance and time separately: length times distanceCostFactor
                // plus link time and node cost times timeCostPerSecond. Example: length 1000 at
                // 0.002 plus (50 + 10) at 0.01 gives 2 + 0.6 = 2.6. Time mode uses link time plus
                // node cost alone.
                if (kind == ComputeMode.Cost)
                {
                    cost = cost * distanceCostFactor + (linkTime + nodeCost) * timeCostPerSecond;
                }
                else
                {
                    cost = linkTime + nodeCost;
                }
            }
            // A cost handler sees the incoming link (-1 at a root), via, link, the cost so far and
            // the node cost; its return value replaces the cost.
            if (options.CostHandler != null)
            {
                cost = options.CostHandler(from == NoNode ? -1 : network.FindLinkBetween(from, via), via, link, cost, nodeCost);
            }
            // A result handler receives the same context through the reused RouteResult and may
            // add an extra cost to the total.
            if (options.ResultHandler != null)
            {
                if (resultArgs == null)
                {
                    resultArgs = new RouteResult();
                }
                resultArgs.Prepare(owner, from == NoNode ? -1 : network.FindLinkBetween(from, via), via, link, cost);
                options.ResultHandler(resultArgs);
                cost += resultArgs.GetExtraCost();
            }
            // The signed cost arrays read 0 as unreached and settle a node by flipping its sign,
            // so a zero or negative link cost cannot be kept; it throws instead.
            if (cost <= 0d)
            {
                throw new InvalidOperationRouteException(StringTable.GetEntry816() + cost.ToString());
            }
            return cost;
        }

        /// <summary>
        /// Relative size of the road class of a link, used to compare the roads meeting at a turn.
        /// </summary>
        private int RoadSize(int link)
        {
            return network.RoadClasses[network.LinkRoadTypes[link]].RelativeSize;
        }

        /// <summary>
        /// Classifies a settings group as None, Prohibitions (some classes banned, none changing
        /// costs) or Modifiers (at least one non-banned class changes costs). A group counts as
        /// None outright when GetAvoidFerries is off, in Distance mode, or when null or empty. Add
        /// is neutral when factor plus extra is 0 and Multiply when factor times extra is 1;
        /// example: Multiply 2 with extra 0.5 is neutral. The first non-neutral setting returns
        /// Modifiers without reading the rest.
        /// </summary>
        private RestrictionLevel GetRestrictionLevel(RouteOptions options, RoadClassSetting[] settings)
        {
            bool hasProhibited = false;
            if (!options.GetAvoidFerries() || options.GetRouteKind() == ComputeMode.Distance || settings == null || settings.Length == 0)
            {
                return RestrictionLevel.None;
            }
            for (int i = 0; i < settings.Length; i++)
            {
                if (settings[i].IsProhibited())
                {
                    hasProhibited = true;
                }
                else
                {
                    double product = settings[i].GetFactor() * settings[i].GetExtra();
                    double sum = settings[i].GetFactor() + settings[i].GetExtra();
                    switch (settings[i].GetOrientation())
                    {
                        case Orientation.Add:
                            if (sum != 0d)
                            {
                                return RestrictionLevel.Modifiers;
                            }
                            break;
                        case Orientation.Multiply:
                            if (product != 1d)
                            {
                                return RestrictionLevel.Modifiers;
                            }
                            break;
                        default:
                            throw new InvalidArgumentRouteException(StringTable.GetEntry817() + settings[i].GetOrientation().ToString());
                    }
                }
            }
            return hasProhibited ? RestrictionLevel.Prohibitions : RestrictionLevel.None;
        }

        /// <summary>
        /// Turn costs apply outside Distance mode when the TurnCosts flag is set and an enabled
        /// cost model exists.
        /// </summary>
        private bool UsesTurnCosts(RouteOptions options)
        {
            return options.GetRouteKind() != ComputeMode.Distance && (options.GetDistanceLimit() & SolverOptions.TurnCosts) != 0 && options.GetCostModel() != null && options.GetCostModel().IsEnabled();
        }

        /// <summary>
        /// Node costs count when the graph reports lengths and the NodeCosts flag is set.
        /// </summary>
        private bool UsesNodeCosts(RouteOptions options)
        {
            return network.HasLengths && (options.GetDistanceLimit() & SolverOptions.NodeCosts) != 0;
        }

        /// <summary>
        /// Turn restrictions need U-turn permission on and the graph's extra flags, the same pair
        /// CheckTransition tests before reading turn bans.
        /// </summary>
        private bool UsesTurnRestrictions(RouteOptions options)
        {
            return options.GetAllowUturns() && network.HasExtraFlags;
        }

        /// <summary>
        /// Searches key on links instead of nodes when traffic, turn costs or turn restrictions are
        /// on; turn costs and restrictions make a move depend on the previous node, and a
        /// node-keyed table holds only one parent per node.
        /// </summary>
        private bool IsLinkBased(RouteOptions options)
        {
            return options.GetUseTraffic() || UsesTurnCosts(options) || UsesTurnRestrictions(options);
        }

        /// <summary>
        /// Link-based searches also track the travel direction of each link when traffic is on, the
        /// tolerance is exactly 1 or round trips are allowed; round trips also let a search turn
        /// back onto the link it came from.
        /// </summary>
        private bool IsDirected(RouteOptions options)
        {
            return options.GetUseTraffic() || options.GetTolerance() == 1d || options.GetRoundTrip();
        }

        /// <summary>
        /// The straight-line estimate is built only from speeds and class factors, so it is not
        /// used with a cost handler, node costs, the Custom route kind or any cost-changing class
        /// modifier; class bans alone leave it on.
        /// </summary>
        private bool CanUseHeuristic(RouteOptions options)
        {
            return options.CostHandler == null
                && !UsesNodeCosts(options)
                && options.GetRouteKind() != ComputeMode.Custom
                && GetRestrictionLevel(options, options.GetBaseRoadSettings()) != RestrictionLevel.Modifiers
                && GetRestrictionLevel(options, options.GetExtraClassSettings()) != RestrictionLevel.Modifiers
                && GetRestrictionLevel(options, options.GetCustomClassSettings()) != RestrictionLevel.Modifiers;
        }

        /// <summary>
        /// True when nothing beyond length, speed and the cost factors affects a link: no handlers,
        /// classes, node or turn costs, speed overrides, road modifications or Custom kind. The
        /// search loops then call PlainLinkCost instead of GetLinkCost.
        /// </summary>
        private bool IsPlainCost(RouteOptions options)
        {
            return options.CostHandler == null
                && GetRestrictionLevel(options, options.GetCustomClassSettings()) == RestrictionLevel.None
                && GetRestrictionLevel(options, options.GetExtraClassSettings()) == RestrictionLevel.None
                && GetRestrictionLevel(options, options.GetBaseRoadSettings()) == RestrictionLevel.None
                && !UsesNodeCosts(options)
                && !UsesTurnCosts(options)
                && options.GetMaxStops() <= 0
                && options.GetMaxSearchRadius() <= 0d
                && options.GetPriority() == 0
                && options.GetRouteKind() != ComputeMode.Custom
                && options.RoadModifications == null
                && options.ResultHandler == null;
        }

        /// <summary>
        /// Gives what GetLinkCost would give when IsPlainCost holds. In Cost mode, length ×
        /// (distanceCostFactor + timeCostFactor / speed) equals length × distanceCostFactor +
        /// (length × timeFactor / speed) × timeCostPerSecond, because timeCostFactor is
        /// timeCostPerSecond times timeFactor.
        /// </summary>
        private double PlainLinkCost(RouteOptions options, RoadGraph.LinkRecord record)
        {
            if (options.GetRouteKind() == ComputeMode.Time)
            {
                return record.Length * timeFactor / record.Flags;
            }
            if (options.GetRouteKind() == ComputeMode.Distance)
            {
                return record.Length;
            }
            return record.Length * (distanceCostFactor + timeCostFactor / record.Flags);
        }

        /// <summary>
        /// Accepts every link when the filter is off (-1), any link whose lanes value is 0, and
        /// links matching the value found at the start or end node.
        /// </summary>
        private bool LanesMatch(RoadGraph.LinkRecord record)
        {
            return startLanes == -1 || record.Lanes == 0 || record.Lanes == startLanes || record.Lanes == endLanes;
        }

        /// <summary>
        /// Reads the link in a node's slot: slots 0 to 2 sit in the node record's Row, Column and
        /// Section fields; a node with exactly four links keeps the fourth in Index, and larger
        /// nodes keep slots from 3 on in AdjacencyPool starting at Index. Example: with six links,
        /// slot 5 is AdjacencyPool[Index + 2].
        /// </summary>
        private int LinkAt(RoadGraph.NodeRecord[] nodes, int node, int slot, int linkCount)
        {
            if (slot == 0)
            {
                return nodes[node].Row;
            }
            if (slot == 1)
            {
                return nodes[node].Column;
            }
            if (slot == 2)
            {
                return nodes[node].Section;
            }
            return linkCount == 4 ? nodes[node].Index : network.AdjacencyPool[nodes[node].Index + slot - 3];
        }

        /// <summary>
        /// Sets scaleX and scaleY for the start-end box, heuristicFactor as estimated cost per unit
        /// of straight-line distance times the caller's factor, and heuristicOffset. Time and Cost
        /// modes divide by a speed weighted towards the fastest links, adjusted by the class
        /// multipliers, so the estimate per unit falls as that speed rises.
        /// </summary>
        private void PrepareHeuristic(RouteOptions options, int start, int end, double factor)
        {
            double endX = network.NodeX[end];
            double endY = network.NodeY[end];
            double startX = network.NodeX[start];
            double startY = network.NodeY[start];
            network.DistanceGrid.GetScalesInBox(startX, startY, endX, endY, out scaleX, out scaleY);
            ComputeMode kind = options.GetRouteKind();
            switch (kind)
            {
                case ComputeMode.Distance:
                    heuristicFactor = factor;
                    break;
                case ComputeMode.Time:
                case ComputeMode.Cost:
                    double speed;
                    if (options.GetMaxStops() > 0)
                    {
                        speed = options.GetMaxStops();
                    }
                    else
                    {
                        if (network.LinkCount > 0)
                        {
                            // Example: a maximum weight of 120 and an average of 60 give (600 +
                            // 60) / 6 = 110.
                            speed = (5d * network.MaxLinkWeight + network.AverageLinkWeight) / 6d;
                        }
                        else if (network.SpeedMeasure() == SpeedUnit.MilesPerHour)
                        {
                            // A graph without links falls back to 70 when speeds are in miles per
                            // hour and to 100 otherwise.
                            speed = 70d;
                        }
                        else
                        {
                            speed = 100d;
                        }
                        // Extra-class multipliers are folded in by dividing by the smallest
                        // non-banned speed factor; example: a smallest factor of 0.5 doubles the
                        // speed.
                        if (hasExtraClassCosts && (options.GetDistanceLimit() & SolverOptions.ExtraClasses) != 0)
                        {
                            RoadClassSetting[] settings = options.GetExtraClassSettings();
                            double minFactor = double.MaxValue;
                            for (int i = 0; i < settings.Length; i++)
                            {
                                if (settings[i].GetOrientation() == Orientation.Multiply && !settings[i].IsProhibited())
                                {
                                    minFactor = Math.Min(minFactor, settings[i].GetSpeedFactor());
                                }
                            }
                            if (minFactor < double.MaxValue)
                            {
                                speed /= minFactor;
                            }
                        }
                        // Base road settings raise the speed by the largest non-banned multiplier
                        // and then by the largest non-banned additive term. Example: speed 100
                        // with largest factor 1.2 and largest offset 5 gives 125.
                        if (hasBaseRoadCosts && (options.GetDistanceLimit() & SolverOptions.BaseRoads) != 0)
                        {
                            RoadClassSetting[] settings = options.GetBaseRoadSettings();
                            double maxFactor = double.MinValue;
                            double maxOffset = double.MinValue;
                            for (int i = 0; i < settings.Length; i++)
                            {
                                if (settings[i].GetOrientation() == Orientation.Multiply)
                                {
                                    if (!settings[i].IsProhibited())
                                    {
                                        maxFactor = Math.Max(maxFactor, settings[i].GetSpeedFactor());
                                    }
                                }
                                else if (settings[i].GetOrientation() == Orientation.Add && !settings[i].IsProhibited())
                                {
                                    maxOffset = Math.Max(maxOffset, settings[i].GetSpeedFactor());
                                }
                            }
                            if (maxFactor > double.MinValue)
                            {
                                speed *= maxFactor;
                            }
                            if (maxOffset > double.MinValue)
                            {
                                speed += maxOffset;
                            }
                        }
                    }
                    // Time mode charges timeFactor over speed per unit of distance; Cost mode adds
                    // the distance cost to the time cost at that speed; both are then scaled by
                    // the caller's factor.
                    if (kind == ComputeMode.Time)
                    {
                        heuristicFactor = factor * timeFactor / speed;
                    }
                    else
                    {
                        heuristicFactor = (distanceCostFactor + timeCostFactor / speed) * factor;
                    }
                    break;
                case ComputeMode.Custom:
                    break;
                default:
                    throw new InternalErrorRouteException(StringTable.GetEntry818() + kind.ToString());
            }
            // For a search from both ends the factor is halved before it is used in the two-sided
            // estimate of EstimateBidirectional.
            if (!options.GetAllowUnpaved())
            {
                heuristicFactor *= 0.5;
            }
            // The direct start-to-end estimate, computed with the final factor, becomes the
            // constant in every two-sided estimate.
            heuristicOffset = EstimateDirect(start, end);
        }

        /// <summary>
        /// Scaled straight-line distance between two nodes times heuristicFactor; the forward-only
        /// searches use it as their estimate.
        /// </summary>
        private double EstimateDirect(int from, int to)
        {
            double dx = (network.NodeX[from] - network.NodeX[to]) * scaleX;
            double dy = (network.NodeY[from] - network.NodeY[to]) * scaleY;
            return heuristicFactor * Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Offset plus the factor times (distance to target minus distance to origin). Example:
        /// with start and end 8 apart, a node 3 from the target and 7 from the origin scores 8f + f
        /// × (3 − 7) = 4f; the origin itself scores 16f and the target 0.
        /// </summary>
        private double EstimateBidirectional(int node, int origin, int target)
        {
            double x = network.NodeX[node];
            double y = network.NodeY[node];
            double dx = (x - network.NodeX[target]) * scaleX;
            double dy = (y - network.NodeY[target]) * scaleY;
            double difference = Math.Sqrt(dx * dx + dy * dy);
            dx = (x - network.NodeX[origin]) * scaleX;
            dy = (y - network.NodeY[origin]) * scaleY;
            difference -= Math.Sqrt(dx * dx + dy * dy);
            return heuristicOffset + heuristicFactor * difference;
        }

        /// <summary>
        /// Seeds the link queues: each passable link out of start goes into the forward queue with
        /// NoNode as parent, and unless only a forward search runs, each passable link at end goes
        /// into the backward queue priced as a backward move. Links already costing more than the
        /// offset are left out, and directed tables record whether each seed link begins at its
        /// seeding node.
        /// </summary>
        private void SeedLinkQueues(RouteOptions options, int start, int end, bool useEstimate, bool directed)
        {
            // Only link-based options seed links; node searches seed their single root nodes in
            // ComputeCost.
            if (!IsLinkBased(options))
            {
                throw new InternalErrorRouteException(StringTable.GetEntry819());
            }
            int link, next;
            for (int slot = 0; slot < network.GetNodeLinkCount(start); slot++)
            {
                link = network.GetNodeLinkId(start, slot);
                next = network.GetLinkOtherNode(start, slot);
                if (CheckTransition(options, NoNode, start, next, link, false) == SearchStage.Passable)
                {
                    double cost = GetLinkCost(options, NoNode, start, next, link, false);
                    // The forward-only search uses the direct estimate, the two-sided search the
                    // two-sided one.
                    double estimate = useHeuristic ? (options.GetAllowUnpaved() ? EstimateDirect(next, end) : EstimateBidirectional(next, start, end)) : 0d;
                    if (cost <= options.GetOffset())
                    {
                        // Parents go into the plain table unless a two-sided directed search runs.
                        if (options.GetAllowUnpaved() || !IsDirected(options))
                        {
                            forwardTable.SetParent(link, NoNode);
                        }
                        else
                        {
                            forwardTable.SetDirectedParent(link, NoNode, network.GetStartNode(link) == start);
                        }
                        forwardQueue.Enqueue(link, NoNode, cost + estimate, cost);
                    }
                }
            }
            // The backward side is seeded only when both ends are searched.
            if (!options.GetAllowUnpaved())
            {
                for (int slot = 0; slot < network.GetNodeLinkCount(end); slot++)
                {
                    link = network.GetNodeLinkId(end, slot);
                    next = network.GetLinkOtherNode(end, slot);
                    if (CheckTransition(options, NoNode, end, next, link, true) == SearchStage.Passable)
                    {
                        double cost = GetLinkCost(options, NoNode, end, next, link, true);
                        double estimate = useHeuristic ? EstimateBidirectional(next, end, start) : 0d;
                        if (cost <= options.GetOffset())
                        {
                            if (!IsDirected(options))
                            {
                                backwardTable.SetParent(link, NoNode);
                            }
                            else
                            {
                                backwardTable.SetDirectedParent(link, NoNode, network.GetStartNode(link) == end);
                            }
                            backwardQueue.Enqueue(link, NoNode, cost + estimate, cost);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs ComputeCost with validation off, since validating against a route needs the route
        /// first, then builds the route under a read lock and validates it there. Returns null when
        /// ComputeCost gives a negative cost or BuildRoute finds no path.
        /// </summary>
        public Route2 FindRoute(RouteOptions options, RouteStop start, RouteStop end, double heuristic, string startMessage, string endMessage)
        {
            try
            {
                bool validate = validateResults;
                validateResults = false;
                searchActive = true;
                double cost = ComputeCost(options, start.NodeIndex, end.NodeIndex, heuristic, startMessage, endMessage, false);
                validateResults = validate;
                if (cost >= 0d)
                {
                    network.LockHandle.EnterReadLock();
                    try
                    {
                        Route2 route = BuildRoute(options, start, end);
                        if (validateResults && !routeNotFound && !ValidatePath(options, start.NodeIndex, end.NodeIndex, cost, route))
                        {
                            throw new InternalErrorRouteException(StringTable.GetEntry820());
                        }
                        return route;
                    }
                    finally
                    {
                        network.LockHandle.ExitReadLock();
                    }
                }
                return null;
            }
            finally
            {
                searchActive = false;
            }
        }

        /// <summary>
        /// Cost-only variant: the route cache may answer it when useCache is set, and no route is
        /// built.
        /// </summary>
        public double FindCost(RouteOptions options, int start, int end, double heuristic, string startMessage, string endMessage, bool useCache)
        {
            try
            {
                searchActive = true;
                return ComputeCost(options, start, end, heuristic, startMessage, endMessage, useCache);
            }
            finally
            {
                searchActive = false;
            }
        }

        /// <summary>
        /// Fills the per-options factors and flags the pricing code reads. Runs when not yet
        /// prepared or when forced; the search entry points force it so that a change of options
        /// between calls is picked up.
        /// </summary>
        private void Prepare(RouteOptions options, bool force)
        {
            if (!prepared | force)
            {
                // Travel time for distance 1 at speed 1.
                timeFactor = network.DistanceGrid.ComputeTravelTime(1d, 1d);
                if (options.GetConstraints() != null)
                {
                    // Converts the options' cost per distance unit into cost per graph unit (one
                    // ElevationUnit expressed in the options' distance unit), and cost per hour
                    // into cost per time unit; example: 36 per hour gives timeCostPerSecond 0.01.
                    distanceCostFactor = options.GetConstraints().GetCostPerDistance() * network.DistanceGrid.ConvertDistance(1d, network.ElevationUnit, options.GetConstraints().GetDistanceUnit());
                    timeCostFactor = options.GetConstraints().GetCostPerHour() * timeFactor / 3600d;
                    timeCostPerSecond = options.GetConstraints().GetCostPerHour() / 3600d;
                }
                // A class group is flagged when it holds any prohibition or modifier; a neutral
                // group is skipped during pricing.
                hasExtraClassCosts = GetRestrictionLevel(options, options.GetExtraClassSettings()) != RestrictionLevel.None;
                hasCustomClassCosts = GetRestrictionLevel(options, options.GetCustomClassSettings()) != RestrictionLevel.None;
                hasBaseRoadCosts = GetRestrictionLevel(options, options.GetBaseRoadSettings()) != RestrictionLevel.None;
                hasRoadClasses = options.GetAvoidTolls() && network.LinkRoadTypes != null && network.RoadClasses != null;
                useRoadSizeTurnCosts = hasRoadClasses && options.GetCostModel() != null && !options.GetCostModel().IgnoresRoadSize();
                // Type bans come from the base road settings when GetAvoidFerries is on;
                // otherwise, with road classes in use, from whether each class allows the options'
                // vehicle type. The array has one flag per road type, matching the 24 settings
                // ValidateOptions requires.
                if (options.GetAvoidFerries() && options.GetBaseRoadSettings() != null)
                {
                    prohibitedRoadTypes = new bool[24];
                    for (int i = 0; i < 24; i++)
                    {
                        prohibitedRoadTypes[i] = options.GetBaseRoadSettings()[i].IsProhibited();
                    }
                }
                else if (hasRoadClasses)
                {
                    prohibitedRoadTypes = new bool[24];
                    for (int i = 0; i < 24; i++)
                    {
                        prohibitedRoadTypes[i] = !network.RoadClasses[(BaseRoadType)i].Allowed(options.GetVehicleType());
                    }
                }
                else
                {
                    prohibitedRoadTypes = null;
                }
                prepared = true;
            }
        }

        /// <summary>
        /// Rejects option sets the pricing cannot serve: Time without link weights, Cost without
        /// constraints, and base road settings that do not hold exactly 24 entries, one per road
        /// type index.
        /// </summary>
        private void ValidateOptions(RouteOptions options)
        {
            if (options.GetRouteKind() == ComputeMode.Time && !network.HasWeights)
            {
                throw new InvalidOperationRouteException(StringTable.GetEntry821());
            }
            if (options.GetRouteKind() == ComputeMode.Cost && options.GetConstraints() == null)
            {
                throw new InvalidOperationRouteException(StringTable.GetEntry822());
            }
            if (options.GetBaseRoadSettings() != null && options.GetBaseRoadSettings().Length != 24)
            {
                throw new InvalidOperationRouteException(StringTable.GetEntry823());
            }
        }

        /// <summary>
        /// Shared core of FindRoute and FindCost. Returns the least cost from start to end, 0 when
        /// they are equal, or -1 when no path is found below the offset; on success the node
        /// sequence is left in path. A heuristic factor above 1 turns on goal-directed ordering
        /// when the options allow it.
        /// </summary>
        private double ComputeCost(RouteOptions options, int start, int end, double heuristic, string startMessage, string endMessage, bool useCache)
        {
            // The read lock is held for the whole call and released in the finally block.
            network.LockHandle.EnterReadLock();
            network.LockHandle.WakeOnlyAppend = true;
            double cost;
            try
            {
                if (progress != null)
                {
                    progress.RaiseEvent(owner, startMessage, 0d, false, null);
                }
                // A positive cached cost returns at once; the finally block still empties the
                // queues and reports completion.
                if (useCache && routeCache != null)
                {
                    double cached = routeCache.LookupCost(options, start, end);
                    if (cached > 0d)
                    {
                        return cached;
                    }
                }
                if (start < 0 || start >= network.NodeCount || end < 0 || end >= network.NodeCount)
                {
                    throw new InvalidNodeRouteException(StringTable.GetEntry824());
                }
                ValidateOptions(options);
                // The heuristic is turned off by forcing the factor to -1, which fails the
                // greater-than-1 test below.
                if (!CanUseHeuristic(options))
                {
                    heuristic = -1d;
                }
                if (forwardTable == null)
                {
                    forwardTable = new LinkTable(network);
                }
                // A second table is needed for the search from the end, and for the link-based
                // forward search, which keeps the two travel directions of a link in separate
                // tables.
                if (!options.GetAllowUnpaved() || IsLinkBased(options))
                {
                    if (backwardTable == null)
                    {
                        backwardTable = new LinkTable(network);
                    }
                }
                // Clears the path and flags left by the previous call before the tables are reset.
                path.Clear();
                routeNotFound = false;
                stopSearch = false;
                Prepare(options, true);
                useHeuristic = heuristic > 1d;
                forwardNodeQueue.Execute();
                backwardNodeQueue.Execute();
                forwardQueue.Execute();
                backwardQueue.Execute();
                // Table and queue layout: forward-only node searches key the table by node and
                // forward-only link searches by link; two-sided link searches key both tables by
                // link, with direction when directed; two-sided node searches key by node and use
                // either the record queues or, when GetOptimizeRoute is off, the key queues with
                // the signed cost arrays.
                if (options.GetAllowUnpaved())
                {
                    activeForward = forwardQueue;
                    activeBackward = null;
                    if (IsLinkBased(options))
                    {
                        forwardTable.Reset(LinkTable.TableMode.Links, network.LinkCount);
                        backwardTable.Reset(LinkTable.TableMode.Links, network.LinkCount);
                    }
                    else
                    {
                        forwardTable.Reset(LinkTable.TableMode.Nodes, network.NodeCount);
                    }
                }
                else if (IsLinkBased(options))
                {
                    activeForward = forwardQueue;
                    activeBackward = backwardQueue;
                    if (IsDirected(options))
                    {
                        forwardTable.Reset(LinkTable.TableMode.DirectedPair, network.LinkCount);
                        backwardTable.Reset(LinkTable.TableMode.DirectedPair, network.LinkCount);
                    }
                    else
                    {
                        forwardTable.Reset(LinkTable.TableMode.Pair, network.LinkCount);
                        backwardTable.Reset(LinkTable.TableMode.Pair, network.LinkCount);
                    }
                }
                else
                {
                    if (options.GetOptimizeRoute())
                    {
                        activeForward = forwardQueue;
                        activeBackward = backwardQueue;
                    }
                    else
                    {
                        activeForward = forwardNodeQueue;
                        activeBackward = backwardNodeQueue;
                        if (forwardCosts == null)
                        {
                            // Arrays are sized by NodeCount2 on first use and zeroed on reuse,
                            // since 0 means unreached.
                            forwardCosts = new DynamicArray<double>(network.NodeCount2);
                        }
                        else
                        {
                            forwardCosts.SetAllAllocated(0d);
                        }
                        if (backwardCosts == null)
                        {
                            backwardCosts = new DynamicArray<double>(network.NodeCount2);
                        }
                        else
                        {
                            backwardCosts.SetAllAllocated(0d);
                        }
                    }
                    forwardTable.Reset(LinkTable.TableMode.Pair, network.NodeCount);
                    backwardTable.Reset(LinkTable.TableMode.Pair, network.NodeCount);
                }
                // With lane data and turns allowed, the filter takes one value from each end
                // node's links: 0 if any link has lanes 0, otherwise the last link's value.
                // Example: start links with lanes 2 and 3 give 3. Otherwise -1 switches LanesMatch
                // off.
                if (network.HasFlags && options.GetAllowTurns())
                {
                    int startLinks = network.Nodes[start].Marker;
                    int endLinks = network.Nodes[end].Marker;
                    for (int i = 0; i < startLinks; i++)
                    {
                        if (network.Links[network.GetNodeLinkId(start, i)].Lanes == 0)
                        {
                            startLanes = 0;
                            break;
                        }
                        startLanes = network.Links[network.GetNodeLinkId(start, i)].Lanes;
                    }
                    for (int i = 0; i < endLinks; i++)
                    {
                        if (network.Links[network.GetNodeLinkId(end, i)].Lanes == 0)
                        {
                            endLanes = 0;
                            break;
                        }
                        endLanes = network.Links[network.GetNodeLinkId(end, i)].Lanes;
                    }
                }
                else
                {
                    startLanes = endLanes = -1;
                }
                // Only two-sided searches use the segment calculator, and it is rebuilt only when
                // it was made for different tables, cost arrays or mode.
                if (!options.GetAllowUnpaved())
                {
                    if (segmentCalculator == null || !segmentCalculator.Matches(this, forwardTable, backwardTable, forwardCosts, backwardCosts, IsLinkBased(options), options.GetOptimizeRoute()))
                    {
                        segmentCalculator = new SegmentCalculator(this, forwardTable, backwardTable, forwardCosts, backwardCosts, IsLinkBased(options), options.GetOptimizeRoute());
                    }
                }
                // The meeting link and the expansion count restart for this call.
                meetingLink = -1;
                expandedCount = 0;
                // Equal ends give a one-node path and cost 0 without searching.
                if (start == end)
                {
                    path.SetCount(1);
                    path[0] = start;
                    if (forwardCosts != null)
                    {
                        forwardCosts[start] = 0d;
                    }
                    return 0d;
                }
                // An end without links cannot be connected, so -1 is returned without searching.
                if (network.GetNodeLinkCount(start) == 0 || network.GetNodeLinkCount(end) == 0)
                {
                    return -1d;
                }
                // Seed priority for the root nodes; with the halved factor the two-sided estimate
                // at the origin is twice the direct one.
                double startEstimate = 0d;
                if (useHeuristic)
                {
                    PrepareHeuristic(options, start, end, heuristic);
                    if (options.GetAllowUnpaved())
                    {
                        startEstimate = EstimateDirect(start, end);
                    }
                    else
                    {
                        startEstimate = EstimateBidirectional(start, start, end);
                    }
                }
                // Link-based searches seed every passable link at the ends; node searches seed the
                // start, and the end for the backward side, with NoNode as parent and cost 0.
                if (IsLinkBased(options))
                {
                    SeedLinkQueues(options, start, end, useHeuristic, IsDirected(options));
                }
                else if (options.GetAllowUnpaved())
                {
                    forwardTable.SetParent(start, NoNode);
                    forwardQueue.Enqueue(start, NoNode, startEstimate, 0d);
                }
                else
                {
                    forwardTable.SetParent(start, NoNode);
                    backwardTable.SetParent(end, NoNode);
                    if (options.GetOptimizeRoute())
                    {
                        forwardQueue.Enqueue(start, NoNode, startEstimate, 0d);
                        backwardQueue.Enqueue(end, NoNode, startEstimate, 0d);
                    }
                    else
                    {
                        forwardNodeQueue.Enqueue(start, startEstimate);
                        backwardNodeQueue.Enqueue(end, startEstimate);
                    }
                }
                // The owner's worker pool, or null, decides below how the search is run.
                TaskPool pool = owner.WorkerPool == null ? null : owner.WorkerPool.Worker;
                // Forward-only searches run on this thread under an extra read lock. BeginWorkers
                // and ReleaseOwnerLocks prepare the lock hand-off, which acts only when this
                // thread differs from ownerThread.
                if (options.GetAllowUnpaved())
                {
                    network.LockHandle.EnterReadLock();
                    BeginWorkers(1);
                    ReleaseOwnerLocks(ownerThread);
                    try
                    {
                        if (IsLinkBased(options))
                        {
                            cost = SearchLinksForward(options, ownerThread, start, end, heuristic, startMessage);
                        }
                        else
                        {
                            cost = SearchNodesForward(options, ownerThread, start, end, heuristic, startMessage);
                        }
                    }
                    finally
                    {
                        RestoreOwnerLocks(ownerThread);
                        network.LockHandle.ExitReadLock();
                    }
                }
                else if (isSubsearch)
                {
                    // Subsearch clones run the two-sided search through RunSearch on this thread
                    // without the pool; a null result means no path.
                    subsearchRunning = true;
                    SearchRequest request = new SearchRequest(false, options, ownerThread, null, start, end, false, heuristic, startMessage);
                    SearchResult result = RunSearch(request);
                    cost = result == null ? -1d : result.Cost;
                }
                else if (options.GetIncludeGeometry() && owner.Threads > 1)
                {
                    // Parallel mode: with geometry requested and more than one thread, the forward
                    // and backward sides run as two pool tasks over the shared tables, so a pool
                    // is required.
                    if (pool == null)
                    {
                        throw new InvalidOperationRouteException(StringTable.GetEntry825());
                    }
                    // This thread becomes the owner whose read locks the workers may release while
                    // it waits.
                    ownerThread = Thread.CurrentThread.ManagedThreadId;
                    BeginWorkers(2);
                    SearchRequest request = new SearchRequest(true, options, ownerThread, activeForward, start, end, false, heuristic, startMessage);
                    TaskJob forwardJob = new TaskJob(new TaskDelegateArg(RunSearch), request);
                    request = new SearchRequest(true, options, ownerThread, activeBackward, start, end, true, heuristic, startMessage);
                    TaskJob backwardJob = new TaskJob(new TaskDelegateArg(RunSearch), request);
                    TaskJob[] jobs = new TaskJob[] { forwardJob, backwardJob };
                    pool.AddTasks(jobs, false);
                    network.ApplyUpdate(pool, jobs);
                    // Task errors are rethrown here, forward first, and a task that did not finish
                    // is an internal error.
                    if (forwardJob.Error != null)
                    {
                        throw forwardJob.Error;
                    }
                    if (backwardJob.Error != null)
                    {
                        throw backwardJob.Error;
                    }
                    if (forwardJob.Status != TaskStatus.Finished || backwardJob.Status != TaskStatus.Finished)
                    {
                        throw new InternalErrorRouteException(StringTable.GetEntry826());
                    }
                    SearchResult forwardResult = (SearchResult)forwardJob.Result;
                    SearchResult backwardResult = (SearchResult)backwardJob.Result;
                    int forwardPending = activeForward.Count;
                    int backwardPending = activeBackward.Count;
                    // No path when a side found nothing and also has no entries left, or when
                    // neither side found anything. Example: forward null with 20 entries still
                    // queued and backward successful goes on to pick a result.
                    if (forwardResult == null && forwardPending == 0 || backwardResult == null && backwardPending == 0 || forwardResult == null && backwardResult == null)
                    {
                        cost = -1d;
                    }
                    else
                    {
                        // The winner is the only side that succeeded, or the cheaper of two
                        // successes, ties going to the backward side.
                        SearchResult best;
                        if (forwardResult != null && (backwardResult == null || !backwardResult.Success))
                        {
                            best = forwardResult;
                        }
                        else if ((forwardResult == null || !forwardResult.Success) && backwardResult != null)
                        {
                            best = backwardResult;
                        }
                        else if (forwardResult.Cost < backwardResult.Cost)
                        {
                            best = forwardResult;
                        }
                        else
                        {
                            best = backwardResult;
                        }
                        // The leftover queue entries are then drained for a cheaper meeting, and
                        // the best node list is copied into path.
                        FinishBidirectional(options, ownerThread, best, start, end, IsPlainCost(options), heuristic, options.GetOptimizeRoute(), IsLinkBased(options));
                        cost = best.Cost;
                    }
                }
                else if (pool != null)
                {
                    // With a pool but no parallel mode, the whole alternating search runs as one
                    // pool task owned by this thread.
                    ownerThread = Thread.CurrentThread.ManagedThreadId;
                    BeginWorkers(1);
                    SearchRequest request = new SearchRequest(false, options, ownerThread, activeForward, start, end, false, heuristic, startMessage);
                    TaskJob job = new TaskJob(new TaskDelegateArg(RunSearch), request);
                    pool.Enqueue(job);
                    network.ApplyUpdate(pool, new TaskJob[] { job });
                    if (job.Error != null)
                    {
                        throw job.Error;
                    }
                    SearchResult result = (SearchResult)job.Result;
                    cost = result == null ? -1d : result.Cost;
                }
                else
                {
                    // Without a pool the alternating search runs inline under an extra read lock.
                    network.LockHandle.EnterReadLock();
                    BeginWorkers(1);
                    ReleaseOwnerLocks(ownerThread);
                    try
                    {
                        SearchResult result = SearchBidirectional(options, ownerThread, start, end, IsLinkBased(options), options.GetOptimizeRoute(), heuristic, startMessage);
                        cost = result == null ? -1d : result.Cost;
                    }
                    finally
                    {
                        RestoreOwnerLocks(ownerThread);
                        network.LockHandle.ExitReadLock();
                    }
                }
                // A cost at or above the offset counts as no path; example: offset 1000 and cost
                // 1000 give -1.
                if (cost >= options.GetOffset())
                {
                    cost = -1d;
                }
                if (cost == -1d)
                {
                    routeNotFound = true;
                }
                // Only positive costs are stored, matching the lookup, which accepts positive
                // values only.
                if (useCache && routeCache != null && cost > 0d)
                {
                    routeCache.Store(options, start, end, cost);
                }
                // Validation re-walks path with CheckTransition and GetLinkCost and throws if any
                // step is blocked or the sum disagrees.
                if (validateResults && !routeNotFound && !ValidatePath(options, start, end, cost, null))
                {
                    throw new InternalErrorRouteException(StringTable.GetEntry820());
                }
                network.CheckMemoryUsage(true);
            }
            finally
            {
                // Queues are emptied, the active queues dropped and prepared cleared on every
                // exit, so no entries or factors carry over to the next call; the final progress
                // event fires even when the search throws.
                forwardNodeQueue.Execute();
                backwardNodeQueue.Execute();
                forwardQueue.Execute();
                backwardQueue.Execute();
                activeForward = null;
                activeBackward = null;
                prepared = false;
                network.LockHandle.WakeOnlyAppend = false;
                network.LockHandle.ExitReadLock();
                if (progress != null)
                {
                    progress.RaiseEvent(owner, endMessage, 1d, true, null);
                }
            }
            return cost;
        }

        /// <summary>
        /// Resets the hand-off counters for a search run by count threads and re-enables the
        /// hand-off.
        /// </summary>
        private void BeginWorkers(int count)
        {
            subsearchRunning = false;
            releasedWorkers = 0;
            activeWorkers = count;
        }

        /// <summary>
        /// When the calling thread is not ownerThread and the graph loads cells on demand, the
        /// first caller since BeginWorkers releases every read lock the owner thread holds, so the
        /// write lock that LoadCellIfNeeded takes is not held up by the owner waiting on the
        /// search. The count is kept under lock(this).
        /// </summary>
        private void ReleaseOwnerLocks(int threadId)
        {
            if (!subsearchRunning && threadId != -1 && threadId != Thread.CurrentThread.ManagedThreadId)
            {
                lock (this)
                {
                    releasedWorkers++;
                    if (network.HasDividedLoader && releasedWorkers == 1)
                    {
                        network.LockHandle.ExitAllReadLocks(threadId);
                    }
                }
            }
        }

        /// <summary>
        /// Counterpart of ReleaseOwnerLocks: each call lowers activeWorkers, and when it reaches 0
        /// the owner's read locks are taken back. Example: after BeginWorkers(2), two calls are
        /// needed.
        /// </summary>
        private void RestoreOwnerLocks(int threadId)
        {
            if (!subsearchRunning && threadId != -1 && threadId != Thread.CurrentThread.ManagedThreadId)
            {
                lock (this)
                {
                    activeWorkers--;
                    if (network.HasDividedLoader && activeWorkers == 0)
                    {
                        network.LockHandle.ReEnterAllReadLocks(threadId);
                    }
                }
            }
        }

        /// <summary>
        /// Task body for pooled and subsearch runs. Tables are grown under lock(this) first, since
        /// the graph may have grown since they were reset. A parallel request steps one side
        /// without a step limit until it meets, empties its queue or sees stopSearch; a
        /// non-parallel request runs the alternating search. Returns null when nothing was found.
        /// </summary>
        private SearchResult RunSearch(object state)
        {
            SearchRequest request = (SearchRequest)state;
            SearchResult result;
            network.LockHandle.EnterReadLock();
            try
            {
                lock (this)
                {
                    ResizeTables(IsLinkBased(request.Options));
                }
                if (request.Parallel)
                {
                    int pending = request.Queue.Count;
                    SearchResult found = new SearchResult();
                    bool success = Step(request.Options, request.OwnerThread, found, request.Start, request.End, ref pending, int.MaxValue, IsLinkBased(request.Options), IsDirected(request.Options), IsPlainCost(request.Options), request.Options.GetOptimizeRoute(), request.Reverse, request.Limit, true, request.Message);
                    // Setting the flag stops the other side at its next loop test;
                    // FinishBidirectional clears it before draining.
                    stopSearch = true;
                    result = success ? found : null;
                }
                else
                {
                    result = SearchBidirectional(request.Options, request.OwnerThread, request.Start, request.End, IsLinkBased(request.Options), request.Options.GetOptimizeRoute(), request.Limit, request.Message);
                }
            }
            finally
            {
                network.LockHandle.ExitReadLock();
            }
            return result;
        }

        /// <summary>
        /// Single exit for failed checks in ValidatePath; its false result makes the callers throw
        /// an internal error.
        /// </summary>
        private bool ValidationFailed()
        {
            return false;
        }

        /// <summary>
        /// True when any setting's extra term would change a value: not 1 for Multiply or not 0 for
        /// Add. A null array counts as neutral.
        /// </summary>
        private static bool HasNonNeutralExtras(RoadClassSetting[] settings)
        {
            bool found = false;
            int count = settings == null ? 0 : settings.Length;
            for (int i = 0; i < count; i++)
            {
                if (settings[i].GetExtra() != 1d && settings[i].GetOrientation() == Orientation.Multiply || settings[i].GetExtra() != 0d && settings[i].GetOrientation() == Orientation.Add)
                {
                    found = true;
                }
            }
            return found;
        }

        /// <summary>
        /// Cross-checks a found path: it must run from start to end, every step must pass
        /// CheckTransition in both directions, every link cost must lie above 0 and at most the
        /// offset, and the sum must match expectedCost unless a cost handler is present. With a
        /// route, its node ids and running costs are compared as well, unless class extras are in
        /// play.
        /// </summary>
        private bool ValidatePath(RouteOptions options, int start, int end, double expectedCost, Route2 route)
        {
            // Equal ends with cost 0 pass at once when there is no route or the route is the
            // one-node route at start.
            if (start == end && expectedCost == 0d)
            {
                if (route == null || route.TotalDistance == 0d && route.NodeCount == 1 && route.NodeIds[0] == start)
                {
                    return true;
                }
            }
            if (route != null)
            {
                if (route.NodeIds[0] != start || route.NodeIds[route.NodeCount - 1] != end)
                {
                    return ValidationFailed();
                }
            }
            List<int> nodes = new List<int>();
            for (int i = 0; i < path.Count; i++)
            {
                nodes.Add(path[i]);
            }
            if (nodes[0] != start || nodes[nodes.Count - 1] != end)
            {
                return ValidationFailed();
            }
            // When a class group has non-neutral extras, the per-node comparison with the route is
            // skipped and only the total is checked.
            bool modified = false;
            if (options.GetAvoidFerries())
            {
                if (HasNonNeutralExtras(options.GetExtraClassSettings()))
                {
                    modified = true;
                }
                if (HasNonNeutralExtras(options.GetCustomClassSettings()))
                {
                    modified = true;
                }
                if (HasNonNeutralExtras(options.GetBaseRoadSettings()))
                {
                    modified = true;
                }
            }
            double total = 0d;
            if (route != null)
            {
                // The destination's service duration is added to the expected cost here and to the
                // walked total at the end, so both sides of the final comparison include it.
                expectedCost += route.Destination().ServiceDuration.TotalSeconds;
            }
            for (int i = 0; i < nodes.Count - 1; i++)
            {
                int link = network.FindLinkBetween(nodes[i], nodes[i + 1]);
                int previous = i > 0 ? nodes[i - 1] : NoNode;
                // Forward legality of the step from nodes[i] to nodes[i+1], with the previous node
                // for the turn checks.
                if (CheckTransition(options, previous, nodes[i], nodes[i + 1], link, false) != SearchStage.Passable)
                {
                    return ValidationFailed();
                }
                // The same turn checked as a backward move, as the search from the end would see
                // it.
                if (previous != NoNode && CheckTransition(options, nodes[i + 1], nodes[i], previous, network.FindLinkBetween(nodes[i], previous), true) != SearchStage.Passable)
                {
                    return ValidationFailed();
                }
                double linkCost = GetLinkCost(options, previous, nodes[i], nodes[i + 1], link, false);
                if (linkCost <= 0d || linkCost > options.GetOffset())
                {
                    return ValidationFailed();
                }
                total += linkCost;
                if (route != null && !modified)
                {
                    if (route.NodeIds[i] != nodes[i])
                    {
                        return ValidationFailed();
                    }
                    // The route's cost after node i+1 must match the running sum; a Diff result of
                    // true fails the check.
                    if (options.CostHandler == null && MyMath.Diff(route.GetCostAt(i + 1), total))
                    {
                        return ValidationFailed();
                    }
                }
            }
            if (route != null)
            {
                total += route.Destination().ServiceDuration.TotalSeconds;
            }
            // Passes when a cost handler is present, or when total and expectedCost do not differ.
            return options.CostHandler != null || !MyMath.Diff(total, expectedCost) || ValidationFailed();
        }

        /// <summary>
        /// Turns path into a Route2 after checking that both stops belong to this graph and that
        /// path starts and ends at their nodes. Returns null when the last search found no path.
        /// </summary>
        private Route2 BuildRoute(RouteOptions options, RouteStop start, RouteStop end)
        {
            if (routeNotFound)
            {
                return null;
            }
            if (path == null || path.Items == null)
            {
                throw new InternalErrorRouteException(StringTable.GetEntry827());
            }
            if (!ReferenceEquals(start.Route, network) || !ReferenceEquals(end.Route, network))
            {
                throw new InvalidOperationRouteException(StringTable.GetEntry828());
            }
            if (start.NodeIndex != path[0])
            {
                throw new InternalErrorRouteException(StringTable.GetEntry829());
            }
            if (end.NodeIndex != path[path.Count - 1])
            {
                throw new InternalErrorRouteException(StringTable.GetEntry830());
            }
            return new Route2(owner, options, path.Items, path.Count, start, end, Route2.RouteMode.Normal, new DateTime(0L));
        }

        /// <summary>
        /// After a first meeting, keeps stepping both sides with expansion off, so entries still
        /// queued can only offer cheaper meetings and the queues shrink until empty or stopSearch
        /// is set. Each pass takes up to the current pending count from each side. On success the
        /// best node list replaces path.
        /// </summary>
        private void FinishBidirectional(RouteOptions options, int ownerThread, SearchResult best, int start, int end, bool plain, double limit, bool optimize, bool linkBased)
        {
            stopSearch = false;
            int forwardPending = activeForward.Count;
            int backwardPending = activeBackward.Count;
            bool directed = IsDirected(options);
            while (!stopSearch && (forwardPending > 0 || backwardPending > 0))
            {
                if (forwardPending > 0)
                {
                    Step(options, ownerThread, best, start, end, ref forwardPending, forwardPending, linkBased, directed, IsPlainCost(options), optimize, false, limit, false, null);
                }
                if (backwardPending > 0)
                {
                    Step(options, ownerThread, best, start, end, ref backwardPending, backwardPending, linkBased, directed, IsPlainCost(options), optimize, true, limit, false, null);
                }
            }
            if (best.Success)
            {
                path.Clear();
                path.AddRange(best.Nodes);
            }
        }

        /// <summary>
        /// Quick check that ignores direction and turns: deleted or disabled links fail, and any
        /// other link passes unless its road type is banned for these options.
        /// </summary>
        public bool IsLinkUsable(RouteOptions options, int link)
        {
            network.LockHandle.EnterReadLock();
            try
            {
                if (network.Links[link].LinkStatus == LinkState.Deleted || network.Links[link].LinkStatus == LinkState.Disabled)
                {
                    return false;
                }
                Prepare(options, true);
                if (prohibitedRoadTypes != null)
                {
                    return !prohibitedRoadTypes[(int)network.LinkRoadTypes[link]];
                }
                return true;
            }
            finally
            {
                network.LockHandle.ExitReadLock();
            }
        }

        /// <summary>
        /// Public form of CheckTransition for a forward move, with options freshly prepared and the
        /// link looked up between via and to.
        /// </summary>
        public SearchStage GetTransitionStage(RouteOptions options, int from, int via, int to)
        {
            network.LockHandle.EnterReadLock();
            try
            {
                Prepare(options, true);
                return CheckTransition(options, from, via, to, network.FindLinkBetween(via, to), false);
            }
            finally
            {
                network.LockHandle.ExitReadLock();
            }
        }

        /// <summary>
        /// Resolves the node triple around one end of a link through GetLinkEnds and checks it like
        /// any other move.
        /// </summary>
        internal SearchStage CheckLinkAtEnd(RouteOptions options, int neighbor, int link, bool fromEnd, bool reverse)
        {
            int from, via, to;
            network.GetLinkEnds(neighbor, link, fromEnd, out from, out via, out to);
            return CheckTransition(options, from, via, to, link, reverse);
        }

        /// <summary>
        /// Decides whether moving from via to to along link, after arriving from from, is allowed,
        /// returning the first failing stage. Checks run in order: the target node's status, the
        /// link's state (a road modification may override it), a result handler's block, closed
        /// states, road type bans, one-way direction and finally turn bans. With reverse set the
        /// move belongs to the search from the end and is judged in travel order.
        /// </summary>
        internal SearchStage CheckTransition(RouteOptions options, int from, int via, int to, int link, bool reverse)
        {
            if (!prepared)
            {
                Prepare(options, false);
            }
            // Only nodes with status 0 or Edge can be entered; Edge nodes are the ones KeepLoaded
            // loads around.
            if (network.Nodes[to].NodeStatus != 0 && network.Nodes[to].NodeStatus != NodeState.Edge)
            {
                return SearchStage.NodeUnavailable;
            }
            LinkState state = network.Links[link].LinkStatus;
            if (options.RoadModifications != null && options.RoadModifications.ContainsId(link))
            {
                state = options.RoadModifications.FindById(link).GetState();
            }
            // A result handler can block a link through the reused argument; cost 0 is passed
            // since no price is known yet.
            if (options.ResultHandler != null)
            {
                if (resultArgs == null)
                {
                    resultArgs = new RouteResult();
                }
                resultArgs.Prepare(owner, from == NoNode ? -1 : network.FindLinkBetween(from, via), via, link, 0d);
                options.ResultHandler(resultArgs);
                if (resultArgs.IsBlocked())
                {
                    return SearchStage.LinkClosed;
                }
            }
            if (state == LinkState.Deleted || state == LinkState.Disabled || state == LinkState.NonExistant)
            {
                return SearchStage.LinkClosed;
            }
            // A move that starts or ends where it turns is a caller error, not a closed road.
            if (from == via || via == to)
            {
                throw new InvalidOperationRouteException(StringTable.GetEntry831());
            }
            if (prohibitedRoadTypes != null && prohibitedRoadTypes[(int)network.LinkRoadTypes[link]])
            {
                return SearchStage.ForbiddenRoadType;
            }
            // With GetLogSearch on, the two one-way directions are swapped before the direction
            // test.
            if (options.GetLogSearch())
            {
                if (state == LinkState.OneWayFromTo)
                {
                    state = LinkState.OneWayToFrom;
                }
                else if (state == LinkState.OneWayToFrom)
                {
                    state = LinkState.OneWayFromTo;
                }
            }
            // With GetOptimized on, one-way links may be used in either direction.
            bool oneWayAllowed = options.GetOptimized() && (state == LinkState.OneWayFromTo || state == LinkState.OneWayToFrom);
            // Travel runs From to To when via is the From node of a forward move or the To node of
            // a backward move; that needs state 0 or OneWayFromTo, the opposite direction needs
            // TwoWay or OneWayToFrom. Example: a forward move leaving the To node of a
            // OneWayFromTo link gives WrongWay.
            if ((network.Links[link].FromNode == via) == reverse)
            {
                if (state != LinkState.TwoWay && state != LinkState.OneWayToFrom && !oneWayAllowed)
                {
                    return SearchStage.WrongWay;
                }
            }
            else
            {
                if (state != 0 && state != LinkState.OneWayFromTo && !oneWayAllowed)
                {
                    return SearchStage.WrongWay;
                }
            }
            // Turn bans need both neighbours. A forward move reads the bans for the turn from from
            // through via; a backward move reads them from the low or high end of link depending
            // on which end via is. The turn type is computed only when some ban is set, in travel
            // order for backward moves.
            if (options.GetAllowUturns() && network.HasExtraFlags && from != NoNode && to != NoNode)
            {
                DistanceCalculator.TurnType turn = DistanceCalculator.TurnType.None;
                bool noLeft, noRight, noUTurn, noStraight;
                if (reverse)
                {
                    if (network.Links[link].FromNode == via)
                    {
                        network.GetLowFlags(link, out noLeft, out noRight, out noUTurn, out noStraight);
                    }
                    else
                    {
                        network.GetHighFlags(link, out noLeft, out noRight, out noUTurn, out noStraight);
                    }
                    if (noLeft | noRight | noUTurn | noStraight)
                    {
                        turn = network.DistanceGrid.GetTurnTypeAtNode(network, to, via, from);
                    }
                }
                else
                {
                    network.GetLinkFlags(from, via, out noLeft, out noRight, out noUTurn, out noStraight);
                    if (noLeft | noRight | noUTurn | noStraight)
                    {
                        turn = network.DistanceGrid.GetTurnTypeAtNode(network, from, via, to);
                    }
                }
                if (turn != DistanceCalculator.TurnType.None)
                {
                    if (noLeft && (turn == DistanceCalculator.TurnType.Left || turn == DistanceCalculator.TurnType.SharpLeft || turn == DistanceCalculator.TurnType.SlightLeft))
                    {
                        return SearchStage.ForbiddenTurn;
                    }
                    if (noRight && (turn == DistanceCalculator.TurnType.Right || turn == DistanceCalculator.TurnType.SlightRight || turn == DistanceCalculator.TurnType.SharpRight))
                    {
                        return SearchStage.ForbiddenTurn;
                    }
                    if (noUTurn && turn == DistanceCalculator.TurnType.UTurn)
                    {
                        return SearchStage.ForbiddenTurn;
                    }
                    if (noStraight && turn == DistanceCalculator.TurnType.Straight)
                    {
                        return SearchStage.ForbiddenTurn;
                    }
                }
            }
            return SearchStage.Passable;
        }

        /// <summary>
        /// Alternates the two sides, each turn stepping up to StepBatch entries of the side with
        /// fewer pending entries, ties going forward. Example: 40 forward against 55 backward runs
        /// the forward side. If a side empties before any meeting, no path exists and null is
        /// returned; after the first meeting FinishBidirectional drains the rest for a cheaper one.
        /// </summary>
        private SearchResult SearchBidirectional(RouteOptions options, int ownerThread, int start, int end, bool linkBased, bool optimize, double limit, string message)
        {
            int nodeCount = network.NodeCount;
            int progressCounter = 0;
            int steps = StepBatch;
            bool plain = IsPlainCost(options);
            bool found = false;
            bool directed = IsDirected(options);
            SearchResult result = new SearchResult();
            int forwardPending = activeForward.Count;
            int backwardPending = activeBackward.Count;
            while ((forwardPending > 0 || backwardPending > 0) && !found)
            {
                if (forwardPending > 0 && (forwardPending <= backwardPending || backwardPending == 0))
                {
                    found = Step(options, ownerThread, result, start, end, ref forwardPending, steps, linkBased, directed, plain, optimize, false, limit, true, message);
                }
                if (forwardPending == 0 && !found)
                {
                    return null;
                }
                if (backwardPending > 0 && (backwardPending < forwardPending || forwardPending == 0) && !found)
                {
                    found = Step(options, ownerThread, result, start, end, ref backwardPending, steps, linkBased, directed, plain, optimize, true, limit, true, message);
                }
                if (backwardPending == 0 && !found)
                {
                    return null;
                }
                if (progress != null)
                {
                    // Each loop adds 200, so a progress event fires every 51 loops.
                    progressCounter += 200;
                    if (progressCounter > 10000)
                    {
                        progress.RaiseEvent(owner, message, (double)expandedCount / nodeCount, false, null);
                        progressCounter = 0;
                    }
                }
            }
            FinishBidirectional(options, ownerThread, result, start, end, plain, limit, options.GetOptimizeRoute(), linkBased);
            if (!found)
            {
                return null;
            }
            return result;
        }

        /// <summary>
        /// Runs one side for up to steps entries with the search kind the options call for. The
        /// backward side swaps roles: its own table and queue come first, and end, not start, is
        /// its origin.
        /// </summary>
        private bool Step(RouteOptions options, int ownerThread, SearchResult result, int start, int end, ref int pending, int steps, bool linkBased, bool directed, bool plain, bool optimize, bool backward, double limit, bool expand, string message)
        {
            if (backward)
            {
                if (linkBased)
                {
                    if (directed)
                    {
                        return SearchLinksDirected(options, ownerThread, result, backwardQueue, backwardTable, forwardTable, ref pending, steps, true, end, start, plain, limit, message, expand);
                    }
                    return SearchLinks(options, ownerThread, result, backwardQueue, backwardTable, forwardTable, ref pending, steps, true, end, start, plain, limit, message, expand);
                }
                if (optimize)
                {
                    return SearchNodesRecorded(options, ownerThread, result, backwardQueue, backwardTable, forwardTable, ref pending, steps, true, end, start, plain, limit, message, expand);
                }
                return SearchNodes(options, ownerThread, result, backwardNodeQueue, backwardTable, ref pending, steps, true, end, start, plain, limit, message, expand);
            }
            if (linkBased)
            {
                if (directed)
                {
                    return SearchLinksDirected(options, ownerThread, result, forwardQueue, forwardTable, backwardTable, ref pending, steps, false, start, end, plain, limit, message, expand);
                }
                return SearchLinks(options, ownerThread, result, forwardQueue, forwardTable, backwardTable, ref pending, steps, false, start, end, plain, limit, message, expand);
            }
            if (optimize)
            {
                return SearchNodesRecorded(options, ownerThread, result, forwardQueue, forwardTable, backwardTable, ref pending, steps, false, start, end, plain, limit, message, expand);
            }
            return SearchNodes(options, ownerThread, result, forwardNodeQueue, forwardTable, ref pending, steps, false, start, end, plain, limit, message, expand);
        }

        /// <summary>
        /// Asks the segment calculator for the full start-to-end path through node and its cost,
        /// and keeps it when it is valid and beats the stored result by more than Epsilon. Returns
        /// true only when the result improved. The lock serialises calls from the two parallel
        /// sides.
        /// </summary>
        private bool MeetAtNode(RouteOptions options, SearchResult result, int start, int end, int node, bool backward, double meetCost)
        {
            lock (this)
            {
                bool valid;
                Tracker<int> nodes = new Tracker<int>();
                double total = segmentCalculator.WalkCost(options, start, end, node, nodes, out valid);
                if (valid)
                {
                    if (!result.Success || result.Cost - total > Epsilon)
                    {
                        result.Cost = total;
                        result.MeetCost = meetCost;
                        result.LinkBased = false;
                        result.Success = true;
                        result.Nodes = nodes;
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Link form of MeetAtNode: the path runs through link, entered along or against its
        /// direction, with directed tables when directed is set.
        /// </summary>
        private bool MeetAtLink(RouteOptions options, SearchResult result, int start, int end, int link, bool alongLink, bool backward, double meetCost, bool directed)
        {
            bool valid = true;
            Tracker<int> nodes = new Tracker<int>();
            double total = segmentCalculator.ComputeCostTracked(options, start, end, link, alongLink, backward, directed, nodes, out valid);
            if (valid)
            {
                if (!result.Success || result.Cost - total > Epsilon)
                {
                    result.Cost = total;
                    result.MeetCost = meetCost;
                    result.LinkBased = true;
                    result.Success = true;
                    result.Nodes = nodes;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Loads the area around an Edge node under the graph's write lock. The generation counter
        /// is raised meanwhile, so searches on other threads see in KeepLoaded that a load is under
        /// way and yield their read locks. The first call records the size of loader cell (0,0) and
        /// sets margins to a tenth of it; example: cells 50 wide load from x − 5 to x + 5. Returns
        /// whether the node count changed.
        /// </summary>
        private bool LoadCellIfNeeded(int ownerThread, int node, bool linkBased)
        {
            int nodeCount = network.NodeCount;
            lock (network)
            {
                network.SetGeneration(network.GetGeneration() + 1);
            }
            network.LockHandle.EnterWriteLock(true);
            try
            {
                if (network.Nodes[node].NodeStatus == NodeState.Edge)
                {
                    if (cellWidth == -1d)
                    {
                        DynamicLoaderCell cell = network.GetLoaderCell(0, 0);
                        cellWidth = cell.XMax - cell.XMin;
                        cellHeight = cell.YMax - cell.YMin;
                        loadMarginX = cellWidth / 10d;
                        loadMarginY = cellHeight / 10d;
                    }
                    double x = network.NodeX[node];
                    double y = network.NodeY[node];
                    if (x < network.Bounds.MinX || x > network.Bounds.MaxX || y < network.Bounds.MinY || y > network.Bounds.MaxY)
                    {
                        // A node outside the graph bounds cannot be loaded around, so this throws.
                        throw new InvalidOperationRouteException(StringTable.GetEntry832());
                    }
                    network.LoadRegion(x - loadMarginX, y - loadMarginY, x + loadMarginX, y + loadMarginY, false);
                    // New nodes need larger tables, which are grown while the write lock is still
                    // held.
                    if (network.NodeCount != nodeCount)
                    {
                        ResizeTables(linkBased);
                    }
                }
            }
            finally
            {
                lock (network)
                {
                    network.SetGeneration(network.GetGeneration() - 1);
                }
                network.LockHandle.ExitWriteLock();
            }
            return network.NodeCount != nodeCount;
        }

        /// <summary>
        /// Lets waiting writers in by dropping and retaking all read locks; returns whether the
        /// graph gained nodes meanwhile.
        /// </summary>
        private bool YieldToWriters(int ownerThread)
        {
            int nodeCount = network.NodeCount;
            network.LockHandle.WakeOnlyAppend = true;
            network.LockHandle.ExitAllReadLocks();
            network.LockHandle.ReEnterAllReadLocks();
            network.LockHandle.WakeOnlyAppend = false;
            return network.NodeCount != nodeCount;
        }

        /// <summary>
        /// Grows the segment calculator and each table in use to the graph's link or node capacity;
        /// tables already big enough or without a mode are left as they are.
        /// </summary>
        private void ResizeTables(bool linkBased)
        {
            int capacity = linkBased ? network.LinkCapacity : network.NodeCapacity;
            if (segmentCalculator != null)
            {
                segmentCalculator.Reset(capacity);
            }
            if (forwardTable != null && forwardTable.Mode != LinkTable.TableMode.None && forwardTable.Capacity < capacity)
            {
                forwardTable.Grow(capacity);
            }
            if (backwardTable != null && backwardTable.Mode != LinkTable.TableMode.None && backwardTable.Capacity < capacity)
            {
                backwardTable.Grow(capacity);
            }
        }

        /// <summary>
        /// Called for each dequeued node: yields while a load is under way and writers wait, loads
        /// around Edge nodes, and grows the tables when the node count moved. Returns true in that
        /// case so the caller re-reads its cached array references, which may now point at replaced
        /// arrays. With synchronize set the resize runs under lock(this).
        /// </summary>
        private bool KeepLoaded(int ownerThread, int node, bool linkBased, bool synchronize, ref int nodeCount)
        {
            if (network.GetGeneration() > 0 && network.LockHandle.WaitingWriteCount > 0)
            {
                YieldToWriters(ownerThread);
            }
            if (network.Nodes[node].NodeStatus == NodeState.Edge)
            {
                LoadCellIfNeeded(ownerThread, node, linkBased);
            }
            if (nodeCount == network.NodeCount)
            {
                return false;
            }
            if (synchronize)
            {
                lock (this)
                {
                    ResizeTables(linkBased);
                }
            }
            else
            {
                ResizeTables(linkBased);
            }
            nodeCount = network.NodeCount;
            return true;
        }

        /// <summary>
        /// One side of the two-sided node search with a key-only queue. Cost and state live in this
        /// side's signed cost array; a dequeued node that is already positive is a stale duplicate
        /// and is skipped. Reaching the target, or a node the other side has settled, offers a
        /// meeting to MeetAtNode. Returns true when a meeting improved the result.
        /// </summary>
        private bool SearchNodes(RouteOptions options, int ownerThread, SearchResult result, KeyPriorityQueue queue, LinkTable table, ref int pending, int steps, bool backward, int origin, int target, bool plain, double limit, string message, bool expand)
        {
            int node, next, previous, slot, link, linkCount;
            int progressCounter = 0;
            double cost, known;
            int startNode = backward ? target : origin;
            int nodeCount = network.NodeCount;
            int endNode = backward ? origin : target;
            DynamicArray<int> parents = table.Parents;
            RoadGraph.LinkRecord[] links = network.Links;
            RoadGraph.NodeRecord[] nodes = network.Nodes;
            DynamicArray<double> costs = backward ? backwardCosts : forwardCosts;
            DynamicArray<double> otherCosts = backward ? forwardCosts : backwardCosts;
            bool dynamicLoading = network.HasDividedLoader;
            while (steps-- > 0 && pending > 0 && !stopSearch)
            {
                node = queue.Dequeue();
                pending--;
                if (dynamicLoading && KeepLoaded(ownerThread, node, false, options.GetIncludeGeometry(), ref nodeCount))
                {
                    parents = table.Parents;
                    links = network.Links;
                    nodes = network.Nodes;
                    costs = backward ? backwardCosts : forwardCosts;
                    otherCosts = backward ? forwardCosts : backwardCosts;
                }
                // The target ends this side at once, whether or not the meeting improves the
                // result.
                if (node == target)
                {
                    if (costs[node] < 0d)
                    {
                        costs[node] = -costs[node];
                    }
                    return MeetAtNode(options, result, startNode, endNode, node, backward, Math.Abs(costs[node]));
                }
                if (costs[node] > 0d)
                {
                    continue;
                }
                costs[node] = -costs[node];
                if (options.AssignHandler != null)
                {
                    options.AssignHandler(network.FindLinkBetween(parents[node], node), node, costs[node]);
                }
                // A node the other side has settled is a meeting point and is not expanded, so the
                // two trees do not grow through each other.
                if (otherCosts[node] > 0d)
                {
                    if (MeetAtNode(options, result, startNode, endNode, node, backward, Math.Abs(costs[node])))
                    {
                        return true;
                    }
                    continue;
                }
                expandedCount++;
                previous = parents[node];
                linkCount = nodes[node].Marker;
                for (slot = 0; slot < linkCount; slot++)
                {
                    link = LinkAt(nodes, node, slot, linkCount);
                    if (LanesMatch(links[link]))
                    {
                        next = links[link].FromNode == node ? links[link].ToNode : links[link].FromNode;
                        known = costs[next];
                        // A neighbour qualifies when it is not settled, is not this side's origin
                        // and the move passes CheckTransition.
                        if (known <= 0d && next != origin && CheckTransition(options, previous, node, next, link, backward) == SearchStage.Passable)
                        {
                            if (plain)
                            {
                                cost = costs[node] + PlainLinkCost(options, links[link]);
                            }
                            else
                            {
                                cost = costs[node] + GetLinkCost(options, previous, node, next, link, backward);
                            }
                            // The new cost wins when the neighbour is unreached or the cost beats
                            // its tentative one; example: stored −12 and new 10 give −10. Costs
                            // above the offset are dropped.
                            if ((known == 0d || cost < -known) && cost <= options.GetOffset())
                            {
                                parents[next] = node;
                                // A dead end with one link that is not an Edge node has nothing to
                                // expand, so it is settled at once instead of queued.
                                if (nodes[next].Marker == 1 && nodes[next].NodeStatus != NodeState.Edge)
                                {
                                    costs[next] = cost;
                                    if (next == target)
                                    {
                                        return MeetAtNode(options, result, startNode, endNode, next, backward, cost);
                                    }
                                }
                                else
                                {
                                    costs[next] = -cost;
                                    // With expansion off, as in FinishBidirectional, tentative
                                    // costs still improve but nothing new is queued.
                                    if (expand)
                                    {
                                        if (useHeuristic)
                                        {
                                            // Only the queue priority includes the estimate; the
                                            // cost array keeps the plain cost.
                                            cost += EstimateBidirectional(next, origin, target);
                                        }
                                        queue.Enqueue(next, cost);
                                        pending++;
                                    }
                                }
                            }
                        }
                    }
                }
                // Every 10001 expansions a progress event reports expanded nodes over the cost
                // array length.
                if (message != null && progress != null)
                {
                    progressCounter++;
                    if (progressCounter > 10000)
                    {
                        progress.RaiseEvent(owner, message, (double)expandedCount / costs.Length, false, null);
                        progressCounter = 0;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Node search with a record queue: each entry carries its parent and cost, so a node may
        /// be queued several times and is settled by its first, cheapest dequeue, which writes its
        /// parent. A parent at or above 0 marks an earlier settlement. Any value other than
        /// Unvisited in the other side's table means that side has reached or seeded the node.
        /// </summary>
        private bool SearchNodesRecorded(RouteOptions options, int ownerThread, SearchResult result, RecordPriorityQueue queue, LinkTable table, LinkTable otherTable, ref int pending, int steps, bool backward, int origin, int target, bool plain, double limit, string message, bool expand)
        {
            int node, next, link, previous, slot, linkCount;
            int progressCounter = 0;
            int nodeCount = network.NodeCount;
            double cost, current;
            int startNode = backward ? target : origin;
            int endNode = backward ? origin : target;
            RoadGraph.LinkRecord[] links = network.Links;
            RoadGraph.NodeRecord[] nodes = network.Nodes;
            DynamicArray<int> parents = table.Parents;
            DynamicArray<int> otherParents = otherTable.Parents;
            bool dynamicLoading = network.HasDividedLoader;
            while (steps-- > 0 && pending > 0 && !stopSearch)
            {
                node = queue.Dequeue(out current, out previous);
                pending--;
                if (dynamicLoading && KeepLoaded(ownerThread, node, false, options.GetIncludeGeometry(), ref nodeCount))
                {
                    parents = table.Parents;
                    otherParents = otherTable.Parents;
                    links = network.Links;
                    nodes = network.Nodes;
                }
                // Already settled through an earlier, cheaper entry; this one is stale.
                if (parents[node] >= 0)
                {
                    continue;
                }
                expandedCount++;
                parents[node] = previous;
                if (options.AssignHandler != null)
                {
                    options.AssignHandler(network.FindLinkBetween(previous, node), node, current);
                }
                if (node == target)
                {
                    return MeetAtNode(options, result, startNode, endNode, node, backward, current);
                }
                // The other side has reached this node, so it is a meeting candidate and is not
                // expanded further.
                if (otherParents[node] != Unvisited)
                {
                    if (MeetAtNode(options, result, startNode, endNode, node, backward, current))
                    {
                        return true;
                    }
                    continue;
                }
                expandedCount++;
                linkCount = nodes[node].Marker;
                for (slot = 0; slot < linkCount; slot++)
                {
                    link = LinkAt(nodes, node, slot, linkCount);
                    if (LanesMatch(links[link]))
                    {
                        next = links[link].FromNode == node ? links[link].ToNode : links[link].FromNode;
                        // Only neighbours still Unvisited on this side are queued; since parents
                        // are written at settlement, several entries for one node can coexist in
                        // the queue.
                        if (parents[next] == Unvisited && CheckTransition(options, previous, node, next, link, backward) == SearchStage.Passable)
                        {
                            if (plain)
                            {
                                cost = current + PlainLinkCost(options, links[link]);
                            }
                            else
                            {
                                cost = current + GetLinkCost(options, previous, node, next, link, backward);
                            }
                            // Entries at or below the offset are queued only while expansion is
                            // on.
                            if (cost <= options.GetOffset() && expand)
                            {
                                if (useHeuristic)
                                {
                                    queue.Enqueue(next, node, cost + EstimateBidirectional(next, origin, target), cost);
                                }
                                else
                                {
                                    queue.Enqueue(next, node, cost, cost);
                                }
                                pending++;
                            }
                        }
                    }
                }
                if (message != null && progress != null)
                {
                    progressCounter++;
                    if (progressCounter > 10000)
                    {
                        progress.RaiseEvent(owner, message, (double)expandedCount / network.NodeCount, false, null);
                        progressCounter = 0;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Undirected link-based side: queue entries are links, and the parent field holds both the
        /// previous link and the direction of entry. A value at or above 0 means the link was
        /// entered at its From node from that link; −(p + 1) means it was entered at its To node
        /// from link p. Example: from link 7 against the direction the entry holds −8, decoded back
        /// to 7. Roots carry NoNode and take their direction from which end is the origin.
        /// </summary>
        private bool SearchLinks(RouteOptions options, int ownerThread, SearchResult result, RecordPriorityQueue queue, LinkTable table, LinkTable otherTable, ref int pending, int steps, bool backward, int origin, int target, bool plain, double limit, string message, bool expand)
        {
            int next, tail, slot, link, head, linkCount, currentLink, parent;
            int progressCounter = 0;
            int nodeCount = network.NodeCount;
            double newCost, cost;
            int startNode = backward ? target : origin;
            int endNode = backward ? origin : target;
            bool alongLink;
            bool dynamicLoading = network.HasDividedLoader;
            RoadGraph.LinkRecord[] links = network.Links;
            RoadGraph.NodeRecord[] nodes = network.Nodes;
            while (pending > 0 && steps-- > 0 && !stopSearch)
            {
                currentLink = queue.Dequeue(out cost, out parent);
                pending--;
                if (parent == NoNode)
                {
                    if (links[currentLink].FromNode == origin)
                    {
                        alongLink = true;
                        head = links[currentLink].ToNode;
                    }
                    else
                    {
                        alongLink = false;
                        head = links[currentLink].FromNode;
                    }
                    tail = origin;
                }
                else
                {
                    if (parent >= 0)
                    {
                        alongLink = true;
                        head = links[currentLink].ToNode;
                        tail = links[currentLink].FromNode;
                    }
                    else
                    {
                        alongLink = false;
                        head = links[currentLink].FromNode;
                        tail = links[currentLink].ToNode;
                        parent = -parent - 1;
                    }
                    // Entries that TryVisit rejects are skipped; root links never pass through it.
                    if (!table.TryVisit(currentLink, parent))
                    {
                        continue;
                    }
                }
                if (dynamicLoading && KeepLoaded(ownerThread, head, true, options.GetIncludeGeometry(), ref nodeCount))
                {
                    links = network.Links;
                    nodes = network.Nodes;
                }
                expandedCount++;
                // The change handler sees each accepted link with its parent and cost.
                if (options.ChangeHandler != null)
                {
                    options.ChangeHandler(parent, currentLink, cost);
                }
                // Reaching the target node ends this side with a meeting on this link.
                if (head == target)
                {
                    return MeetAtLink(options, result, startNode, endNode, currentLink, alongLink, backward, cost, false);
                }
                // The other side has reached this link, so it is a meeting candidate and is not
                // expanded.
                if (otherTable.GetParent(currentLink) != Unvisited)
                {
                    if (MeetAtLink(options, result, startNode, endNode, currentLink, alongLink, backward, cost, false))
                    {
                        return true;
                    }
                    continue;
                }
                linkCount = nodes[head].Marker;
                for (slot = 0; slot < linkCount; slot++)
                {
                    link = LinkAt(nodes, head, slot, linkCount);
                    // The link just used is skipped, so no move reverses along it.
                    if (link != currentLink && LanesMatch(links[link]))
                    {
                        if (links[link].ToNode == head)
                        {
                            next = links[link].FromNode;
                            alongLink = false;
                        }
                        else
                        {
                            next = links[link].ToNode;
                            alongLink = true;
                        }
                        // The turn check uses tail, head and next, so turn costs and bans apply
                        // across the two links.
                        if (table.GetParent(link) == Unvisited && CheckTransition(options, tail, head, next, link, backward) == SearchStage.Passable)
                        {
                            if (plain)
                            {
                                newCost = cost + PlainLinkCost(options, links[link]);
                            }
                            else
                            {
                                newCost = cost + GetLinkCost(options, tail, head, next, link, backward);
                            }
                            // Neighbours are queued only while their cost stays below the offset
                            // and expansion is on.
                            if (newCost < options.GetOffset() && expand)
                            {
                                pending++;
                                if (useHeuristic)
                                {
                                    queue.Enqueue(link, alongLink ? currentLink : -(currentLink + 1), newCost + EstimateBidirectional(next, origin, target), newCost);
                                }
                                else
                                {
                                    queue.Enqueue(link, alongLink ? currentLink : -(currentLink + 1), newCost, newCost);
                                }
                            }
                        }
                    }
                }
                // Every 10001 accepted links a progress event reports expanded links over twice
                // the link count, one per direction.
                progressCounter++;
                if (progressCounter > 10000)
                {
                    if (progress != null)
                    {
                        progress.RaiseEvent(owner, message, (double)expandedCount / (network.LinkCount * 2), false, null);
                    }
                    progressCounter = 0;
                }
            }
            return false;
        }

        /// <summary>
        /// Directed link side: a link may be taken once in each direction, tracked per direction by
        /// the table. The parent field stores the slot of the previous link at the entry node, plus
        /// 100 when the new link is entered at its From node; example: slot 2 entered along gives
        /// 102, decoded to slot 2 along. Slot numbers must stay below 100 for this split to hold.
        /// </summary>
        private bool SearchLinksDirected(RouteOptions options, int ownerThread, SearchResult result, RecordPriorityQueue queue, LinkTable table, LinkTable otherTable, ref int pending, int steps, bool backward, int origin, int target, bool plain, double limit, string message, bool expand)
        {
            int next, tail, slot, link, head, linkCount, currentLink, parent;
            int progressCounter = 0;
            int incomingSlot = -1;
            int nodeCount = network.NodeCount;
            double newCost, cost;
            int startNode = backward ? target : origin;
            int endNode = backward ? origin : target;
            bool alongLink;
            bool dynamicLoading = network.HasDividedLoader;
            RoadGraph.LinkRecord[] links = network.Links;
            RoadGraph.NodeRecord[] nodes = network.Nodes;
            while (pending > 0 && steps-- > 0 && !stopSearch)
            {
                currentLink = queue.Dequeue(out cost, out parent);
                pending--;
                if (parent == NoNode)
                {
                    if (links[currentLink].FromNode == origin)
                    {
                        alongLink = true;
                        head = links[currentLink].ToNode;
                    }
                    else
                    {
                        alongLink = false;
                        head = links[currentLink].FromNode;
                    }
                    tail = origin;
                }
                else
                {
                    if (parent >= 100)
                    {
                        alongLink = true;
                        head = links[currentLink].ToNode;
                        tail = links[currentLink].FromNode;
                        parent -= 100;
                    }
                    else
                    {
                        alongLink = false;
                        head = links[currentLink].FromNode;
                        tail = links[currentLink].ToNode;
                    }
                    if (!table.TryVisitDirected(currentLink, parent, alongLink))
                    {
                        continue;
                    }
                }
                if (dynamicLoading && KeepLoaded(ownerThread, head, true, options.GetIncludeGeometry(), ref nodeCount))
                {
                    links = network.Links;
                    nodes = network.Nodes;
                }
                expandedCount++;
                if (options.ChangeHandler != null)
                {
                    options.ChangeHandler(parent, currentLink, cost);
                }
                if (head == target)
                {
                    return MeetAtLink(options, result, startNode, endNode, currentLink, alongLink, backward, cost, true);
                }
                // A meeting when the other table no longer reports this link open in the opposite
                // direction, which is the same travel direction for a side searching backward.
                if (!otherTable.IsOpen(currentLink, !alongLink))
                {
                    if (MeetAtLink(options, result, startNode, endNode, currentLink, alongLink, backward, cost, true))
                    {
                        return true;
                    }
                    continue;
                }
                incomingSlot = -1;
                linkCount = nodes[head].Marker;
                for (slot = 0; slot < linkCount; slot++)
                {
                    link = LinkAt(nodes, head, slot, linkCount);
                    // The slot of the incoming link is noted on the way, saving a lookup when a
                    // neighbour is queued.
                    if (link == currentLink)
                    {
                        incomingSlot = slot;
                    }
                    // Round trips allow turning back onto the incoming link; otherwise it is
                    // skipped.
                    if ((options.GetRoundTrip() || link != currentLink) && LanesMatch(links[link]))
                    {
                        if (links[link].ToNode == head)
                        {
                            next = links[link].FromNode;
                            alongLink = false;
                        }
                        else
                        {
                            next = links[link].ToNode;
                            alongLink = true;
                        }
                        if (table.IsOpen(link, alongLink) && CheckTransition(options, tail, head, next, link, backward) == SearchStage.Passable)
                        {
                            if (plain)
                            {
                                newCost = cost + PlainLinkCost(options, links[link]);
                            }
                            else
                            {
                                newCost = cost + GetLinkCost(options, tail, head, next, link, backward);
                            }
                            if (newCost < options.GetOffset() && expand)
                            {
                                // If the incoming link was not met before the current slot, its
                                // slot at head is looked up now.
                                if (incomingSlot == -1)
                                {
                                    incomingSlot = network.GetLinkSlot(head, currentLink);
                                }
                                pending++;
                                if (useHeuristic)
                                {
                                    queue.Enqueue(link, alongLink ? incomingSlot + 100 : incomingSlot, newCost + EstimateBidirectional(next, origin, target), newCost);
                                }
                                else
                                {
                                    queue.Enqueue(link, alongLink ? incomingSlot + 100 : incomingSlot, newCost, newCost);
                                }
                            }
                        }
                    }
                }
                progressCounter++;
                if (progressCounter > 10000)
                {
                    if (progress != null)
                    {
                        progress.RaiseEvent(owner, message, (double)expandedCount / (network.LinkCount * 2), false, null);
                    }
                    progressCounter = 0;
                }
            }
            return false;
        }

        /// <summary>
        /// For handlers during a forward-only link search: returns the recorded parent of link. The
        /// node link shares with otherLink picks the table: if it is link's From node the backward
        /// table is read, otherwise the forward one. Returns -1 when no search is active or tables
        /// are null; two-sided or node-based options throw.
        /// </summary>
        public int GetLinkParent(RouteOptions options, int link, int otherLink)
        {
            if (!searchActive || backwardTable == null || forwardTable == null)
            {
                return -1;
            }
            if (!options.GetAllowUnpaved())
            {
                throw new InvalidOperationRouteException(StringTable.GetEntry833());
            }
            if (IsLinkBased(options))
            {
                int shared;
                if (network.Links[link].FromNode == network.Links[otherLink].FromNode || network.Links[link].FromNode == network.Links[otherLink].ToNode)
                {
                    shared = network.Links[link].FromNode;
                }
                else if (network.Links[link].ToNode == network.Links[otherLink].FromNode || network.Links[link].ToNode == network.Links[otherLink].ToNode)
                {
                    shared = network.Links[link].ToNode;
                }
                else
                {
                    throw new InvalidOperationRouteException(StringTable.GetEntry834());
                }
                if (shared == network.Links[link].FromNode)
                {
                    return backwardTable.GetParent(link);
                }
                return forwardTable.GetParent(link);
            }
            throw new InvalidOperationRouteException(StringTable.GetEntry835());
        }

        /// <summary>
        /// For handlers during a forward-only node search: returns the parent recorded for node, or
        /// -1 when no search is active; two-sided or link-based options throw.
        /// </summary>
        public int GetNodeParent(RouteOptions options, int node)
        {
            if (!searchActive || forwardTable == null)
            {
                return -1;
            }
            if (!options.GetAllowUnpaved())
            {
                throw new InvalidOperationRouteException(StringTable.GetEntry836());
            }
            if (IsLinkBased(options))
            {
                throw new InvalidOperationRouteException(StringTable.GetEntry837());
            }
            return forwardTable.GetParent(node);
        }

        /// <summary>
        /// Forward-only node search with the record queue, used when GetAllowUnpaved is set. A node
        /// is settled by its first dequeue, when its parent is written, and the search ends once
        /// end is settled. The path is rebuilt by following parents from end back to the NoNode
        /// root and reversing. Returns the cost, or -1 when the queue empties first.
        /// </summary>
        private double SearchNodesForward(RouteOptions options, int ownerThread, int start, int end, double heuristic, string message)
        {
            int next, previous, slot, link, node, linkCount;
            int progressCounter = 0;
            int nodeCount = network.NodeCount2;
            double newCost, cost;
            bool dynamicLoading = network.HasDividedLoader;
            int pending = forwardQueue.Count;
            while (pending > 0)
            {
                node = forwardQueue.Dequeue(out cost, out previous);
                pending--;
                if (dynamicLoading)
                {
                    // The result of KeepLoaded is not needed here, since this loop reads
                    // network.Nodes and network.Links afresh at each use.
                    KeepLoaded(ownerThread, node, false, false, ref nodeCount);
                }
                if (options.AssignHandler != null)
                {
                    options.AssignHandler(network.FindLinkBetween(previous, node), node, cost);
                }
                // A parent at or above 0 means the node was settled through a cheaper entry.
                if (forwardTable.GetParent(node) >= 0)
                {
                    continue;
                }
                expandedCount++;
                forwardTable.SetParent(node, previous);
                if (node == end)
                {
                    int step = node;
                    path.Clear();
                    while (step != NoNode)
                    {
                        path.Add(step);
                        step = forwardTable.GetParent(step);
                    }
                    path.Reverse();
                    return cost;
                }
                for (linkCount = network.Nodes[node].Marker, slot = 0; slot < linkCount; slot++)
                {
                    link = network.GetNodeLinkId(node, slot);
                    next = network.Links[link].ToNode == node ? network.Links[link].FromNode : network.Links[link].ToNode;
                    // Only neighbours still Unvisited are queued; the start, whose parent is
                    // NoNode, is not queued again.
                    if (forwardTable.GetParent(next) == Unvisited && CheckTransition(options, previous, node, next, link, false) == SearchStage.Passable)
                    {
                        newCost = cost + GetLinkCost(options, previous, node, next, link, false);
                        if (newCost < options.GetOffset())
                        {
                            if (useHeuristic)
                            {
                                forwardQueue.Enqueue(next, node, newCost + EstimateDirect(next, end), newCost);
                            }
                            else
                            {
                                forwardQueue.Enqueue(next, node, newCost, newCost);
                            }
                            pending++;
                        }
                    }
                }
                progressCounter++;
                if (progressCounter > 10000)
                {
                    if (progress != null)
                    {
                        progress.RaiseEvent(owner, message, (double)expandedCount / network.NodeCount, false, null);
                    }
                    progressCounter = 0;
                }
            }
            return -1d;
        }

        /// <summary>
        /// Forward-only link search: links entered at their From node keep their parents in
        /// forwardTable, links entered at their To node in backwardTable, so each direction of a
        /// link is settled once. The parent field holds the previous link, as −(p + 1) when the new
        /// link is entered at its From node. On reaching end the path is rebuilt from the last link
        /// back through the two tables.
        /// </summary>
        private double SearchLinksForward(RouteOptions options, int ownerThread, int start, int end, double heuristic, string message)
        {
            int next;
            int tail = start;
            int slot, link, head, linkCount, currentLink, parent;
            int progressCounter = 0;
            int nodeCount = network.NodeCount;
            double newCost, cost;
            bool alongLink;
            bool dynamicLoading = network.HasDividedLoader;
            int pending = forwardQueue.Count;
            while (pending > 0)
            {
                currentLink = forwardQueue.Dequeue(out cost, out parent);
                pending--;
                // Root links record NoNode in the table for the direction in which they leave
                // start.
                if (parent == NoNode)
                {
                    tail = start;
                    if (network.Links[currentLink].FromNode == start)
                    {
                        head = network.Links[currentLink].ToNode;
                        forwardTable.SetParent(currentLink, parent);
                    }
                    else
                    {
                        head = network.Links[currentLink].FromNode;
                        backwardTable.SetParent(currentLink, parent);
                    }
                }
                else
                {
                    if (parent < 0)
                    {
                        alongLink = true;
                        parent = -parent - 1;
                    }
                    else
                    {
                        alongLink = false;
                    }
                    if (alongLink)
                    {
                        head = network.Links[currentLink].ToNode;
                        tail = network.Links[currentLink].FromNode;
                        if (!forwardTable.TryVisit(currentLink, parent))
                        {
                            continue;
                        }
                    }
                    else
                    {
                        head = network.Links[currentLink].FromNode;
                        tail = network.Links[currentLink].ToNode;
                        if (!backwardTable.TryVisit(currentLink, parent))
                        {
                            continue;
                        }
                    }
                }
                if (dynamicLoading)
                {
                    KeepLoaded(ownerThread, head, true, false, ref nodeCount);
                }
                expandedCount++;
                if (options.ChangeHandler != null)
                {
                    options.ChangeHandler(parent, currentLink, cost);
                }
                // Path rebuild: start with end and the far node of the last link, then at each
                // node choose the table by whether the node is the current link's From node, step
                // to the parent link and add its other end, until start. Example: for start, x,
                // end over links a and b, path collects end, x, start and is reversed.
                if (head == end)
                {
                    meetingLink = currentLink;
                    head = end == network.Links[currentLink].FromNode ? network.Links[currentLink].ToNode : network.Links[currentLink].FromNode;
                    path.Clear();
                    path.Add(end);
                    path.Add(head);
                    while (head != start)
                    {
                        if (head == network.Links[currentLink].FromNode)
                        {
                            currentLink = forwardTable.GetParent(currentLink);
                        }
                        else
                        {
                            currentLink = backwardTable.GetParent(currentLink);
                        }
                        head = head == network.Links[currentLink].FromNode ? network.Links[currentLink].ToNode : network.Links[currentLink].FromNode;
                        path.Add(head);
                    }
                    path.Reverse();
                    return cost;
                }
                // Each neighbouring link is skipped when the table for its direction of travel
                // already holds a parent.
                for (linkCount = network.Nodes[head].Marker, slot = 0; slot < linkCount; slot++)
                {
                    link = network.GetNodeLinkId(head, slot);
                    if (head == network.Links[link].FromNode)
                    {
                        next = network.Links[link].ToNode;
                        alongLink = true;
                        if (forwardTable.GetParent(link) != Unvisited)
                        {
                            continue;
                        }
                    }
                    else
                    {
                        next = network.Links[link].FromNode;
                        alongLink = false;
                        if (backwardTable.GetParent(link) != Unvisited)
                        {
                            continue;
                        }
                    }
                    // Round trips allow reusing the incoming link; otherwise it is skipped.
                    if ((options.GetRoundTrip() || link != currentLink) && CheckTransition(options, tail, head, next, link, false) == SearchStage.Passable)
                    {
                        newCost = cost + GetLinkCost(options, tail, head, next, link, false);
                        if (newCost < options.GetOffset())
                        {
                            pending++;
                            if (useHeuristic)
                            {
                                forwardQueue.Enqueue(link, alongLink ? -(currentLink + 1) : currentLink, newCost + EstimateDirect(next, end), newCost);
                            }
                            else
                            {
                                forwardQueue.Enqueue(link, alongLink ? -(currentLink + 1) : currentLink, newCost, newCost);
                            }
                        }
                    }
                }
                progressCounter++;
                if (progressCounter > 10000)
                {
                    if (progress != null)
                    {
                        progress.RaiseEvent(owner, message, (double)expandedCount / (network.LinkCount * 2), false, null);
                    }
                    progressCounter = 0;
                }
            }
            // No path: the queue emptied without reaching end.
            meetingLink = -1;
            return -1d;
        }

        /// <summary>
        /// Returns, per target, a pair with time in X and distance in Y from one source. One full
        /// expansion in the requested kind gives that kind's value directly; the other quantities
        /// are summed by walking predecessors back from the target and pricing each link again in
        /// Distance and Time mode. Example: in Time mode X is the matrix cost and Y the summed
        /// distance; in Cost mode both are summed. Returns null when the expansion returns null.
        /// </summary>
        public DynamicArray<Coordinate> GetDistanceAndTime(RouteOptions options, int ownerThread, int source, int[] targets, double limit, string startMessage, string endMessage, bool quick, int maxTargets)
        {
            if (options.GetRouteKind() != ComputeMode.Distance && options.GetRouteKind() != ComputeMode.Time && options.GetRouteKind() != ComputeMode.Cost)
            {
                throw new InvalidArgumentRouteException(StringTable.GetEntry838());
            }
            if (targets == null || targets.Length == 0)
            {
                throw new InvalidArgumentRouteException(StringTable.GetEntry839());
            }
            // Works on a clone, since the route kind is switched during the walk below.
            options = options.Clone();
            ComputeMode kind = options.GetRouteKind();
            // The walk below reads the predecessors of a full expansion, which the cached and the
            // quick paths of ComputeMatrix do not fill, so both are bypassed here.
            RouteResultCache cache = routeCache;
            routeCache = null;
            DynamicArray<double> costs;
            try
            {
                costs = ComputeMatrix(options, ownerThread, new int[] { source }, targets, limit, startMessage, endMessage, false, maxTargets);
            }
            finally
            {
                routeCache = cache;
            }
            if (costs == null)
            {
                return null;
            }
            DynamicArray<Coordinate> result = new DynamicArray<Coordinate>(targets.Length);
            options.SetRouteKind(ComputeMode.Distance);
            for (int t = 0; t < targets.Length; t++)
            {
                int node = targets[t];
                int next = -1;
                double distance = 0d;
                double time = 0d;
                // Targets with matrix cost -1 (unreached) or 0 (at the source) are not walked; for
                // Distance or Time kind their pair holds that matrix value in the requested slot
                // and 0 in the other.
                if (costs[t] > 0d)
                {
                    // Walking back from the target, each step prices the link from node to the
                    // node after it, passing node's predecessor for the turn handling, until the
                    // source's NoNode predecessor is reached.
                    do
                    {
                        if (next != -1)
                        {
                            if (kind != ComputeMode.Distance)
                            {
                                options.SetRouteKind(ComputeMode.Distance);
                                distance += GetLinkCost(options, predecessors[node], node, next, network.FindLinkBetween(node, next), false);
                            }
                            if (kind != ComputeMode.Time)
                            {
                                options.SetRouteKind(ComputeMode.Time);
                                time += GetLinkCost(options, predecessors[node], node, next, network.FindLinkBetween(node, next), false);
                            }
                        }
                        next = node;
                        node = predecessors[node];
                    }
                    while (node != NoNode);
                }
                if (kind == ComputeMode.Distance)
                {
                    distance = costs[t];
                }
                else if (kind == ComputeMode.Time)
                {
                    time = costs[t];
                }
                Coordinate point = default(Coordinate);
                point.X = time;
                point.Y = distance;
                result[t] = point;
            }
            return result;
        }

        /// <summary>
        /// Costs from a set of sources to targets, or to every node when targets is null. One
        /// expansion starts from all sources together, so each node's cost is to its nearest
        /// source. Target entries start at -1 and stay so when not reached below limit. A positive
        /// maxTargets stops the search once that many targets are settled; otherwise it defaults to
        /// the target count or node count.
        /// </summary>
        public DynamicArray<double> ComputeMatrix(RouteOptions options, int ownerThread, int[] sources, int[] targets, double limit, string startMessage, string endMessage, bool quick, int maxTargets)
        {
            if (targets != null && targets.Length == 0)
            {
                throw new InvalidArgumentRouteException(StringTable.GetEntry840());
            }
            network.LockHandle.EnterReadLock();
            DynamicArray<double> results = null;
            try
            {
                ValidateOptions(options);
                Prepare(options, true);
                searchActive = true;
                RoadGraph.NodeRecord[] nodes = network.Nodes;
                RoadGraph.LinkRecord[] links = network.Links;
                int progressCounter = 0;
                int nodeCount = network.NodeCount;
                bool plain = IsPlainCost(options);
                bool dynamicLoading = network.HasDividedLoader;
                if (progress != null)
                {
                    progress.RaiseEvent(owner, startMessage, 0d, false, null);
                }
                if (sources == null || sources.Length == 0)
                {
                    return null;
                }
                Bits pendingTargets = null;
                if (targets == null)
                {
                    // Without targets the counter is never lowered, so the expansion runs until
                    // its queue is empty.
                    if (maxTargets <= 0)
                    {
                        maxTargets = network.NodeCount;
                    }
                }
                else
                {
                    // pendingTargets marks nodes whose result is still open, so settling a
                    // non-target costs one bit test.
                    pendingTargets = new Bits(network.NodeCount);
                    results = new DynamicArray<double>(targets.Length);
                    for (int i = 0; i < targets.Length; i++)
                    {
                        results[i] = -1d;
                        pendingTargets[targets[i]] = true;
                    }
                    if (maxTargets <= 0)
                    {
                        maxTargets = targets.Length;
                    }
                }
                // With one source and a cache, cached positive costs fill results first; when they
                // cover every wanted target the search is skipped.
                if (routeCache != null && sources.Length == 1 && targets != null)
                {
                    double fingerprint = options.ComputeFingerprint();
                    for (int i = 0; i < targets.Length; i++)
                    {
                        double cached = routeCache.GetCachedValue(fingerprint, sources[0], targets[i]);
                        if (cached > 0d)
                        {
                            results[i] = cached;
                            maxTargets--;
                            pendingTargets[targets[i]] = false;
                        }
                    }
                    if (maxTargets == 0)
                    {
                        return results;
                    }
                }
                // Quick mode: with at most 8 wanted targets, plain costs and one source, each open
                // target gets its own point-to-point ComputeCost with heuristic 1.3 and caching
                // on. GetAvoidTolls is turned off for those calls and restored after them.
                if (quick && maxTargets <= 8 && plain && sources.Length == 1 && targets != null)
                {
                    bool parallel = options.GetAvoidTolls();
                    options.SetAvoidTolls(false);
                    for (int i = 0; i < targets.Length; i++)
                    {
                        if (results[i] == -1d)
                        {
                            if (sources[0] == targets[i])
                            {
                                results[i] = 0d;
                            }
                            else
                            {
                                results[i] = ComputeCost(options, sources[0], targets[i], 1.3, null, null, true);
                            }
                        }
                        if (progress != null)
                        {
                            progress.RaiseEvent(owner, startMessage, (double)i / targets.Length, false, null);
                        }
                    }
                    options.SetAvoidTolls(parallel);
                    return results;
                }
                // The full expansion uses the key queue with predecessors and the signed
                // forwardCosts array, created at NodeCount2 or zeroed on reuse.
                forwardNodeQueue.Execute();
                if (predecessors == null)
                {
                    predecessors = new DynamicArray<int>(network.NodeCount2);
                }
                else
                {
                    predecessors.SetAllAllocated(0);
                }
                if (forwardCosts == null)
                {
                    forwardCosts = new DynamicArray<double>(network.NodeCount2);
                }
                else
                {
                    forwardCosts.SetAllAllocated(0d);
                }
                // Active sources get NoNode as predecessor; a repeated source is skipped because
                // its predecessor is no longer 0.
                for (int i = 0; i < sources.Length; i++)
                {
                    if (predecessors[sources[i]] == 0 && network.IsNodeActive(sources[i]))
                    {
                        predecessors[sources[i]] = NoNode;
                    }
                }
                // Each source seeds its passable neighbours with the link cost, keeping the
                // cheapest offer when sources share a neighbour and leaving neighbours that are
                // sources alone. The positive value written to the source marks it settled, so the
                // relaxation below never reaches it again.
                for (int i = 0; i < sources.Length; i++)
                {
                    if (forwardCosts[sources[i]] == 0d && network.IsNodeActive(sources[i]))
                    {
                        for (int slot = 0; slot < nodes[sources[i]].Marker; slot++)
                        {
                            int link = network.GetNodeLinkId(sources[i], slot);
                            int next = links[link].ToNode == sources[i] ? links[link].FromNode : links[link].ToNode;
                            if (CheckTransition(options, NoNode, sources[i], next, link, false) == SearchStage.Passable && predecessors[next] != NoNode)
                            {
                                double cost = GetLinkCost(options, NoNode, sources[i], next, link, false);
                                if (forwardCosts[next] == 0d || cost < -forwardCosts[next])
                                {
                                    forwardCosts[next] = -cost;
                                    forwardNodeQueue.Enqueue(next, cost);
                                    predecessors[next] = sources[i];
                                }
                            }
                            forwardCosts[sources[i]] = 123d;
                        }
                    }
                }
                expandedCount = 0;
                int pending = forwardNodeQueue.Count;
                // Targets that coincide with a source get 0 at once and count as found.
                if (targets != null)
                {
                    for (int i = 0; i < targets.Length; i++)
                    {
                        for (int j = 0; j < sources.Length; j++)
                        {
                            if (targets[i] == sources[j])
                            {
                                results[i] = 0d;
                                maxTargets--;
                                pendingTargets[targets[i]] = false;
                            }
                        }
                    }
                }
                // Main loop: settle the cheapest node, record it if it is an open target, and
                // relax its links below limit; stops when the queue empties or enough targets are
                // found.
                while (pending > 0 && maxTargets > 0)
                {
                    int node = forwardNodeQueue.Dequeue();
                    pending--;
                    if (dynamicLoading && KeepLoaded(ownerThread, node, false, false, ref nodeCount))
                    {
                        links = network.Links;
                        nodes = network.Nodes;
                        if (pendingTargets != null)
                        {
                            pendingTargets.Resize(network.NodeCount);
                        }
                    }
                    // A positive value means the node was settled through an earlier entry; this
                    // one is stale.
                    if (forwardCosts[node] <= 0d)
                    {
                        expandedCount++;
                        forwardCosts[node] = -forwardCosts[node];
                        if (options.AssignHandler != null)
                        {
                            options.AssignHandler(network.FindLinkBetween(predecessors[node], node), node, forwardCosts[node]);
                        }
                        // The results loop fills every position at which the node appears in
                        // targets.
                        if (targets != null && pendingTargets[node])
                        {
                            pendingTargets[node] = false;
                            for (int i = 0; i < targets.Length; i++)
                            {
                                if (targets[i] == node)
                                {
                                    results[i] = forwardCosts[node];
                                    maxTargets--;
                                }
                            }
                        }
                        int linkCount = nodes[node].Marker;
                        for (int slot = 0; slot < linkCount; slot++)
                        {
                            int link = LinkAt(nodes, node, slot, linkCount);
                            int next = network.Links[link].ToNode == node ? network.Links[link].FromNode : network.Links[link].ToNode;
                            if (forwardCosts[next] <= 0d && CheckTransition(options, predecessors[node], node, next, link, false) == SearchStage.Passable)
                            {
                                double cost;
                                if (plain)
                                {
                                    cost = forwardCosts[node] + PlainLinkCost(options, network.Links[link]);
                                }
                                else
                                {
                                    cost = forwardCosts[node] + GetLinkCost(options, predecessors[node], node, next, link, false);
                                }
                                // The limit is exclusive: a cost equal to limit is dropped.
                                if ((forwardCosts[next] == 0d || cost < -forwardCosts[next]) && cost < limit)
                                {
                                    predecessors[next] = node;
                                    // Dead ends are settled on the spot, and recorded there as
                                    // targets, since they have no further links to expand.
                                    if (nodes[next].Marker == 1 && nodes[next].NodeStatus != NodeState.Edge)
                                    {
                                        forwardCosts[next] = cost;
                                        if (targets != null && pendingTargets[next])
                                        {
                                            pendingTargets[next] = false;
                                            for (int j = 0; j < targets.Length; j++)
                                            {
                                                if (targets[j] == next)
                                                {
                                                    results[j] = cost;
                                                    maxTargets--;
                                                }
                                            }
                                        }
                                        expandedCount++;
                                    }
                                    else
                                    {
                                        forwardCosts[next] = -cost;
                                        forwardNodeQueue.Enqueue(next, cost);
                                        pending++;
                                    }
                                }
                            }
                        }
                    }
                    progressCounter++;
                    if (progressCounter > 10000)
                    {
                        if (progress != null)
                        {
                            progress.RaiseEvent(owner, startMessage, (double)expandedCount / network.NodeCount, false, null);
                        }
                        progressCounter = 0;
                    }
                }
                // Sources keep their marker value until here; resetting them gives 0 cost at the
                // sources in the returned data.
                for (int i = 0; i < sources.Length; i++)
                {
                    if (sources[i] != NoNode && network.IsNodeActive(sources[i]))
                    {
                        forwardCosts[sources[i]] = 0d;
                    }
                }
                network.CheckMemoryUsage(true);
                if (targets == null)
                {
                    // Without targets the whole cost array is returned as a clone, holding 0 for
                    // unreached nodes and for sources.
                    return forwardCosts.Clone();
                }
                return results;
            }
            finally
            {
                forwardNodeQueue.Execute();
                // With one source and a cache, each target's entry in results is stored on the way
                // out, including after the cached and quick returns.
                if (routeCache != null && results != null && sources != null && sources.Length == 1 && targets != null)
                {
                    for (int k = 0; k < targets.Length; k++)
                    {
                        routeCache.Store(options, sources[0], targets[k], results[k]);
                    }
                }
                prepared = false;
                searchActive = false;
                network.LockHandle.ExitReadLock();
                if (progress != null)
                {
                    progress.RaiseEvent(owner, endMessage, 1d, true, null);
                }
            }
        }

        /// <summary>
        /// Routes from one origin to several destinations. Quick mode runs FindRoute per
        /// destination with heuristic 1.3; otherwise one forward expansion from the origin fills
        /// predecessors and costs, and a Route2 is built for each destination reached. Destinations
        /// at the origin get a one-node route and unreached ones stay null. Returns null when the
        /// origin is out of range or has no links.
        /// </summary>
        public RouteChain FindRoutes(RouteOptions options, int ownerThread, RouteStop origin, RouteStop[] destinations, string startMessage, string endMessage, bool quick, int maxTargets)
        {
            if (destinations == null || destinations.Length < 1)
            {
                throw new InvalidArgumentRouteException(StringTable.GetEntry841());
            }
            if (origin == null)
            {
                throw new NullReferenceException(StringTable.GetEntry842());
            }
            network.LockHandle.EnterReadLock();
            try
            {
                ValidateOptions(options);
                Prepare(options, true);
                searchActive = true;
                RoadGraph.NodeRecord[] nodes = network.Nodes;
                Route2[] routes = null;
                int expanded = 0;
                int progressCounter = 0;
                int nodeCount = network.NodeCount;
                int start = origin.NodeIndex;
                bool plain = IsPlainCost(options);
                bool dynamicLoading = network.HasDividedLoader;
                if (progress != null)
                {
                    progress.RaiseEvent(owner, startMessage, 0d, false, null);
                }
                if (start < 0 || start >= network.NodeCount || nodes[start].Marker == 0)
                {
                    return null;
                }
                routes = new Route2[destinations.Length];
                if (maxTargets <= 0)
                {
                    maxTargets = destinations.Length;
                }
                // Quick mode needs plain costs and at most 8 wanted destinations; GetAvoidTolls is
                // off during the per-destination searches and restored after them.
                if (quick && maxTargets <= 8 && plain)
                {
                    bool parallel = options.GetAvoidTolls();
                    options.SetAvoidTolls(false);
                    for (int i = 0; i < destinations.Length; i++)
                    {
                        routes[i] = FindRoute(options, origin, destinations[i], 1.3, null, null);
                        if (progress != null)
                        {
                            progress.RaiseEvent(owner, startMessage, (double)i / destinations.Length, false, null);
                        }
                    }
                    options.SetAvoidTolls(parallel);
                    return new RouteChain(routes, RouteChain.ChainMode.Default);
                }
                forwardNodeQueue.Execute();
                if (predecessors == null)
                {
                    predecessors = new DynamicArray<int>(network.NodeCount2);
                }
                else
                {
                    predecessors.SetAllAllocated(0);
                }
                if (forwardCosts == null)
                {
                    forwardCosts = new DynamicArray<double>(network.NodeCount2);
                }
                else
                {
                    forwardCosts.SetAllAllocated(0d);
                }
                // Unlike ComputeMatrix, the origin itself is queued with cost 0 and expanded like
                // any other node.
                forwardNodeQueue.Enqueue(start, 0d);
                predecessors[start] = NoNode;
                expandedCount = 0;
                int pending = forwardNodeQueue.Count;
                Bits pendingTargets = new Bits(network.NodeCount);
                // Destinations at the origin are answered at once; the others are marked pending.
                for (int i = 0; i < destinations.Length; i++)
                {
                    if (destinations[i].NodeIndex == start)
                    {
                        routes[i] = new Route2(owner, new int[] { start }, origin, destinations[i], Route2.RouteMode.Normal, new DateTime(0L));
                        maxTargets--;
                    }
                    else
                    {
                        pendingTargets[destinations[i].NodeIndex] = true;
                    }
                }
                while (pending > 0 && maxTargets > 0)
                {
                    int node = forwardNodeQueue.Dequeue();
                    pending--;
                    if (dynamicLoading && KeepLoaded(ownerThread, node, false, false, ref nodeCount))
                    {
                        nodes = network.Nodes;
                        pendingTargets.Resize(network.NodeCount);
                    }
                    if (forwardCosts[node] <= 0d)
                    {
                        // A pending destination lowers the counter once for each entry in
                        // destinations that names this node.
                        if (pendingTargets[node])
                        {
                            pendingTargets[node] = false;
                            for (int i = 0; i < destinations.Length; i++)
                            {
                                if (destinations[i].NodeIndex == node)
                                {
                                    maxTargets--;
                                }
                            }
                        }
                        expandedCount++;
                        forwardCosts[node] = -forwardCosts[node];
                        if (options.AssignHandler != null)
                        {
                            options.AssignHandler(network.FindLinkBetween(predecessors[node], node), node, forwardCosts[node]);
                        }
                        int linkCount = nodes[node].Marker;
                        for (int slot = 0; slot < linkCount; slot++)
                        {
                            int link = LinkAt(nodes, node, slot, linkCount);
                            int next = network.Links[link].ToNode == node ? network.Links[link].FromNode : network.Links[link].ToNode;
                            // The origin is excluded as a neighbour because its settled cost stays
                            // 0, which would otherwise read as unreached.
                            if (forwardCosts[next] <= 0d && next != start && CheckTransition(options, predecessors[node], node, next, link, false) == SearchStage.Passable)
                            {
                                double cost;
                                if (plain)
                                {
                                    cost = forwardCosts[node] + PlainLinkCost(options, network.Links[link]);
                                }
                                else
                                {
                                    cost = forwardCosts[node] + GetLinkCost(options, predecessors[node], node, next, link, false);
                                }
                                if ((forwardCosts[next] == 0d || cost < -forwardCosts[next]) && cost < options.GetOffset())
                                {
                                    predecessors[next] = node;
                                    if (nodes[next].Marker == 1 && nodes[next].NodeStatus != NodeState.Edge)
                                    {
                                        forwardCosts[next] = cost;
                                        if (pendingTargets[next])
                                        {
                                            pendingTargets[next] = false;
                                            for (int j = 0; j < destinations.Length; j++)
                                            {
                                                if (destinations[j].NodeIndex == next)
                                                {
                                                    maxTargets--;
                                                }
                                            }
                                        }
                                        expandedCount++;
                                    }
                                    else
                                    {
                                        forwardCosts[next] = -cost;
                                        forwardNodeQueue.Enqueue(next, cost);
                                        pending++;
                                    }
                                }
                            }
                        }
                    }
                    // expanded counts every dequeue, stale ones included, for the progress
                    // fraction.
                    expanded++;
                    progressCounter++;
                    if (progressCounter > 10000)
                    {
                        if (progress != null)
                        {
                            progress.RaiseEvent(owner, startMessage, (double)expanded / network.NodeCount, false, null);
                        }
                        progressCounter = 0;
                    }
                }
                for (int i = 0; i < destinations.Length; i++)
                {
                    // A positive cost marks a reached destination; its route is built from the
                    // shared predecessor and cost arrays.
                    if (forwardCosts[destinations[i].NodeIndex] > 0d && routes[i] == null)
                    {
                        routes[i] = new Route2(owner, options, predecessors, origin, destinations[i], Route2.RouteMode.Normal, new DateTime(0L), forwardCosts);
                    }
                }
                network.CheckMemoryUsage(true);
                return new RouteChain(routes, RouteChain.ChainMode.Default);
            }
            finally
            {
                forwardNodeQueue.Execute();
                prepared = false;
                searchActive = false;
                network.LockHandle.ExitReadLock();
                if (progress != null)
                {
                    progress.RaiseEvent(owner, endMessage, 1d, true, null);
                }
            }
        }

        /// <summary>
        /// Explores everything reachable from the sources within limit, capped at the offset, and
        /// returns per-node costs, parents and the source that reached each node, plus a class for
        /// each link touched. Optional weights scale every link cost in the wave of the matching
        /// source; example: weight 2 doubles each link cost reached from that source. The queue
        /// carries the source index with each node.
        /// </summary>
        public CacheResult ComputeReach(RouteOptions options, int ownerThread, int[] sources, double limit, double[] weights, string startMessage, string endMessage)
        {
            if (sources == null || sources.Length < 1)
            {
                throw new InvalidArgumentRouteException(StringTable.GetEntry843());
            }
            if (weights != null && weights.Length != sources.Length)
            {
                throw new InvalidArgumentRouteException(StringTable.GetEntry844());
            }
            network.LockHandle.EnterReadLock();
            PairPriorityQueue queue = new PairPriorityQueue();
            try
            {
                ValidateOptions(options);
                Prepare(options, true);
                // The effective limit never exceeds the offset.
                limit = Math.Min(limit, options.GetOffset());
                int expanded = 0;
                int progressCounter = 0;
                int reachedLinks = 0;
                int frontierLinks = 0;
                int blockedLinks = 0;
                int nodeCount = network.NodeCount2;
                bool plain = IsPlainCost(options);
                bool dynamicLoading = network.HasDividedLoader;
                RoadGraph.LinkRecord[] links = network.Links;
                RoadGraph.NodeRecord[] nodes = network.Nodes;
                DynamicArray<RouteGroupAnalyzer.NodeKind> linkKinds = new DynamicArray<RouteGroupAnalyzer.NodeKind>(network.LinkCount);
                SearchStage stage;
                DynamicArray<int> parents = new DynamicArray<int>(network.NodeCount2);
                DynamicArray<double> costs = new DynamicArray<double>(network.NodeCount2);
                DynamicArray<int> origins = new DynamicArray<int>(network.NodeCount2);
                // Origins default to -1 for nodes that nothing reaches.
                origins.DefaultValue = -1;
                if (progress != null)
                {
                    progress.RaiseEvent(owner, startMessage, 0d, false, null);
                }
                // Active sources are marked as roots; a repeated source is skipped because its
                // parent is no longer 0.
                for (int s = 0; s < sources.Length; s++)
                {
                    if (parents[sources[s]] == 0 && network.IsNodeActive(sources[s]))
                    {
                        parents[sources[s]] = NoNode;
                        origins[sources[s]] = sources[s];
                    }
                }
                // Each source seeds its neighbours once, priced with that source's weight; the
                // positive cost written after its loop marks the source settled, so later repeats
                // and the main loop skip it.
                for (int s = 0; s < sources.Length; s++)
                {
                    if (costs[sources[s]] == 0d)
                    {
                        for (int slot = 0; slot < nodes[sources[s]].Marker; slot++)
                        {
                            int link = network.GetNodeLinkId(sources[s], slot);
                            int next = links[link].ToNode == sources[s] ? links[link].FromNode : links[link].ToNode;
                            stage = CheckTransition(options, NoNode, sources[s], next, link, false);
                            if (stage == SearchStage.Passable)
                            {
                                // A neighbour that is itself a source is not given a cost.
                                if (parents[next] != NoNode)
                                {
                                    double cost = GetLinkCost(options, NoNode, sources[s], next, link, false);
                                    if (weights != null)
                                    {
                                        cost *= weights[s];
                                    }
                                    if (cost <= limit && (costs[next] == 0d || cost < -costs[next]))
                                    {
                                        costs[next] = -cost;
                                        queue.Enqueue(next, s, cost);
                                        parents[next] = sources[s];
                                        origins[next] = sources[s];
                                    }
                                }
                                // Zero means the link is not classed yet. As in the main loop, a
                                // link to a node not reached within the limit becomes Frontier.
                                if (linkKinds[link] == 0 && costs[next] == 0d && parents[next] != NoNode)
                                {
                                    linkKinds[link] = RouteGroupAnalyzer.NodeKind.Frontier;
                                    frontierLinks++;
                                }
                                else if (linkKinds[link] == 0)
                                {
                                    linkKinds[link] = RouteGroupAnalyzer.NodeKind.Inside;
                                    reachedLinks++;
                                }
                            }
                            else if (stage == SearchStage.ForbiddenRoadType || stage == SearchStage.NodeUnavailable || stage == SearchStage.LinkClosed)
                            {
                                // Closed, banned or unavailable links become Blocked if not yet
                                // classed.
                                if (linkKinds[link] == 0)
                                {
                                    linkKinds[link] = RouteGroupAnalyzer.NodeKind.Blocked;
                                    blockedLinks++;
                                }
                            }
                            else if (stage == SearchStage.WrongWay)
                            {
                                // A link facing the wrong way becomes Frontier if not yet classed.
                                if (linkKinds[link] == 0)
                                {
                                    linkKinds[link] = RouteGroupAnalyzer.NodeKind.Frontier;
                                    frontierLinks++;
                                }
                            }
                        }
                    }
                    costs[sources[s]] = 123d;
                }
                // Sources count as expanded once each; example: sources 5, 5 and 9 give 2.
                expandedCount = new HashSet<int>(sources).Count;
                int pending = queue.Count;
                while (pending > 0)
                {
                    int origin;
                    int node = queue.Dequeue(out origin);
                    pending--;
                    if (dynamicLoading && KeepLoaded(ownerThread, node, false, false, ref nodeCount))
                    {
                        links = network.Links;
                        nodes = network.Nodes;
                    }
                    // A positive cost means the node was settled through an earlier entry.
                    if (costs[node] > 0d)
                    {
                        continue;
                    }
                    expandedCount++;
                    costs[node] = -costs[node];
                    // The node's origin is the source carried by the entry that settled it.
                    origins[node] = sources[origin];
                    if (options.AssignHandler != null)
                    {
                        options.AssignHandler(network.FindLinkBetween(parents[node], node), node, costs[node]);
                    }
                    int linkCount = nodes[node].Marker;
                    for (int slot = 0; slot < linkCount; slot++)
                    {
                        int link = LinkAt(nodes, node, slot, linkCount);
                        int next = links[link].ToNode == node ? links[link].FromNode : links[link].ToNode;
                        stage = CheckTransition(options, parents[node], node, next, link, false);
                        if (stage == SearchStage.Passable && costs[next] <= 0d)
                        {
                            double linkCost;
                            if (plain)
                            {
                                linkCost = PlainLinkCost(options, links[link]);
                            }
                            else
                            {
                                linkCost = GetLinkCost(options, parents[node], node, next, link, false);
                            }
                            // The weight of the source whose wave reached this node applies to
                            // each link that wave extends.
                            if (weights != null)
                            {
                                linkCost *= weights[origin];
                            }
                            double cost = costs[node] + linkCost;
                            // A cost equal to limit is still accepted here.
                            if (cost <= limit && (costs[next] == 0d || cost < -costs[next]))
                            {
                                parents[next] = node;
                                // Dead ends are settled at once, with the current source as their
                                // origin.
                                if (nodes[next].Marker == 1 && nodes[next].NodeStatus != NodeState.Edge)
                                {
                                    costs[next] = cost;
                                    origins[next] = sources[origin];
                                    expandedCount++;
                                }
                                else
                                {
                                    costs[next] = -cost;
                                    queue.Enqueue(next, origin, cost);
                                    pending++;
                                }
                            }
                        }
                        // A closed, banned or unavailable link becomes Blocked, replacing any
                        // earlier class. A link whose far node has any cost becomes Inside,
                        // leaving Frontier or Blocked if it was there. Otherwise, for wrong way or
                        // over the limit, it becomes Frontier if still unclassed.
                        if (stage == SearchStage.ForbiddenRoadType || stage == SearchStage.NodeUnavailable || stage == SearchStage.LinkClosed)
                        {
                            if (linkKinds[link] == RouteGroupAnalyzer.NodeKind.Inside)
                            {
                                reachedLinks--;
                            }
                            else if (linkKinds[link] == RouteGroupAnalyzer.NodeKind.Frontier)
                            {
                                frontierLinks--;
                            }
                            if (linkKinds[link] != RouteGroupAnalyzer.NodeKind.Blocked)
                            {
                                linkKinds[link] = RouteGroupAnalyzer.NodeKind.Blocked;
                                blockedLinks++;
                            }
                        }
                        else if (costs[next] != 0d)
                        {
                            if (linkKinds[link] == RouteGroupAnalyzer.NodeKind.Frontier)
                            {
                                frontierLinks--;
                            }
                            else if (linkKinds[link] == RouteGroupAnalyzer.NodeKind.Blocked)
                            {
                                blockedLinks--;
                            }
                            if (linkKinds[link] != RouteGroupAnalyzer.NodeKind.Inside)
                            {
                                linkKinds[link] = RouteGroupAnalyzer.NodeKind.Inside;
                                reachedLinks++;
                            }
                        }
                        else if (linkKinds[link] == 0)
                        {
                            linkKinds[link] = RouteGroupAnalyzer.NodeKind.Frontier;
                            frontierLinks++;
                        }
                    }
                    expanded++;
                    progressCounter++;
                    if (progressCounter > 10000)
                    {
                        if (progress != null)
                        {
                            progress.RaiseEvent(owner, startMessage, (double)expanded / network.NodeCount, false, null);
                        }
                        progressCounter = 0;
                    }
                }
                // Nodes never reached still hold 0, which becomes -1 with origin -1; the default
                // values are set to match.
                for (int i = 0; i < costs.Length; i++)
                {
                    if (costs[i] == 0d)
                    {
                        costs[i] = -1d;
                        origins[i] = -1;
                    }
                }
                costs.DefaultValue = -1d;
                origins.DefaultValue = -1;
                // Sources get cost 0 and parent -1 last, replacing their marker cost and NoNode.
                for (int s = 0; s < sources.Length; s++)
                {
                    if (sources[s] != NoNode && network.IsNodeActive(sources[s]))
                    {
                        costs[sources[s]] = 0d;
                        parents[sources[s]] = -1;
                    }
                }
                // The result bundles the arrays with the link classes and the number of links in
                // each class.
                CacheResult table = new CacheResult();
                table.ExpandedCount = expandedCount;
                table.Parents = parents;
                table.Costs = costs;
                table.ReachedLinks = reachedLinks;
                table.FrontierLinks = frontierLinks;
                table.BlockedLinks = blockedLinks;
                table.LinkKinds = linkKinds;
                table.Origins = origins;
                network.CheckMemoryUsage(true);
                return table;
            }
            finally
            {
                prepared = false;
                network.LockHandle.ExitReadLock();
                if (progress != null)
                {
                    progress.RaiseEvent(owner, endMessage, 1d, true, null);
                }
            }
        }

        /// <summary>
        /// Arguments for one RunSearch task: Queue is the queue of the side to step in parallel
        /// runs, Reverse selects the backward side, and Limit carries the caller's heuristic
        /// factor.
        /// </summary>
        private class SearchRequest
        {
            public bool Parallel;
            public RouteOptions Options;
            public int OwnerThread;
            public IRoutePlanner Queue;
            public int Start;
            public int End;
            public bool Reverse;
            public double Limit;
            public string Message;

            public SearchRequest(bool parallel, RouteOptions options, int ownerThread, IRoutePlanner queue, int start, int end, bool reverse, double limit, string message)
            {
                this.Parallel = parallel;
                this.Options = options;
                this.OwnerThread = ownerThread;
                this.Queue = queue;
                this.Start = start;
                this.End = end;
                this.Reverse = reverse;
                this.Limit = limit;
                this.Message = message;
            }
        }

        /// <summary>
        /// Best meeting found so far: Cost and MeetCost stay -1 and Success false until a meeting
        /// is accepted; Nodes then holds the full path and LinkBased tells which meeting kind
        /// produced it.
        /// </summary>
        private class SearchResult
        {
            public bool LinkBased;
            public bool Success;
            public double MeetCost;
            public double Cost;
            public Tracker<int> Nodes;

            public SearchResult()
            {
                this.MeetCost = -1d;
                this.Cost = -1d;
                this.Success = false;
            }
        }

        /// <summary>
        /// Output of ComputeReach: per-node costs (-1 unreached, 0 at sources), parents (-1 at
        /// sources), origins, the expansion count and per-link classes with their counts.
        /// </summary>
        internal class CacheResult
        {
            public DynamicArray<double> Costs;
            public DynamicArray<int> Parents;
            public DynamicArray<int> Origins;
            public int ExpandedCount;
            public int ReachedLinks;
            public int BlockedLinks;
            public int FrontierLinks;
            public DynamicArray<RouteGroupAnalyzer.NodeKind> LinkKinds;
        }

        private enum SearchPhase
        {
            ProgressHeap = 1,
            ProgressList = 2,
            HeapSearch = 3,
            ListSearch = 4,
        }

        /// <summary>
        /// Result of GetRestrictionLevel, from no effect through bans only to cost-changing
        /// modifiers.
        /// </summary>
        private enum RestrictionLevel
        {
            None = 1,
            Prohibitions = 2,
            Modifiers = 3,
        }
    }
}
