using System;
using System.Collections.Generic;
using RenroRo.Shared;

namespace Routing
{
    /// <summary>
    /// Break rules for drivers: after at most DrivingLimit of driving a break of BreakDuration is
    /// due. A break fits for free into the waiting or the service at a stop; otherwise it is taken
    /// on the road, where it delays the arrival. The fleet search steps through the rules with
    /// ComputeStep, and Record places the breaks on calculated routes.
    /// </summary>
    internal class RouteSchedule
    {
        public enum StepKind
        {
            None,
            Break
        }

        public enum StepPlacement
        {
            Driving = 0,
            During,
            Waiting
        }

        private double drivingLimit;

        private double breakDuration;

        private RouteSchedule()
        {
        }

        /// <summary>
        /// Example: 4.5 h and 45 min, the common rule for truck drivers.
        /// </summary>
        public RouteSchedule(TimeSpan drivingLimit, TimeSpan breakDuration)
        {
            this.drivingLimit = drivingLimit.TotalSeconds;
            this.breakDuration = breakDuration.TotalSeconds;
        }

        public TimeSpan DrivingLimit
        {
            get { return TimeSpan.FromSeconds(this.drivingLimit); }
        }

        public TimeSpan BreakDuration
        {
            get { return TimeSpan.FromSeconds(this.breakDuration); }
        }

        /// <summary>
        /// One step of the rules for the leg driven from driveStart to driveEnd and the stop at its
        /// end; called until it returns None. time is the clock at the end of the stop's service,
        /// opening the stop's window start (or -1), drivenSinceBreak the driving since the last
        /// break and carry the part of the leg already stepped over (both kept from call to call),
        /// legCounted true once the leg's driving is counted. A break on the road moves driveEnd and
        /// time on, less the waiting it uses up; a break at the stop adds to time only the part
        /// that does not fit into the service, and credit returns the part that does. restTime
        /// grows by every break; breakStart is its start on the clock shifted by shift.
        /// </summary>
        public StepKind ComputeStep(double shift, double opening, double driveStart, ref double driveEnd, ref double time,
            ref double drivenSinceBreak, ref bool legCounted, ref double restTime, ref double wait, ref double carry,
            out double breakStart, out StepPlacement placement, out double credit)
        {
            breakStart = 0d;
            placement = StepPlacement.Driving;
            credit = 0d;
            if (!legCounted && this.drivingLimit > 0d && this.breakDuration > 0d)
            {
                double ahead = driveEnd - driveStart - carry;
                if (drivenSinceBreak + ahead > this.drivingLimit)
                {
                    double until = Math.Max(0d, this.drivingLimit - drivenSinceBreak);
                    double used = opening >= 0d ? Math.Min(this.breakDuration, Math.Max(0d, opening - driveEnd)) : 0d;
                    breakStart = driveStart + carry + until + shift;
                    carry += until + this.breakDuration;
                    driveEnd += this.breakDuration;
                    time += this.breakDuration - used;
                    wait -= used;
                    restTime += this.breakDuration;
                    drivenSinceBreak = 0d;
                    return StepKind.Break;
                }
                drivenSinceBreak += ahead;
                carry = 0d;
                legCounted = true;
                double waiting = opening >= 0d ? Math.Max(0d, opening - driveEnd) : 0d;
                double service = time - driveEnd - waiting;
                if (drivenSinceBreak > 0d && (waiting >= this.breakDuration || service >= this.breakDuration || drivenSinceBreak >= this.drivingLimit))
                {
                    restTime += this.breakDuration;
                    drivenSinceBreak = 0d;
                    if (waiting >= this.breakDuration)
                    {
                        placement = StepPlacement.Waiting;
                        wait -= this.breakDuration;
                        breakStart = driveEnd + shift;
                    }
                    else
                    {
                        placement = StepPlacement.During;
                        credit = Math.Min(this.breakDuration, Math.Max(0d, service));
                        time += this.breakDuration - credit;
                        breakStart = driveEnd + waiting + shift;
                    }
                    return StepKind.Break;
                }
            }
            legCounted = false;
            carry = 0d;
            return StepKind.None;
        }

        public void Record(Route2 route)
        {
            double driven = 0d;
            this.Place(route, ref driven, false, true);
        }

        /// <summary>
        /// Places the breaks on every section. In a timed chain (any mode but None) the driving
        /// carries over from section to section and each section departs at the previous arrival;
        /// otherwise every section starts rested. A start with ticks moves the chain's start first.
        /// keepExisting adds to the breaks a section already has instead of replacing them.
        /// </summary>
        public void Record(RouteChain chain, bool keepExisting, DateTime start)
        {
            if (chain == null || chain.Count == 0)
                return;
            if (start.Ticks > 0L)
                chain.StartTime(start);
            bool timed = chain.Mode != RouteChain.ChainMode.None;
            double driven = 0d;
            for (int i = 0; i < chain.Count; i++)
            {
                if (chain[i] == null)
                    continue;
                if (!timed)
                    driven = 0d;
                else if (i > 0 && chain[i - 1] != null)
                    chain[i].DepartureTime(chain[i - 1].ArrivalTime());
                this.Place(chain[i], ref driven, keepExisting, !timed || i == chain.Count - 1);
            }
        }

        public void Record(RouteList routes)
        {
            if (routes == null)
                return;
            for (int i = 0; i < routes.Count; i++)
                this.Record(routes[i], false, new DateTime(0L));
        }

        /// <summary>
        /// A break is placed at the last node before the driving would pass the limit, and at the
        /// destination when it fits into the waiting or the service there, or when the limit is
        /// reached and the route goes on (not last).
        /// </summary>
        private void Place(Route2 route, ref double driven, bool keepExisting, bool last)
        {
            if (route == null)
                return;
            if (keepExisting)
                route.Recalculate(true);
            else
                route.Breaks = null;
            List<RouteVisit> visits = route.Breaks != null ? new List<RouteVisit>(route.Breaks) : new List<RouteVisit>();
            int count = route.NodeCount;
            if (this.drivingLimit <= 0d || this.breakDuration <= 0d || count == 0 || route.GetCumulativeTime(0) < 0d)
                return;
            App.Routing.RoadGraph graph = route.Graph();
            double placed = 0d;
            for (int i = 1; i < count; i++)
            {
                double leg = route.GetCumulativeTime(i) - route.GetCumulativeTime(i - 1);
                if (driven > 0d && driven + leg > this.drivingLimit)
                {
                    visits.Add(this.CreateVisit(route, graph, route.GetNodeId(i - 1), route.GetCumulativeTime(i - 1) + placed, StepPlacement.Driving, 0d, 0d));
                    placed += this.breakDuration;
                    driven = 0d;
                }
                driven += leg;
            }
            double end = route.GetCumulativeTime(count - 1) + placed;
            double waiting = Math.Max(0d, route.waitingSeconds - placed);
            double service = route.restSeconds;
            if (driven > 0d && (waiting >= this.breakDuration || service >= this.breakDuration || (!last && driven >= this.drivingLimit)))
            {
                if (waiting >= this.breakDuration)
                    visits.Add(this.CreateVisit(route, graph, route.GetNodeId(count - 1), end, StepPlacement.Waiting, this.breakDuration, 0d));
                else
                    visits.Add(this.CreateVisit(route, graph, route.GetNodeId(count - 1), end + waiting, StepPlacement.During, 0d, Math.Min(this.breakDuration, service)));
                driven = 0d;
            }
            route.Breaks = visits;
        }

        private RouteVisit CreateVisit(Route2 route, App.Routing.RoadGraph graph, int node, double offset, StepPlacement placement, double waitSeconds, double extraSeconds)
        {
            return new RouteVisit(route, node, new PointD(graph.GetNodeX(node), graph.GetNodeY(node)), offset, this.breakDuration, placement, waitSeconds, extraSeconds);
        }

        public RouteSchedule Clone()
        {
            return (RouteSchedule)this.MemberwiseClone();
        }

        /// <summary>
        /// The rules folded into one number for RouteOptions.ComputeFingerprint.
        /// </summary>
        public double WeightedScore()
        {
            return this.drivingLimit * 1.0415926535897931 + this.breakDuration * 1.0849153;
        }

        public override bool Equals(object obj)
        {
            RouteSchedule other = obj as RouteSchedule;
            return other != null && other.drivingLimit == this.drivingLimit && other.breakDuration == this.breakDuration;
        }

        public override int GetHashCode()
        {
            return (int)(this.WeightedScore() % int.MaxValue);
        }
    }
}
