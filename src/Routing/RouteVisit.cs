using System;
using RenroRo.Shared;

namespace Routing
{
    /// <summary>
    /// A driver's break on a route, placed by RouteSchedule.Record at one node of the route.
    /// Times are measured from the route's departure.
    /// </summary>
    internal class RouteVisit
    {
        private Route2 segment;

        private int nodeIndex;

        private PointD position;

        private double offsetSeconds;

        private double durationSeconds;

        private RouteSchedule.StepPlacement placement;

        private double waitSeconds;

        private double extraSeconds;

        /// <param name="offsetSeconds">start of the break, seconds after the route's departure</param>
        /// <param name="durationSeconds">length of the break</param>
        /// <param name="waitSeconds">part of the break taken out of the waiting at the node</param>
        /// <param name="extraSeconds">part of the break that overlaps the service at the node</param>
        public RouteVisit(Route2 segment, int nodeIndex, PointD position, double offsetSeconds, double durationSeconds, RouteSchedule.StepPlacement placement, double waitSeconds, double extraSeconds)
        {
            this.segment = segment;
            this.nodeIndex = nodeIndex;
            this.position = position;
            this.offsetSeconds = offsetSeconds;
            this.durationSeconds = durationSeconds;
            this.placement = placement;
            this.waitSeconds = waitSeconds;
            this.extraSeconds = extraSeconds;
        }

        public Route2 GetSegment()
        {
            return this.segment;
        }

        public int GetNodeIndex()
        {
            return this.nodeIndex;
        }

        public PointD Position
        {
            get { return this.position; }
        }

        public PointD GetPosition()
        {
            return this.position;
        }

        /// <summary>When the break starts.</summary>
        public TimeSpan Enter
        {
            get { return TimeSpan.FromSeconds(this.offsetSeconds); }
        }

        /// <summary>When the break ends.</summary>
        public TimeSpan Leave
        {
            get { return TimeSpan.FromSeconds(this.offsetSeconds + this.durationSeconds); }
        }

        public TimeSpan GetOffsetTime()
        {
            return this.Enter;
        }

        /// <summary>
        /// The length of the break, by which the arrival at everything after it moves.
        /// </summary>
        public TimeSpan GetArrivalTime()
        {
            return TimeSpan.FromSeconds(this.durationSeconds);
        }

        public double ArrivalSeconds
        {
            get { return this.durationSeconds; }
        }

        public double WaitSeconds
        {
            get { return this.waitSeconds; }
        }

        public double ExtraSeconds
        {
            get { return this.extraSeconds; }
        }

        /// <summary>
        /// Driving (0) for a break between two links, which delays the arrival; During and Waiting
        /// for a break at a stop, inside its service or its waiting.
        /// </summary>
        public RouteSchedule.StepPlacement GetPlacement()
        {
            return this.placement;
        }

        public bool IsWaiting()
        {
            return this.placement == RouteSchedule.StepPlacement.Waiting;
        }

        public TimeSpan GetWaitTime()
        {
            return TimeSpan.FromSeconds(this.waitSeconds);
        }
    }
}
