using System;
using App.Routing;
using RenroRo.Shared;

namespace Routing
{
    /// <summary>
    /// The problem handed to the fleet search: the stops as constraint rules (index 0 the depot),
    /// their cost matrices, the vehicles, the limits and the flags derived from the request.
    /// App.Routing.FleetRouteCalculator.CalculateRoute fills it; FleetSearch may adjust the flags
    /// and swap the matrices while it runs.
    /// </summary>
    internal class FleetCalculationOptions
    {
        /// <summary>The router that built the problem.</summary>
        internal App.Routing.FleetRouteCalculator Equipment { get; set; }

        /// <summary>The request: its Start is the depot, its Destinations the stops 1..n.</summary>
        internal App.Routing.FleetRouteCalculator.FleetRouteOptions EquipmentKind { get; set; }

        /// <summary>A copy of the router's route options.</summary>
        internal RouteOptions Fleet { get; set; }

        internal ComputeMode Solver { get; set; }

        internal double[][] CostMatrix { get; set; }

        /// <summary>Distance and time pairs, used instead of CostMatrix by TimeAndDistance.</summary>
        internal Coordinate[][] SegmentMatrix { get; set; }

        /// <summary>Per stop, the other stops ordered by nearness (set by FleetSearch).</summary>
        internal short[][] IndexMatrix { get; set; }

        internal ConstraintRule[] Constraints { get; set; }

        internal RouteSegment[] Vehicles { get; set; }

        internal int VehicleCount { get; set; }

        internal RoutingTable Cache { get; set; }

        internal RouteSchedule Evaluator { get; set; }

        internal NodeFilter Schedule { get; set; }

        internal TimeWindowCostOptions TimeWindowCost { get; set; }

        internal FleetCalculationTiming Timing { get; set; }

        internal Crc32Calculator Checksummer { get; set; }

        internal SearchLimits Observer { get; set; }

        internal DateTime StartTime { get; set; }

        internal double MinTimeCost { get; set; }

        internal double MaxTimeCost { get; set; }

        internal double StartOffset { get; set; }

        internal double DistanceWeight { get; set; }

        internal double TimeWeight { get; set; }

        /// <summary>Travel time limit of a route in seconds; 1e+100 is no limit.</summary>
        internal double MaxLoad { get; set; }

        /// <summary>Longest wait before a time window in seconds; 1e+100 is no limit.</summary>
        internal double MaxDistance { get; set; }

        /// <summary>Waiting time limit of a route in seconds; 1e+100 is no limit.</summary>
        internal double MaxDuration { get; set; }

        /// <summary>Cost of one second of lateness when overtime is allowed.</summary>
        internal double MaxWaitSeconds { get; set; }

        /// <summary>
        /// Time windows are to be ignored: FleetSearch then turns penalties off and prices the
        /// routes with BasicCost.
        /// </summary>
        internal bool AllowReturnToDepot
        {
            get { return TimeWindowCost == TimeWindowCostOptions.IgnoreTimeWindows; }
        }

        internal bool UsePriorities { get; set; }
        internal bool AllowBreaks { get; set; }
        internal bool UseTimeWindows { get; set; }
        internal bool AllowOvertime { get; set; }
        internal bool OptimizeTime { get; set; }
        internal bool AllowEmptyRoutes { get; set; }
        internal bool ReportProgress { get; set; }
        internal bool OptimizeDistance { get; set; }
        internal bool AllowPartialService { get; set; }
        internal bool RoundTrips { get; set; }
        internal bool AllowCapacityOverflow { get; set; }
        internal bool UseCache { get; set; }
        internal bool AllowSplitDelivery { get; set; }
        internal bool LogDetails { get; set; }
        internal bool StopOnFirstError { get; set; }
        internal bool ReuseSolutions { get; set; }
        internal bool KeepHistory { get; set; }
        internal bool PreferShortRoutes { get; set; }
        internal bool BalanceLoad { get; set; }
        internal bool ForceFullSearch { get; set; }
        internal bool ParallelEvaluation { get; set; }
        internal bool TrackStatistics { get; set; }

        /// <summary>The cost matrix is symmetric, so reversed legs cost the same (set by FleetSearch).</summary>
        internal bool ValidateInput { get; set; }

        internal FleetCalculationOptions()
        {
            StartOffset = 1d;
            DistanceWeight = 1d;
            MaxLoad = 1e+100;
            MaxDistance = 1e+100;
            MaxDuration = 1e+100;
            MaxWaitSeconds = 1d;
            TimeWeight = -1d;
        }
    }
}
