/*
 * Holds a path through a road network as an array of node indices, and works out the distance and
 * travel time from the start to each node, plus totals for waiting, service and breaks. Every
 * constructor and Recalculate go through Initialize. Initialize checks that the path starts and
 * ends at the origin and destination stops, copies the nodes, and adds link lengths and transition
 * costs pair by pair. In Scheduled or Fixed mode it also fits the arrival into the destination's
 * time window. The accessors only read these stored arrays and totals, so changes made through
 * setters or the IList members affect timings only after Recalculate runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using RenroRo.Shared;

namespace Routing
{
    /// <summary>
    ///   Implementation of <see cref="T:System.Collections.Generic.IList`1" />.</summary>
    internal class Route2 : IList<NetworkNode>, ICollection<NetworkNode>, IEnumerable<NetworkNode>, IEnumerable
    {
        /// <summary>
        /// Node indices in travel order. Initialize requires the first to match the origin stop's
        /// node and the last to match the destination stop's node.
        /// </summary>
        private int[] nodeIndices;
        /// <summary>
        /// Travel seconds from the first node to each node, one entry per node. Entry 0 is 0. Every
        /// entry except possibly a one-node route's single entry is -1 when the network has no
        /// weights.
        /// </summary>
        private double[] cumulativeTimes;
        /// <summary>
        /// Distance from the first node to each node, in the network's own unit. Entry 0 is 0 and
        /// the last entry is TotalDistance.
        /// </summary>
        private double[] distances;
        private App.Routing.FleetRouteCalculator calculator;
        /// <summary>
        /// A private clone, taken when a different options object is passed in. Initialize changes
        /// its distance limit and route kind for a while and then puts them back.
        /// </summary>
        private RouteOptions options;
        /// <summary>
        /// Built on first use by Navigator and dropped by every Initialize, so it is rebuilt for
        /// the current path.
        /// </summary>
        private RoadDescriptionList navigator;
        private RouteStop origin;
        private RouteStop destination;
        private DateTime departureTime;
        private RouteMode mode;
        /// <summary>
        /// Cleared by Initialize when the arrival in Scheduled or Fixed mode lands more than one
        /// second after the destination window's end.
        /// </summary>
        private bool withinWindow;
        private List<RouteVisit> breaks;
        private RouteSegment timeProfile;
        /// <summary>
        /// Set only by the predecessor-array constructor, after its first Initialize. From then on
        /// Recalculate keeps the timings taken from the arrival times instead of recomputing them.
        /// </summary>
        private bool precomputed;
        private RouteChain resultFilter;
        private object tag;
        /// <summary>
        /// Seconds spent waiting for the destination window to open, minus the wait credit from
        /// breaks. Part of TotalSeconds.
        /// </summary>
        internal double waitingSeconds;
        /// <summary>
        /// Service duration of the destination stop, added once per timing pass.
        /// </summary>
        internal double restSeconds;
        /// <summary>
        /// Sum of the arrival seconds of breaks whose node lies on the path, counted once for each
        /// time the node occurs.
        /// </summary>
        internal double breakSeconds;
        internal double drivingSeconds;
        /// <summary>
        /// Sum of the extra seconds of matching breaks. TotalSeconds subtracts it.
        /// </summary>
        internal double adjustmentSeconds;
        /// <summary>
        /// When true, Initialize keeps the distance-limit flags as they are instead of clearing the
        /// masked bits.
        /// </summary>
        internal bool keepFlags;

        /// <summary>
        /// Turns the node objects into indices through the network and then behaves like the
        /// index-array constructor.
        /// </summary>
        public Route2(App.Routing.FleetRouteCalculator calculator, NetworkNode[] _nodes, RouteStop from, RouteStop to, RouteMode _mode, DateTime time)
            : this(calculator, calculator.Network.NodeIds(_nodes), from, to, _mode, time)
        {
        }

        /// <summary>
        /// Divisor applied to each transition cost read from the cache. At 1.0 the costs are used
        /// unchanged, and at 2.0 each segment counts half as long.
        /// </summary>
        private double costScale = 1.0;

        /// <summary>
        /// Uses the whole array and the calculator's current options. The options are cloned
        /// because this route has none yet.
        /// </summary>
        public Route2(App.Routing.FleetRouteCalculator calculator, int[] _nodeIds, RouteStop from, RouteStop to, RouteMode _mode, DateTime time)
        {
            this.Initialize(calculator, _nodeIds, _nodeIds.Length, true, calculator.Options, time, from, to, _mode, null);
        }

        /// <summary>
        /// Runs Initialize again on the stored nodes, stops, mode and departure time. Because the
        /// node array is passed back unchanged, no copy is made and the options are not re-cloned.
        /// If Origin or Destination no longer match the path's end nodes, this throws.
        /// </summary>
        public void Recalculate(bool computeTimings)
        {
            this.Initialize(this.calculator, this.nodeIndices, this.nodeIndices.Length, computeTimings, this.options, this.departureTime, this.origin, this.destination, this.mode, null);
        }

        /// <summary>
        /// Rebuilds the path by walking the predecessor array back from the destination node. When
        /// the route kind is RUNS_TIME, per-node times are read directly from arrivalTimes.
        /// precomputed is set only after Initialize, so this first pass still fills the timings.
        /// </summary>
        internal Route2(App.Routing.FleetRouteCalculator calculator, RouteOptions _options, DynamicArray<int> predecessors, RouteStop from, RouteStop to, RouteMode _mode, DateTime time, DynamicArray<double> arrivalTimes)
        {
            int[] routePath = Route2.BuildNodePath(to.NodeIndex, predecessors);
            this.Initialize(calculator, routePath, routePath.Length, true, _options, time, from, to, _mode, arrivalTimes);
            this.precomputed = true;
        }

        /// <summary>
        /// Only the first _count entries of _nodeIds are copied, so the array may be a larger
        /// buffer.
        /// </summary>
        internal Route2(App.Routing.FleetRouteCalculator calculator, RouteOptions _options, int[] _nodeIds, int _count, RouteStop from, RouteStop to, RouteMode _mode, DateTime time)
        {
            this.Initialize(calculator, _nodeIds, _count, true, _options, time, from, to, _mode, null);
        }

        /// <summary>
        /// Reads the tracker's backing array up to its Count.
        /// </summary>
        internal Route2(App.Routing.FleetRouteCalculator calculator, RouteOptions _options, App.Routing.Tracker<int> tracker, RouteStop from, RouteStop to, RouteMode _mode, DateTime time)
        {
            this.Initialize(calculator, tracker.Items, tracker.Count, true, _options, time, from, to, _mode, null);
        }

        /// <summary>
        /// Makes two passes over the predecessor links. The first counts the steps back to the end
        /// marker, and the second fills the array from the back. For example, if predecessors[5]=3,
        /// predecessors[3]=1 and predecessors[1] is the marker, a call with _to=5 gives length 3
        /// and the path [1, 3, 5].
        /// </summary>
        internal static int[] BuildNodePath(int _to, DynamicArray<int> _predecessors)
        {
            int length = 0;
            for (int index = _to; index != int.MinValue + 2; index = _predecessors[index])
                ++length;
            int node = _to;
            int[] path = new int[length];
            while (length-- > 0)
            {
                path[length] = node;
                node = _predecessors[node];
            }
            return path;
        }

        /// <summary>
        /// Validates, stores and copies the route's inputs, then, unless timings are skipped, fills
        /// the distance and time arrays and the waiting, break and service totals. It throws
        /// InvalidArgumentRouteException for an empty or short node array, for mismatched end
        /// nodes, or when two consecutive nodes are not adjacent in the network.
        /// </summary>
        private void Initialize(App.Routing.FleetRouteCalculator calculator, int[] _nodeIds, int _count, bool computeTimings, RouteOptions _options, DateTime time, RouteStop from, RouteStop to, RouteMode _mode, DynamicArray<double> arrivalTimes)
        {
            double totalDistance = 0.0;
            double totalTime = 0.0;
            // Sum of the wait seconds of matching breaks not at placement 0. It reduces the
            // waiting at the destination window.
            double waitCredit = 0.0;
            // Sum of the arrival seconds of breaks at placement 0. It pushes the expected
            // destination arrival later.
            double placedSeconds = 0.0;
            // Recalculate passes the route's own options object, so the clone is taken only when a
            // caller supplies a different one.
            if (!object.ReferenceEquals(this.options, _options))
                this.options = _options.Clone();
            this.calculator = calculator;
            this.navigator = null;
            // These checks run before any field is overwritten, so a rejected call leaves the
            // nodes and stops as they were.
            if (_nodeIds == null || _count == 0 || _nodeIds.Length < _count)
                throw new InvalidArgumentRouteException(Resources.StringTable.GetString206());
            if (_nodeIds[0] != from.NodeIndex)
                throw new InvalidArgumentRouteException(Resources.StringTable.GetString207());
            if (_nodeIds[_count - 1] != to.NodeIndex)
                throw new InvalidArgumentRouteException(Resources.StringTable.GetString208());
            this.origin = from;
            this.destination = to;
            this.departureTime = time;
            this.mode = _mode;
            this.adjustmentSeconds = 0.0;
            // Identity test. When Recalculate passes the stored array back, it is kept as is.
            // Otherwise exactly _count entries are copied.
            if (_nodeIds != this.nodeIndices)
            {
                this.nodeIndices = new int[_count];
                for (int index = 0; index < _count; ++index)
                    this.nodeIndices[index] = _nodeIds[index];
            }
            // Once a route has been marked precomputed, and whenever computeTimings is false,
            // distances, times, waiting and breaks are kept as they are. Only the node copy and
            // the end checks run.
            if (!this.precomputed && computeTimings)
            {
                this.withinWindow = true;
                this.waitingSeconds = 0.0;
                this.breakSeconds = 0.0;
                this.restSeconds = 0.0;
                // A null list, which the Breaks setter allows, is replaced by an empty one so
                // break matching can run.
                if (this.breaks == null)
                    this.breaks = new List<RouteVisit>();
                if (_count > 0)
                {
                    // The arrays are reused when their length already equals the node count and
                    // reallocated otherwise.
                    if (this.cumulativeTimes == null || this.cumulativeTimes.Length != _count)
                        this.cumulativeTimes = new double[_count];
                    if (this.distances == null || this.distances.Length != _count)
                        this.distances = new double[_count];
                    SolverOptions limit;
                    if (this.keepFlags)
                    {
                        limit = this.options.GetDistanceLimit();
                    }
                    else
                    {
                        limit = this.options.GetDistanceLimit();
                        // Clears a fixed set of bits in the flags while timings are computed. The
                        // original flags are saved on the next line and restored once the pass
                        // finishes.
                        limit &= ~(SolverOptions)168;
                    }
                    SolverOptions savedLimit = this.options.GetDistanceLimit();
                    this.options.SetDistanceLimit(limit);
                    // Passed to the cost cache as the previous node for the first segment, because
                    // no node comes before it. It is the same marker BuildNodePath stops at.
                    int previousNode = int.MinValue + 2;
                    for (int index = 0; index < _count; ++index)
                    {
                        // Each break whose node matches this position adds its arrival seconds to
                        // breakSeconds and its extra seconds to adjustmentSeconds, which
                        // TotalSeconds subtracts. Placement 0 also shifts the expected destination
                        // arrival. Any other placement adds wait credit instead. A node that
                        // occurs several times in the path counts its breaks once per occurrence.
                        if (this.breaks != null)
                        {
                            for (int i = 0; i < this.breaks.Count; ++i)
                            {
                                if (this.breaks[i].GetNodeIndex() == this.nodeIndices[index])
                                {
                                    this.breakSeconds += this.breaks[i].ArrivalSeconds;
                                    this.adjustmentSeconds += this.breaks[i].ExtraSeconds;
                                    if ((int)this.breaks[i].GetPlacement() == 0)
                                    {
                                        placedSeconds += this.breaks[i].ArrivalSeconds;
                                    }
                                    else
                                    {
                                        waitCredit += this.breaks[i].WaitSeconds;
                                    }
                                }
                            }
                        }
                        // Written before the segment to the next node is added, so entry index
                        // holds the totals up to that node. For links of 100 and 50, the distances
                        // come out as [0, 100, 150].
                        this.distances[index] = totalDistance;
                        this.cumulativeTimes[index] = totalTime;
                        if (index < _count - 1)
                        {
                            // Every consecutive pair must be joined by a link, or the route is
                            // rejected partway through the pass.
                            if (!calculator.Network.AreNodesAdjacent(this.nodeIndices[index], this.nodeIndices[index + 1]))
                                throw new InvalidArgumentRouteException(Resources.StringTable.GetString209());
                            totalDistance += calculator.Network.GetLinkLength(calculator.Network.FindLinkBetween(this.nodeIndices[index], this.nodeIndices[index + 1]));
                            if (calculator.Network.HasWeights)
                            {
                                // With precomputed arrival times, the time at each node is taken
                                // directly from the array instead of being summed.
                                if (arrivalTimes != null && this.options.GetRouteKind() == ComputeMode.RUNS_TIME)
                                {
                                    totalTime = arrivalTimes[this.nodeIndices[index + 1]];
                                }
                                else
                                {
                                    // The cache is always asked for time costs here, whatever the
                                    // route's cost kind. The kind is switched back right after the
                                    // call.
                                    ComputeMode savedKind = this.options.GetRouteKind();
                                    this.options.SetRouteKind(ComputeMode.RUNS_TIME);
                                    totalTime += calculator.Cache.GetTransitionCost(this.options, previousNode, this.nodeIndices[index], this.nodeIndices[index + 1], false) / this.costScale;
                                    this.options.SetRouteKind(savedKind);
                                }
                            }
                            else
                            {
                                // Without weights, times are marked as unknown with -1, and later
                                // segments keep the total at -1.
                                this.cumulativeTimes[index] = -1.0;
                                totalTime = -1.0;
                            }
                            previousNode = this.nodeIndices[index];
                        }
                    }
                    // This holds the driving time summed over all segments.
                    // AverageSpeed relies on it.
                    this.drivingSeconds = totalTime;
                    // Only Scheduled and Fixed routes are checked against the destination's time
                    // window.
                    if (_mode == RouteMode.Scheduled || _mode == RouteMode.Fixed)
                    {
                        // Arrival = departure + driving seconds + placement-0 break seconds.
                        // Waiting is not included yet.
                        DateTime arrival = this.DepartureTime().AddSeconds(this.drivingSeconds + placedSeconds);
                        DateTime windowStart = this.destination.GetTimeWindowStart();
                        DateTime windowEnd;
                        // For a locked destination with a set window end, the window moves forward
                        // one day at a time until the arrival is no more than one second past its
                        // end. For example, a 08:00–10:00 window and an arrival at 09:00 the next
                        // day move the window once, so the arrival then falls inside it. An unset
                        // window start stays unset.
                        for (windowEnd = this.destination.GetTimeWindowEnd(); this.destination.GetLocked() && windowEnd.Ticks > 0L && arrival > windowEnd.AddSeconds(1.0); windowEnd = windowEnd.AddDays(1.0))
                        {
                            if (windowStart.Ticks > 0L)
                                windowStart = windowStart.AddDays(1.0);
                        }
                        if (windowStart > arrival)
                        {
                            // If arrival is at 07:30, the window opens at 08:00 and the wait
                            // credit is 600 s, then waiting = 1800 − 600 = 1200 s, and the arrival
                            // is recomputed as 07:50.
                            this.waitingSeconds = windowStart.Subtract(arrival).TotalSeconds - waitCredit;
                            arrival = this.DepartureTime().AddSeconds(this.waitingSeconds + this.drivingSeconds + placedSeconds);
                        }
                        // Only lateness past the window end marks the route as outside the window.
                        // An early arrival that remains after wait credit does not.
                        if (windowEnd.Ticks > 0L && arrival > windowEnd.AddSeconds(1.0))
                            this.withinWindow = false;
                    }
                    // Service time is counted only when the destination has a positive duration.
                    if (this.destination.ServiceDuration.Ticks > 0L)
                        this.restSeconds += this.destination.ServiceDuration.TotalSeconds;
                    this.options.SetDistanceLimit(savedLimit);
                }
            }
            // These end checks run again on the stored node array after the timing pass.
            if (this.nodeIndices[0] != from.NodeIndex)
                throw new InvalidArgumentRouteException(Resources.StringTable.GetString207());
            if (this.nodeIndices[_count - 1] != to.NodeIndex)
                throw new InvalidArgumentRouteException(Resources.StringTable.GetString208());
        }

        /// <summary>
        /// Returns the route's own options object, so changes to it apply to the next Recalculate
        /// and to the cost accessors.
        /// </summary>
        [SpecialName]
        public RouteOptions CostOptions()
        {
            return this.options;
        }

        [SpecialName]
        public void CostOptions(RouteOptions value)
        {
            this.options = value.Clone();
        }

        [SpecialName]
        public RouteChain ResultFilter()
        {
            return this.resultFilter;
        }

        [SpecialName]
        public void ResultFilter(RouteChain value)
        {
            this.resultFilter = value;
        }

        [SpecialName]
        public App.Routing.RoadGraph Graph()
        {
            return this.calculator.Network;
        }

        [SpecialName]
        public App.Routing.FleetRouteCalculator Network()
        {
            return this.calculator;
        }

        /// <summary>
        /// Swaps the calculator used for network lookups without recomputing the stored distances
        /// and times.
        /// </summary>
        [SpecialName]
        public void Network(App.Routing.FleetRouteCalculator value)
        {
            this.calculator = value;
        }

        [SpecialName]
        public object Tag()
        {
            return this.tag;
        }

        [SpecialName]
        public void Tag(object value)
        {
            this.tag = value;
        }

        [SpecialName]
        public RouteStop Origin()
        {
            return this.origin;
        }

        /// <summary>
        /// Does not recalculate. Recalculate then requires this stop's node to be the path's first
        /// node.
        /// </summary>
        [SpecialName]
        public void Origin(RouteStop value)
        {
            this.origin = value;
        }

        [SpecialName]
        public RouteStop Destination()
        {
            return this.destination;
        }

        /// <summary>
        /// Does not recalculate. Recalculate then requires this stop's node to be the path's last
        /// node.
        /// </summary>
        [SpecialName]
        public void Destination(RouteStop value)
        {
            this.destination = value;
        }

        public double CostScale
        {
            get
            {
                return this.costScale;
            }
            set
            {
                this.costScale = value;
            }
        }

        [SpecialName]
        public DateTime DepartureTime()
        {
            return this.departureTime;
        }

        /// <summary>
        /// ArrivalTime moves at once. Window waiting is updated only by Recalculate.
        /// </summary>
        [SpecialName]
        public void DepartureTime(DateTime value)
        {
            this.departureTime = value;
        }

        /// <summary>
        /// Departure plus TotalSeconds, so waiting, service and break totals are included.
        /// </summary>
        [SpecialName]
        public DateTime ArrivalTime()
        {
            return this.departureTime.AddSeconds(this.TotalSeconds);
        }

        /// <summary>
        /// Departure plus the summed driving time, plus the arrival time of each placement-0 break.
        /// Waiting and service time are left out.
        /// </summary>
        [SpecialName]
        public DateTime EstimatedArrival()
        {
            DateTime arrival = this.DepartureTime() + this.ScheduledTime();
            if (this.breaks != null)
            {
                foreach (RouteVisit visit in this.breaks)
                {
                    if ((int)visit.GetPlacement() == 0)
                        arrival += visit.GetArrivalTime();
                }
            }
            return arrival;
        }

        [SpecialName]
        public RouteMode Mode()
        {
            return this.mode;
        }

        [SpecialName]
        public void Mode(RouteMode value)
        {
            this.mode = value;
        }

        /// <summary>
        ///   Provision duration will be recalculated afterwards. </summary>
        public List<RouteVisit> Breaks
        {
            get
            {
                return this.breaks;
            }
            // Every visit must report this route as its segment, or the setter throws before
            // anything changes. A null list is accepted. After assignment, Recalculate(true) folds
            // the breaks into the totals, except on a precomputed route.
            set
            {
                if (value != null)
                {
                    for (int index = 0; index < value.Count; ++index)
                    {
                        if (value[index].GetSegment() != this)
                            throw new InvalidOperationRouteException(Resources.StringTable.GetString210());
                    }
                }
                this.breaks = value;
                this.Recalculate(true);
            }
        }

        /// <summary>
        /// Returns the summed break arrival seconds that Initialize collected.
        /// </summary>
        [SpecialName]
        public TimeSpan TotalTravelTime()
        {
            return TimeSpan.FromSeconds(this.breakSeconds);
        }

        [SpecialName]
        public bool IsWithinWindow()
        {
            return this.withinWindow;
        }

        /// <summary>
        /// True when the origin or the destination has a time window.
        /// </summary>
        [SpecialName]
        public bool HasRestrictedEnds()
        {
            if (!this.origin.HasTimeWindow)
                return this.destination.HasTimeWindow;
            return true;
        }

        /// <summary>
        ///   Gets all the coordinates of the route, also the shape points between the nodes.
        /// </summary>
        [SpecialName]
        public PointD[] Geometry()
        {
            // A single-node route has no links, so its node's own coordinates are returned.
            if (this.NodeCount == 1)
                return new PointD[1]
    {
      new PointD(this.calculator.Network.GetNodeX(this.nodeIndices[0]), this.calculator.Network.GetNodeY(this.nodeIndices[0]))
    };
            List<PointD> points = new List<PointD>();
            for (int index1 = 0; index1 < this.NodeCount - 1; ++index1)
            {
                PointD[] linkPoints = this.calculator.Network.GetOrientedGeometry(this.nodeIndices[index1], this.nodeIndices[index1 + 1]);
                for (int index2 = 0; index2 < linkPoints.Length; ++index2)
                {
                    // A point equal to the last point already added is skipped, so the shared
                    // endpoint of two consecutive links appears only once.
                    if (points.Count == 0 || linkPoints[index2] != points[points.Count - 1])
                        points.Add(linkPoints[index2]);
                }
            }
            // A route with no nodes gives an empty array.
            return points.ToArray();
        }

        /// <summary>
        ///   Gets the rectangle that covers the path.
        /// </summary>
        [SpecialName]
        public RectangleD Bounds()
        {
            // Requires at least one point, because the bounds start from the first one.
            PointD[] points = this.Geometry();
            double maxX;
            double minX = maxX = points[0].X;
            double maxY;
            double minY = maxY = points[0].Y;
            for (int index = 1; index < points.Length; ++index)
            {
                if (minX > points[index].X)
                    minX = points[index].X;
                if (minY > points[index].Y)
                    minY = points[index].Y;
                if (maxX < points[index].X)
                    maxX = points[index].X;
                if (maxY < points[index].Y)
                    maxY = points[index].Y;
            }
            // The corners are passed as minimum X and Y, then maximum X and Y.
            return new RectangleD(minX, minY, maxX, maxY);
        }

        [SpecialName]
        public RoadDescriptionList Navigator()
        {
            // Created lazily and cached until the next Initialize clears it.
            if (this.navigator == null)
                this.navigator = new RoadDescriptionList(this.calculator.Network, this);
            return this.navigator;
        }

        /// <summary>
        ///   Number of nodes. </summary>
        public int NodeCount
        {
            get
            {
                if (this.nodeIndices != null)
                    return this.nodeIndices.Length;
                return 0;
            }
        }

        /// <summary>
        ///   Number of segments. </summary>
        [SpecialName]
        public int LastIndex()
        {
            // One less than the node count, which equals the number of links. A cleared route
            // returns 0.
            if (this.nodeIndices != null)
                return this.nodeIndices.Length - 1;
            return 0;
        }

        /// <summary>
        ///   Node instances. </summary>
        [SpecialName]
        public NetworkNode[] Stops()
        {
            return this.BuildStops();
        }

        /// <summary>
        /// Creates a new NetworkNode object for every call and every index. Returns null when the
        /// route has no nodes.
        /// </summary>
        public NetworkNode[] BuildStops()
        {
            if (this.nodeIndices == null || this.nodeIndices.Length == 0)
                return null;
            NetworkNode[] nodes = new NetworkNode[this.nodeIndices.Length];
            for (int index = 0; index < this.nodeIndices.Length; ++index)
                nodes[index] = NetworkNode.Create(this.calculator.Network, this.nodeIndices[index]);
            return nodes;
        }

        public NetworkNode GetStop(int _i)
        {
            return this.calculator.Network.GetNode(this.nodeIndices[_i]);
        }

        public int GetNodeId(int _i)
        {
            return this.nodeIndices[_i];
        }

        /// <summary>
        ///   The start point of the path. </summary>
        public NetworkNode FirstStop
        {
            get
            {
                return NetworkNode.Create(this.calculator.Network, this.FirstNodeId());
            }
        }

        /// <summary>
        ///   The start point of the path. </summary>
        [SpecialName]
        public int FirstNodeId()
        {
            // Returns -1 when the node array has been cleared.
            if (this.nodeIndices == null)
                return -1;
            return this.nodeIndices[0];
        }

        public NetworkNode LastStop
        {
            get
            {
                return NetworkNode.Create(this.calculator.Network, this.LastNodeId());
            }
        }

        [SpecialName]
        public int LastNodeId()
        {
            if (this.nodeIndices == null)
                return -1;
            return this.nodeIndices[this.nodeIndices.Length - 1];
        }

        [SpecialName]
        public RouteLink[] Links()
        {
            return this.BuildLinks();
        }

        public RouteLink[] BuildLinks()
        {
            // Needs at least two nodes for a link and returns null otherwise. Link i joins node i
            // to node i+1.
            if (this.nodeIndices == null || this.nodeIndices.Length < 2)
                return null;
            RouteLink[] links = new RouteLink[this.nodeIndices.Length - 1];
            for (int index = 0; index < this.nodeIndices.Length - 1; ++index)
                links[index] = RouteLink.FromNodeIds(this.calculator.Network, this.nodeIndices[index], this.nodeIndices[index + 1]);
            return links;
        }

        /// <summary>
        /// Looks up each link id from the network by the pair of nodes at both ends.
        /// </summary>
        public int[] LinkIds()
        {
            if (this.nodeIndices == null || this.nodeIndices.Length < 2)
                return null;
            int[] linkIds = new int[this.nodeIndices.Length - 1];
            for (int index = 0; index < this.nodeIndices.Length - 1; ++index)
                linkIds[index] = this.calculator.Network.FindLinkBetween(this.nodeIndices[index], this.nodeIndices[index + 1]);
            return linkIds;
        }

        public RouteLink GetLink(int _i)
        {
            return RouteLink.FromNodeIds(this.calculator.Network, this.nodeIndices[_i], this.nodeIndices[_i + 1]);
        }

        public int GetLinkId(int _i)
        {
            return this.calculator.Network.FindLinkBetween(this.nodeIndices[_i], this.nodeIndices[_i + 1]);
        }

        /// <summary>
        /// Returns the live array, so writing to it changes the route without recalculating.
        /// </summary>
        public int[] NodeIds
        {
            get
            {
                return this.nodeIndices;
            }
        }

        /// <summary>
        ///   The value of the cost that is optimised.</summary>
        [SpecialName]
        public double TotalCost()
        {
            // For time routes the total includes waiting, service and breaks. Other kinds use the
            // last per-node cost.
            if (this.options.GetRouteKind() == ComputeMode.RUNS_TIME)
                return this.TotalSeconds;
            return this.GetCostAt(this.nodeIndices.Length - 1);
        }

        public double ReliabilityEstimate
        {
            get
            {
                // Returns -1 when the network has no weights or when no cost function is found.
                if (!this.calculator.Network.HasWeights)
                    return -1.0;
                CostFunction function = null;
                // A cost function on the time profile takes priority over the options'
                // constraints. GetReliableTime uses the same order.
                if (this.timeProfile != null && this.timeProfile.Profile != null)
                    function = this.timeProfile.Profile;
                else
                    function = this.options.GetConstraints();
                if (function == null)
                    return -1.0;
                // Evaluated on the total seconds without break arrival seconds, together with the
                // total distance.
                return function.GetCost(this.TotalSeconds - this.breakSeconds, this.TotalDistance, true);
            }
        }

        public double TotalDistance
        {
            get
            {
                return this.GetDistance(this.nodeIndices.Length - 1);
            }
        }

        public double TotalSeconds
        {
            get
            {
                // Driving time at the last node + waiting + service + break seconds − break extra
                // seconds. For example, 1800 + 300 + 600 + 0 − 0 = 2700 s.
                return this.GetCumulativeTime(this.nodeIndices.Length - 1) + this.waitingSeconds + this.restSeconds + this.breakSeconds - this.adjustmentSeconds;
            }
        }

        [SpecialName]
        public TimeSpan TotalDuration()
        {
            return TimeSpan.FromSeconds(this.TotalSeconds);
        }

        [SpecialName]
        public TimeSpan ScheduledTime()
        {
            // Only the summed driving time at the last node. Waiting, service and break time are
            // not added.
            return TimeSpan.FromSeconds(this.GetCumulativeTime(this.nodeIndices.Length - 1));
        }

        public TimeSpan GetDuration(bool _includeService)
        {
            // With _includeService set, service time is included along with waiting.
            if (_includeService)
                return TimeSpan.FromSeconds(this.restSeconds + this.waitingSeconds);
            return TimeSpan.FromSeconds(this.waitingSeconds);
        }

        [SpecialName]
        public TimeSpan WaitingTime()
        {
            return TimeSpan.FromSeconds(this.waitingSeconds);
        }

        [SpecialName]
        public TimeSpan RestingTime()
        {
            return TimeSpan.FromSeconds(this.restSeconds);
        }

        [SpecialName]
        public RouteSegment TimeProfile()
        {
            return this.timeProfile;
        }

        [SpecialName]
        public void TimeProfile(RouteSegment value)
        {
            this.timeProfile = value;
        }

        [SpecialName]
        public bool HasWaiting()
        {
            return this.waitingSeconds > 0.0;
        }

        [SpecialName]
        public double AverageSpeed()
        {
            // Converts the distance from the graph's unit to kilometres and the driving seconds to
            // hours, then converts the result to the graph's speed unit. For example, 30 km over
            // 1800 s is 0.5 h, which gives 60 km/h. Zero driving time returns 0.
            double kilometres = this.Graph().DistanceGrid.ConvertDistance(this.TotalDistance, this.Graph().ElevationUnit, RenroRo.Network.Unit.Kilometer);
            double hours = this.drivingSeconds / 3600.0;
            if (hours == 0.0)
                return 0.0;
            return this.Graph().DistanceGrid.ConvertSpeed(kilometres / hours, RenroRo.Network.SpeedUnit.KmPerHour, this.Graph().SpeedMeasure());
        }

        public double GetDistance(int _i)
        {
            return this.distances[_i];
        }

        public double GetCumulativeTime(int _i)
        {
            // Returns -1 for any index when the network has no weights.
            if (!this.calculator.Network.HasWeights)
                return -1.0;
            return this.cumulativeTimes[_i];
        }

        public double GetReliableTime(int _i)
        {
            if (!this.calculator.Network.HasWeights)
                return -1.0;
            CostFunction function = null;
            if (this.timeProfile != null && this.timeProfile.Profile != null)
                function = this.timeProfile.Profile;
            else
                function = this.options.GetConstraints();
            if (function == null)
                return -1.0;
            // The stored distance is converted from the network's unit to the cost function's unit
            // before the cost is evaluated together with the time at node _i.
            double distance = this.calculator.Network.DistanceGrid.ConvertDistance(this.distances[_i], this.calculator.Network.ElevationUnit, function.GetDistanceUnit());
            return function.GetCost(this.cumulativeTimes[_i], distance, true);
        }

        public double GetCostAt(int _i)
        {
            // Chooses the per-node value that matches the route's cost kind. FUEL and
            // RUNS_DISTANCE both map to distance. Any other kind throws.
            switch (this.options.GetRouteKind())
            {
                case ComputeMode.FUEL:
                    return this.GetDistance(_i);
                case ComputeMode.RUNS_TOLL_EURO:
                    return this.GetReliableTime(_i);
                case ComputeMode.RUNS_TIME:
                    return this.GetCumulativeTime(_i);
                case ComputeMode.RUNS_DISTANCE:
                    return this.GetDistance(_i);
                default:
                    throw new InvalidOperationRouteException(Resources.StringTable.GetString211() + this.options.GetRouteKind());
            }
        }

        public NetworkNode this[int _i]
        {
            get
            {
                return NetworkNode.Create(this.calculator.Network, this.nodeIndices[_i]);
            }
            // Replaces one node index only. Distances and times are not updated until Recalculate
            // runs.
            set
            {
                this.nodeIndices[_i] = value.Index;
            }
        }

        /// <summary>
        /// Two routes are equal when their node sequences match, when the distance and time entries
        /// for every node except the last match, and when their total distances round to the same
        /// value at five decimals. Waiting, service and break totals are not compared.
        /// </summary>
        public override bool Equals(object _o)
        {
            Route2 other = _o as Route2;
            if (other == null)
                return false;
            // A route with a null node array equals only another route whose node array is also
            // null.
            if (this.nodeIndices == null != (other.nodeIndices == null))
                return false;
            if (this.nodeIndices == null)
                return true;
            if (this.nodeIndices.Length != other.nodeIndices.Length)
                return false;
            if (this.nodeIndices.Length > 1)
            {
                if (this.cumulativeTimes.Length != other.cumulativeTimes.Length)
                    return false;
                if (this.distances.Length != other.distances.Length)
                    return false;
            }
            for (int index = 0; index < this.nodeIndices.Length; ++index)
            {
                if (this.nodeIndices[index] != other.nodeIndices[index])
                    return false;
                if (index < this.nodeIndices.Length - 1 && (this.distances[index] != other.distances[index] || this.cumulativeTimes[index] != other.cumulativeTimes[index]))
                    return false;
            }
            if (Math.Round(this.TotalDistance, 5) == Math.Round(other.TotalDistance, 5))
                return true;
            return false;
        }

        public override int GetHashCode()
        {
            // Mixes the reliability estimate, total distance and total seconds with fixed weights
            // and truncates the result to an int.
            return (int)(this.ReliabilityEstimate * 3.3245 + this.TotalDistance * 123.1250132 + this.TotalSeconds * 3456.844532);
        }

        public override string ToString()
        {
            // Chooses a resource-string layout for each cost kind. The kind's own measure comes
            // first.
            switch (this.options.GetRouteKind())
            {
                case ComputeMode.FUEL:
                    return Resources.StringTable.GetString212() + this.TotalDistance + Resources.StringTable.GetString213() + this.TotalSeconds + Resources.StringTable.GetString214() + this.ReliabilityEstimate;
                case ComputeMode.RUNS_TOLL_EURO:
                    return Resources.StringTable.GetString215() + this.ReliabilityEstimate + Resources.StringTable.GetString216() + this.TotalDistance + Resources.StringTable.GetString213() + this.TotalSeconds;
                case ComputeMode.RUNS_TIME:
                    return Resources.StringTable.GetString217() + this.TotalSeconds + Resources.StringTable.GetString216() + this.TotalDistance + Resources.StringTable.GetString214() + this.ReliabilityEstimate;
                case ComputeMode.RUNS_DISTANCE:
                    return Resources.StringTable.GetString218() + this.TotalCost();
                default:
                    return Resources.StringTable.GetString219();
            }
        }

        /// <summary>
        /// Returns the index of the first link whose id matches, which is also the index of the
        /// link's start node in the path. Returns -1 otherwise.
        /// </summary>
        public int IndexOfLink(RouteLink _link)
        {
            if (this.nodeIndices == null || this.nodeIndices.Length == 0)
                return -1;
            for (int index = 0; index < this.nodeIndices.Length - 1; ++index)
            {
                if (this.calculator.Network.FindLinkBetween(this.nodeIndices[index], this.nodeIndices[index + 1]) == _link.LinkId())
                    return index;
            }
            return -1;
        }

        public bool ContainsLink(RouteLink _link)
        {
            for (int index = 0; index < this.NodeCount - 1; ++index)
            {
                if (this.calculator.Network.FindLinkBetween(this.nodeIndices[index], this.nodeIndices[index + 1]) == _link.LinkId())
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Adds the node's index to a new array one entry longer. The timing arrays keep their old
        /// length until Recalculate runs.
        /// </summary>
        public void Add(NetworkNode _item)
        {
            int[] grown = new int[this.Count + 1];
            for (int index = 0; index < this.Count; ++index)
                grown[index] = this.nodeIndices[index];
            grown[this.Count] = _item.Index;
            this.nodeIndices = grown;
        }

        /// <summary>
        /// Drops the nodes and both timing arrays. Afterwards Count is 0, and the first and last
        /// node ids are -1.
        /// </summary>
        public void Clear()
        {
            this.nodeIndices = null;
            this.cumulativeTimes = null;
            this.distances = null;
        }

        public bool Contains(NetworkNode _item)
        {
            for (int index = 0; index < this.Count; ++index)
            {
                if (this.nodeIndices[index] == _item.Index)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Builds a NetworkNode object for each index through the indexer and writes it starting at
        /// _arrayIndex.
        /// </summary>
        public void CopyTo(NetworkNode[] _array, int _arrayIndex)
        {
            for (int index = 0; index < this.Count; ++index)
                _array[_arrayIndex + index] = this[index];
        }

        /// <summary>
        ///   Number of nodes. </summary>
        public int Count
        {
            get
            {
                if (this.nodeIndices != null)
                    return this.nodeIndices.Length;
                return 0;
            }
        }

        /// <summary>
        ///   Inherited. Always false. </summary>
        public bool IsReadOnly
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Removes only the first occurrence of the node and leaves the timing arrays unchanged.
        /// </summary>
        public bool Remove(NetworkNode _item)
        {
            for (int index = 0; index < this.Count; ++index)
            {
                if (this.nodeIndices[index] == _item.Index)
                {
                    this.nodeIndices = ArrayMethods.RemoveAndResize<int>(this.nodeIndices, index);
                    return true;
                }
            }
            return false;
        }

        public IEnumerator<NetworkNode> GetEnumerator()
        {
            // Turns the indices into node objects when enumeration starts, so later edits to the
            // route do not affect an enumerator already in use.
            return new StopEnumerator(this.calculator.Network.ToNodes(this.nodeIndices));
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return new StopEnumerator(this.calculator.Network.ToNodes(this.nodeIndices));
        }

        public int IndexOf(NetworkNode _item)
        {
            for (int index = 0; index < this.nodeIndices.Length; ++index)
            {
                if (this.nodeIndices[index] == _item.Index)
                    return index;
            }
            return -1;
        }

        /// <summary>
        /// Grows the node array by one entry, then calls ArrayMethods.Insert to put the new node's
        /// index at the given position. The timing arrays are left as they are.
        /// </summary>
        public void Insert(int index, NetworkNode _item)
        {
            Array.Resize<int>(ref this.nodeIndices, this.nodeIndices.Length + 1);
            ArrayMethods.Insert<int>(this.nodeIndices, _item.Index, index);
        }

        public void RemoveAt(int index)
        {
            this.nodeIndices = ArrayMethods.RemoveAndResize<int>(this.nodeIndices, index);
        }

        /// <summary>
        /// In Initialize, Scheduled and Fixed trigger the destination time-window check. The alias
        /// names share the numeric values of the first five members.
        /// </summary>
        public enum RouteMode
        {
            Distance,
            Time,
            Hybrid,
            Scheduled,
            Fixed,
            // The names RouteChain gives its section modes: None for independent sections,
            // Forward/Backward for the Start/End chain modes and Reference/ReverseReference for the
            // chain modes of the same name, which check the destination's time window.
            Normal = Distance,
            None = Normal,
            Default = Normal,
            Forward = Time,
            Backward = Hybrid,
            Reference = Scheduled,
            ReverseReference = Fixed,
        }

        /// <summary>
        /// Walks a fixed array of node objects. The position starts before the first element, so
        /// MoveNext must be called before Current is read.
        /// </summary>
        private class StopEnumerator : IEnumerator<NetworkNode>, IDisposable, IEnumerator
        {
            private NetworkNode[] nodes;
            private int position = -1;

            public StopEnumerator(NetworkNode[] arr)
            {
                nodes = arr;
            }

            public NetworkNode Current
            {
                get
                {
                    return nodes[position];
                }
            }

            public void Dispose()
            {
            }

            object IEnumerator.Current
            {
                get
                {
                    return Current;
                }
            }

            public bool MoveNext()
            {
                // Moves the position forward on every call and returns false once it passes the
                // last element.
                if (++position >= nodes.Length)
                    return false;
                return true;
            }

            public void Reset()
            {
                // Puts the position back before the first element, so enumeration can start again.
                position = -1;
            }
        }
    }
}
