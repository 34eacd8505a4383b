using System;
using App.Routing;

namespace Routing
{
    /// <summary>
    /// What the fleet search knows of one stop: index 0 is the depot, index i is destination
    /// i - 1. Times are seconds after the planned start of the tour. The lower-case fields are
    /// read directly by FleetRoute; the properties are the same figures for the other readers.
    /// </summary>
    internal class ConstraintRule
    {
        // The stop's load; shared with the RouteStop, so group masks set on the stops are seen.
        internal RouteCandidate cargo;

        internal double serviceTime;

        // Window bounds; endTime is float.MaxValue when there is no deadline.
        internal float startTime;

        internal float endTime;

        internal bool hasDeadline;

        // True when the window has a start; a daily repeat then moves the start with the end.
        internal bool shiftsOpening;

        // A locked stop keeps its window every day (see Route2).
        internal bool repeatsDaily;

        // Position rule: first, last, not first, not last or none.
        internal ScanMode cargoFlow;

        // Non-zero types may not share a route with another non-zero type.
        internal int integerVehicleType;

        private int index;

        private ConstraintRule()
        {
            endTime = float.MaxValue;
        }

        /// <summary>
        /// The depot: no load, window, service or position rule. Its cargo allows every group, so
        /// adding the depot to a route never narrows the route's group mask.
        /// </summary>
        internal static ConstraintRule CreateDepot()
        {
            ConstraintRule rule = new ConstraintRule();
            rule.cargo = new RouteCandidate();
            rule.cargo.GroupMask = ulong.MaxValue;
            return rule;
        }

        /// <summary>
        /// Rule of a destination, its window measured from the planned start.
        /// </summary>
        internal ConstraintRule(RouteStop stop, DateTime start) : this()
        {
            cargo = stop.GetRestrictions() ?? new RouteCandidate();
            serviceTime = stop.ServiceDuration.TotalSeconds;
            if (stop.GetTimeWindowStart().Ticks > 0)
            {
                shiftsOpening = true;
                startTime = (float)(stop.GetTimeWindowStart() - start).TotalSeconds;
            }
            if (stop.GetTimeWindowEnd().Ticks > 0)
            {
                hasDeadline = true;
                endTime = (float)(stop.GetTimeWindowEnd() - start).TotalSeconds;
            }
            repeatsDaily = stop.GetLocked();
            cargoFlow = stop.GetCategory();
            integerVehicleType = stop.Group;
        }

        public RouteCandidate Candidate
        {
            get { return cargo; }
        }

        public double ServiceTime
        {
            get { return serviceTime; }
        }

        public ScanMode Kind
        {
            get { return cargoFlow; }
        }

        public bool HasReadyTime
        {
            get { return shiftsOpening; }
        }

        public bool HasDueTime
        {
            get { return hasDeadline; }
        }

        public double ReadyTime
        {
            get { return startTime; }
        }

        public double DueTime
        {
            get { return endTime; }
        }

        /// <summary>
        /// A window that repeats daily can always be met a day later, so no leg can be ruled out
        /// by it in advance.
        /// </summary>
        public bool IgnoreTimeWindow
        {
            get { return repeatsDaily; }
        }

        /// <summary>
        /// Stops bound to a vehicle type form groups that are served side by side.
        /// </summary>
        public bool IsParallel
        {
            get { return integerVehicleType != 0; }
        }

        public int Index
        {
            get { return index; }
            set { index = value; }
        }

        public bool HasTimeWindow()
        {
            return hasDeadline || shiftsOpening;
        }

        /// <summary>
        /// Service time only makes sense when the costs are times.
        /// </summary>
        public bool RequiresTiming()
        {
            return serviceTime > 0d;
        }

        /// <summary>
        /// A window makes the route's cost depend on its timeline (counted in
        /// FleetRoute.LoadingCount).
        /// </summary>
        internal bool IsLoading()
        {
            return HasTimeWindow();
        }

        /// <summary>
        /// Service time adds to the route's cost (counted in FleetRoute.UnloadingCount).
        /// </summary>
        internal bool IsUnloading()
        {
            return serviceTime > 0d;
        }

        /// <summary>
        /// Cargo of the second kind (On, picked up), which makes the loads be tracked against
        /// their peak (counted in FleetRoute.CargoCount). Only problems with both kinds have it.
        /// </summary>
        internal bool HaveBaseType(FleetCalculationOptions options)
        {
            return cargo != null && cargo.CargoType != ToggleState.Off;
        }
    }
}
