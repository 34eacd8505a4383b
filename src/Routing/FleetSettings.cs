/*
 * Holds the settings and per-route figures used by fleet routing: search limits, a calculator that
 * computes and caches cost and time figures for one route, a container for route segments, the
 * segment type itself, and a coordinate struct. The calculator fills its figures lazily: reading
 * any of its cost or time properties triggers a single LoadStatistics call. LoadStatistics either
 * asks the route for a full timeline (when splitting is on) or for a single total cost. Route,
 * UseSplitting, UseCapacity and StartIndex must therefore be set before the first such read.
 * PointD compares points by X and Y only.
 */
using System;

namespace Routing
{
    
    using RenroRo.Shared;

    internal class SearchLimits
    {

        private TimeSpan timeLimit;

        private double threshold;

        private double ratio;

        public TimeSpan TimeLimit
        {
            get { return this.timeLimit; }
            set { this.timeLimit = value; }
        }

        public double Threshold
        {
            get { return this.threshold; }
            set { this.threshold = value; }
        }

        public double Ratio
        {
            get { return this.ratio; }
            set { this.ratio = value; }
        }
        
        /// <summary>
        /// Defaults are an eight-hour time limit, a threshold of 2 and a ratio of 0; callers change
        /// them through the setters.
        /// </summary>
        public SearchLimits()
        {
            this.TimeLimit = System.TimeSpan.FromHours(8);
            this.Threshold = 2;
            this.Ratio = 0;
        }
    }

    internal class FleetRouteCalculator
    {

        /// <summary>
        /// Also serves as the load marker: -1 means the figures have not been computed yet, and
        /// every cost or time getter checks it before returning a value.
        /// </summary>
        private double firstCost;

        private double secondCost;

        private double secondTime;

        private double firstTime;

        private double lateness;

        private double totalCost;

        private double extraCost;

        private double slack;

        /// <summary>
        /// When set, the route calls receive the start index as a short and 1 as the last two
        /// position arguments, instead of -1 for both.
        /// </summary>
        private bool useCapacity;

        /// <summary>
        /// Selects the full ComputeTimeline path in LoadStatistics instead of a single total-cost
        /// call.
        /// </summary>
        private bool useSplitting;

        private FleetCalculationOptions options;

        /// <summary>
        /// Cast to short when passed to the route, so it must stay within the short range.
        /// </summary>
        private int startIndex;

        private RenroRo.FleetRoute.FleetRoute route;

        private RouteStop startVehicle;

        private RouteStop endVehicle;

        private RouteStop[] vehicles;

        private int vehicleCount;

        private App.Routing.FleetRouteCalculator settings;

        private App.Routing.FleetRouteCalculator.FleetRouteOptions settingsKind;

        private RouteSegment segment;

        private double weight;

        private Measurement stats;

        /// <summary>
        /// Create the calculator from the calculation options
        /// </summary>
        internal FleetRouteCalculator(FleetCalculationOptions options)
        {
            this.options = options;
            this.Settings = options.Equipment;
            this.SettingsKind = options.EquipmentKind;
            // Setting the marker to -1 makes the first read of any cost or time property compute
            // the figures.
            this.firstCost = -1;
        }

        internal RenroRo.FleetRoute.FleetRoute Route
        {
            get { return this.route; }
            set { this.route = value; }
        }

        internal bool UseCapacity
        {
            get { return this.useCapacity; }
            set { this.useCapacity = value; }
        }

        internal bool UseSplitting
        {
            get { return this.useSplitting; }
            set { this.useSplitting = value; }
        }

        internal int StartIndex
        {
            get { return this.startIndex; }
            set { this.startIndex = value; }
        }
        
        /// <summary>
        /// Runs its work only while firstCost is -1, and nothing else in this class resets that
        /// marker. Once computed, the figures stay cached even if Route, UseCapacity, UseSplitting
        /// or StartIndex change later.
        /// </summary>
        private void LoadStatistics()
        {
            // stats not loaded yet?
            if (this.firstCost == -1)
            {
                // load of heavy stats...
                if (this.useSplitting)
                {
                    // Receives the feasibility result of ComputeTimeline, which is not stored.
                    bool feasible;
                    if (this.useCapacity)
                        this.route.ComputeTimeline(this.options, this.options.UseTimeWindows, -1, -1, -1, -1, (short)this.startIndex, 1, out feasible, out this.firstCost, out this.firstTime, out this.secondCost, out this.lateness, out this.secondTime, out this.extraCost, out this.slack);
                    else
                        this.route.ComputeTimeline(this.options, this.options.UseTimeWindows, -1, -1, -1, -1, -1, -1, out feasible, out this.firstCost, out this.firstTime, out this.secondCost, out this.lateness, out this.secondTime, out this.extraCost, out this.slack);
                    // The total sums both costs and both times; for example, 10 + 5 + 3 + 2 = 20.
                    // lateness, extraCost and slack are fetched but not added.
                    this.totalCost = this.firstCost + this.secondCost + this.firstTime + this.secondTime;

                    // Returning here keeps the timeline figures from being overwritten by the
                    // single-total branch below.
                    return;
                }

                // non-heavy calculation
                if (this.useCapacity)
                    this.totalCost = this.route.CostOfSegmentMove(this.options, (short)this.startIndex, 1);
                else
                    this.totalCost = this.route.ComputeTotalCost(this.options);
                
                // In cost mode FirstCost mirrors the total. In any other mode it is 0, so only
                // TotalCost carries the value.
                if (this.options.Solver == ComputeMode.Cost)
                    this.firstCost = this.totalCost;
                else
                    this.firstCost = 0;
                // The single-total calls return no split figures, so the remaining parts are
                // zeroed.
                this.secondCost = 0;
                this.firstTime = 0;
                this.secondTime = 0;
            }
        }

        /// <summary>
        /// The chained assignment sets the startIndex field first and then gives VehicleCount the
        /// same value; for example, passing 3 makes both 3.
        /// </summary>
        internal void SetStartIndexAndCount(int value)
        {
            // call setter
            this.VehicleCount = this.startIndex = value;
        }

        public RouteStop StartVehicle
        {
            get { return this.startVehicle; }
            internal set { this.startVehicle = value; }
        }

        public RouteStop EndVehicle
        {
            get { return this.endVehicle; }
            internal set { this.endVehicle = value; }
        }

        public RouteStop[] Vehicles
        {
            get { return this.vehicles; }
            internal set { this.vehicles = value; }
        }

        public int VehicleCount
        {
            get { return this.vehicleCount; }
            internal set { this.vehicleCount = value; }
        }

        public App.Routing.FleetRouteCalculator Settings
        {
            get { return this.settings; }
            internal set { this.settings = value; }
        }

        public App.Routing.FleetRouteCalculator.FleetRouteOptions SettingsKind
        {
            get { return this.settingsKind; }
            internal set { this.settingsKind = value; }
        }

        public RouteSegment Segment
        {
            get { return this.segment; }
            internal set { this.segment = value; }
        }

        public double Weight
        {
            get { return this.weight; }
            internal set { this.weight = value; }
        }

        public Measurement Stats
        {
            get { return this.stats; }
            internal set { this.stats = value; }
        }
        
        public double TotalCost
        {
            get
            {
                // All five getters test the same marker, so whichever is read first computes the
                // figures for all of them.
                if (this.firstCost == -1)
                    this.LoadStatistics();
                return this.totalCost;
            }
        }

        public double FirstCost
        {
            get
            {
                if (this.firstCost == -1)
                    this.LoadStatistics();
                return this.firstCost;
            }
        }

        public double FirstTime
        {
            get
            {
                if (this.firstCost == -1)
                    this.LoadStatistics();
                return this.firstTime;
            }
        }

        public double SecondCost
        {
            get
            {
                if (this.firstCost == -1)
                    this.LoadStatistics();
                return this.secondCost;
            }
        }

        public double SecondTime
        {
            get
            {
                if (this.firstCost == -1)
                    this.LoadStatistics();
                return this.secondTime;
            }
        }
    }

    /// <summary>
    /// Container for route segments
    /// </summary>
    internal class SegmentList
    {
        private RouteSegment[] segments;

        private bool isClosed;

        private bool isValid;

        public RouteSegment[] Segments
        {
            get { return this.segments; }
            set { this.segments = value; }
        }

        public bool IsClosed
        {
            get { return this.isClosed; }
            set { this.isClosed = value; }
        }

        public bool IsValid
        {
            get { return this.isValid; }
            set { this.isValid = value; }
        }

        public SegmentList()
        {
            // A new list starts out valid. The array constructors chain here, so they start valid
            // as well.
            this.IsValid = true;
        }

        public SegmentList(RouteSegment[] segments)
            : this()
        {
            this.Segments = segments;
        }

        public SegmentList(System.Collections.Generic.List<RouteSegment> segments)
            : this()
        {
            // ToArray copies the list, so later changes to the list do not reach this container.
            this.Segments = segments.ToArray();
        }
    }

    internal class RouteSegment
    {

        private App.Routing.RoutingTable location;

        private double distance;

        private double duration;

        private CostFunction profile;

        private int order;

        private bool isFixed;

        private object tag;

        private string name;

        private int index;

        public App.Routing.RoutingTable Location
        {
            get { return this.location; }
            set { this.location = value; }
        }

        public double Distance
        {
            get { return this.distance; }
            set { this.distance = value; }
        }

        public double Duration
        {
            get { return this.duration; }
            set { this.duration = value; }
        }

        public CostFunction Profile
        {
            get { return this.profile; }
            set { this.profile = value; }
        }

        public int Order
        {
            get { return this.order; }
            set { this.order = value; }
        }

        public bool IsFixed
        {
            get { return this.isFixed; }
            set { this.isFixed = value; }
        }

        [System.Xml.Serialization.XmlIgnore]
        public object Tag
        {
            get { return this.tag; }
            set { this.tag = value; }
        }

        public string Name
        {
            get { return this.name; }
            set { this.name = value; }
        }

        public int Index
        {
            get { return this.index; }
            set { this.index = value; }
        }

        /// <summary>
        /// Distance, Index and Order start at -1. Duration starts at 1, and Location gets a fresh
        /// table so it is never null after construction.
        /// </summary>
        public RouteSegment()
        {
            this.Duration = 1;
            this.Distance = -1;
            this.IsFixed = false;
            this.Index = -1;
            this.Order = -1;
            this.Location = new App.Routing.RoutingTable();
        }

        /// <summary>
        /// MemberwiseClone is shallow: the copy shares Location, Profile and Tag with the original,
        /// and only the value fields are independent.
        /// </summary>
        public RouteSegment Clone()
        {
            return (RouteSegment)base.MemberwiseClone();
        }

        public RouteSegment(App.Routing.RoutingTable location)
            : this()
        {
            this.Location = location;
        }

        public RouteSegment(App.Routing.RoutingTable location, double distance)
            : this(location)
        {
            this.Distance = distance;
        }

        /// <summary>
        /// Chains to the parameterless constructor rather than the one-argument and two-argument
        /// ones, and is the only constructor that validates the duration.
        /// </summary>
        public RouteSegment(App.Routing.RoutingTable location, double distance, double duration)
            : this()
        {
            this.Location = location;
            this.Distance = distance;
            // A duration of zero or less throws before Duration is assigned; the other
            // constructors leave the default of 1.
            if (duration <= 0)
                throw new RenroRo.Shared.InvalidArgumentRouteException(Resources.StringTable.GetString309());
            this.Duration = duration;
        }

        public override string ToString()
        {
            // A non-empty Name wins. Otherwise the text is a string-table prefix followed by the
            // location's own text.
            if (this.Name != null && this.Name.Length > 0)
                return this.Name;
            return Resources.StringTable.GetString310() + this.Location.ToString();
        }
    }
}

namespace RenroRo.Shared
{
    /// <summary>
    /// Contains a double precision coordinate.
    /// Used by distance matrix, fixed points
    /// </summary>
    [Serializable]
    public struct PointD
    {
        // x ccordinate
        public double X;

        // y coordinate
        public double Y;

        // is this a fixed point, i.e. a warehouse or a depot?
        public bool IsFixed;

        public PointD(double x, double y)
        {
            X = x;
            Y = y;
            IsFixed = false;
        }

        public override bool Equals(Object obj)
        {
            var other = (PointD)obj;
            // IsFixed is not compared, so a depot and an ordinary point at the same coordinates
            // count as equal.
            return other.X == X && other.Y == Y;
        }

        public override int GetHashCode()
        {
            // The hash is the truncated product X·Y·1000 modulo int.MaxValue; for example, (2, 3)
            // gives 6000. (3, 2) gives the same value, and equal points always share a hash.
            return (int) (X * Y * 1000 % int.MaxValue);
        }

        public override string ToString()
        {
            return X + Resources.StringTable.GetString15() + Y;
        }

        public static bool operator ==(PointD p1, PointD p2)
        {
            // Matches Equals and likewise ignores IsFixed.
            return p1.X == p2.X && p1.Y == p2.Y;
        }

        public static bool operator !=(PointD p1, PointD p2)
        {
            // The exact negation of ==: any differing coordinate makes the points unequal.
            return p1.X != p2.X || p1.Y != p2.Y;
        }
    }
}
