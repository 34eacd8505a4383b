using System;
using System.Collections;
using System.Collections.Generic;
using RenroRo.Shared;
using RenroRo.Network;

namespace Routing
{
    /// <summary>
    /// Represents a list of route sections.
    /// </summary>
    internal class RouteChain
        : IList<Route2>
    {
        private List<Route2> _lstSections;
        private RoadDescriptionList _cDescriptionList;
        private ChainMode _eTimeMode;
        private RouteSegment _cSegmentOptions;
        private object _oExtraData;

        /// <summary>
        /// Creates a new route sections list with specified route sections.
        /// </summary>
        /// <param name="sections">array of the route sections</param>
        /// <param name="timeMode">
        /// determines how the route sections list will be calculated due to the time changes.
        /// </param>
        public RouteChain(Route2[] sections, ChainMode timeMode)
        {
            // A null array is rejected here; null entries inside it are kept in the list and
            // skipped by most members below.
            if (sections == null)
                throw new ArgumentNullRouteException(Resources.StringTable.GetString220());

            // The list takes its own copy of the array, so later writes to the caller's array do
            // not reach the chain.
            _lstSections = new List<Route2>(sections);

            // Each non-null section is passed this chain through ResultFilter before the mode is
            // applied.
            for (int i = 0; i < sections.Length; i++)
            {
                if (sections[i] != null)
                    sections[i].ResultFilter(this);
            }

            // The field still holds its default (None) until this call, which sets the requested
            // mode and runs ApplyMode for every section.
            Mode = timeMode;
        }
        /// <summary>
        /// Creates a new route sections list with specified route section.
        /// </summary>
        /// <param name="section">route section</param>
        /// <param name="timeMode">
        /// determines how the route sections list will be calculated due to the time changes.
        /// </param>
        public RouteChain(Route2 section, ChainMode timeMode)
            : this(new Route2[] { section }, timeMode)
        {
        }

        #region Properties
        /// <summary>
        /// gets or sets the current time mode
        /// </summary>
        public ChainMode Mode
        {
            get
            {
                return _eTimeMode;
            }
            set
            {
                _eTimeMode = value;
                ApplyMode();
            }
        }

        /// <summary>
        /// returns the route starting time if the route sections list is valid
        /// </summary>
        /// <returns>starting time if the route object is valid</returns>
        public DateTime StartTime()
        {
            // An empty chain or a null first section throws here instead of returning a default
            // time.
            if (_lstSections == null || _lstSections.Count == 0 || _lstSections[0] == null)
                throw new InvalidOperationRouteException(Resources.StringTable.GetString221());

            return (_lstSections[0].Origin().GetPlannedTime());
        }
        /// <summary>
        /// sets the new route starting time
        /// </summary>
        public void StartTime(DateTime dtStart)
        {
            ReanchorStart(dtStart);
        }

        /// <summary>
        /// moves the route starting time by the specified number of seconds
        /// </summary>
        /// <param name="seconds">seconds to move the starting time</param>
        public void ShiftStart(double seconds)
        {
            // A zero shift returns at once, without cloning the origin or recalculating.
            if (_lstSections.Count > 0 && _lstSections[0] != null && seconds != 0d)
            {
                DateTime start = _lstSections[0].Origin().GetPlannedTime().AddSeconds(seconds);
                ReanchorStart(start);
            }
        }

        /// <summary>
        /// sets a new starting time on a copy of the first stop and recalculates the following times
        /// </summary>
        /// <param name="start">new starting time</param>
        public void ReanchorStart(DateTime start)
        {
            if (_lstSections.Count > 0 && _lstSections[0] != null)
            {
                // Origin is replaced with the result of Clone() before the new time is written, so
                // the time is set on that returned object and not on the object held before.
                _lstSections[0].Origin(_lstSections[0].Origin().Clone());
                _lstSections[0].Origin().SetPlannedTime(start);
                // Only Start, End, Reference and ReverseReference propagate. In None mode the
                // later sections keep their times.
                PropagateTimes();
            }
        }

        /// <summary>
        /// sets a new starting time on a copy of the first stop without recalculating the following times
        /// </summary>
        /// <param name="start">new starting time</param>
        internal void ReanchorStartQuiet(DateTime start)
        {
            if (_lstSections.Count > 0 && _lstSections[0] != null)
            {
                // The following sections keep their current times until PropagateTimes or
                // ApplyMode runs again.
                _lstSections[0].Origin(_lstSections[0].Origin().Clone());
                _lstSections[0].Origin().SetPlannedTime(start);
            }
        }

        /// <summary>
        /// passes the specified value to the recalculation of every route section
        /// </summary>
        /// <param name="value">value passed to each route section</param>
        public void SetAllReversed(bool value)
        {
            if (_lstSections != null)
            {
                for (int i = 0; i < _lstSections.Count; i++)
                {
                    if (_lstSections[i] != null)
                        _lstSections[i].Recalculate(value);
                }
            }
        }

        /// <summary>
        /// returns the latest starting time that still keeps the time windows of the stops
        /// </summary>
        /// <returns>the latest possible starting time</returns>
        public DateTime EndTime()
        {
            // With no Stand stop that has a time window, the start cannot move and is returned
            // unchanged.
            if (FlaggedCount() == 0)
                return StartTime();

            TimeSpan min = TimeSpan.MaxValue;

            for (int i = 0; i < Count; i++)
            {
                if (_lstSections[i] == null)
                    continue;
                // Slack is waiting time plus the time left until the destination window closes,
                // minus every break taken while waiting.
                TimeSpan slack = _lstSections[i].WaitingTime() + (_lstSections[i].Destination().GetTimeWindowEnd() - _lstSections[i].EstimatedArrival());
                if (_lstSections[i].Breaks != null)
                {
                    for (int j = 0; j < _lstSections[i].Breaks.Count; j++)
                    {
                        if (_lstSections[i].Breaks[j].IsWaiting())
                            slack -= _lstSections[i].Breaks[j].GetWaitTime();
                    }
                }
                // Only positive slack counts, and the smallest one wins. Example: slacks of 600 s,
                // -30 s and 240 s give start + 240 s.
                if (slack.TotalSeconds > 0d && slack < min)
                    min = slack;
            }

            // With no positive slack at all, the start time is returned unchanged.
            if (min == TimeSpan.MaxValue)
                return StartTime();

            return StartTime() + min;
        }

        /// <summary>
        /// passes the arrival time of each section on as the departure time of the next one
        /// </summary>
        private void PropagateTimes()
        {
            // Each section is recalculated before the next one reads its ArrivalTime, so this loop
            // must run in index order.
            switch (_eTimeMode)
            {
                case ChainMode.Start:
                case ChainMode.End:
                    for (int i = 0; i < _lstSections.Count; i++)
                    {
                        if (_lstSections[i] != null)
                        {
                            if (i > 0)
                                _lstSections[i].DepartureTime(_lstSections[i - 1].ArrivalTime());
                            _lstSections[i].Recalculate(true);
                        }
                    }
                    break;
                case ChainMode.Reference:
                case ChainMode.ReverseReference:
                    for (int i = 0; i < _lstSections.Count; i++)
                    {
                        if (_lstSections[i] != null)
                        {
                            // Reference modes take the first departure from the origin's planned
                            // time. Start and End modes keep the first section's own departure.
                            if (i == 0)
                                _lstSections[i].DepartureTime(_lstSections[i].Origin().GetPlannedTime());
                            else
                                _lstSections[i].DepartureTime(_lstSections[i - 1].ArrivalTime());
                            _lstSections[i].Recalculate(true);
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// updates stop kinds, section modes and times due to the current time mode
        /// </summary>
        internal void ApplyMode()
        {
            switch (_eTimeMode)
            {
                case ChainMode.None:
                    for (int i = 0; i < _lstSections.Count; i++)
                    {
                        if (_lstSections[i] != null && _lstSections[i].Mode() != Route2.RouteMode.None)
                        {
                            _lstSections[i].Origin().SetKind(RouteStop.StopKind.Start);
                            _lstSections[i].Destination().SetKind(RouteStop.StopKind.End);
                            // The direction must be read before the mode is reset to None, because
                            // afterwards Mode() no longer tells Backward or ReverseReference
                            // apart.
                            bool reversed = _lstSections[i].Mode() == Route2.RouteMode.ReverseReference || _lstSections[i].Mode() == Route2.RouteMode.Backward;
                            _lstSections[i].Mode(Route2.RouteMode.None);
                            _lstSections[i].Recalculate(reversed);
                        }
                    }
                    return;
                case ChainMode.Reference:
                case ChainMode.ReverseReference:
                    for (int i = 0; i < _lstSections.Count; i++)
                    {
                        // Only sections not yet in the target mode are changed, so a second call
                        // with the same mode leaves them alone.
                        if (_lstSections[i] != null &&
                            ((_eTimeMode == ChainMode.Reference && _lstSections[i].Mode() != Route2.RouteMode.Reference) ||
                             (_eTimeMode == ChainMode.ReverseReference && _lstSections[i].Mode() != Route2.RouteMode.ReverseReference)))
                        {
                            // First section: Start at the origin, Stand at the destination. Last
                            // section: only its origin becomes Stand. Sections in between: Stand
                            // at both ends.
                            if (i == 0)
                            {
                                _lstSections[i].Origin().SetKind(RouteStop.StopKind.Start);
                                _lstSections[i].Destination().SetKind(RouteStop.StopKind.Stand);
                            }
                            else if (i == _lstSections.Count - 1)
                            {
                                if (i > 0)
                                    _lstSections[i].Origin().SetKind(RouteStop.StopKind.Stand);
                            }
                            else
                            {
                                _lstSections[i].Origin().SetKind(RouteStop.StopKind.Stand);
                                _lstSections[i].Destination().SetKind(RouteStop.StopKind.Stand);
                            }

                            if (_eTimeMode == ChainMode.Reference)
                                _lstSections[i].Mode(Route2.RouteMode.Reference);
                            else
                                _lstSections[i].Mode(Route2.RouteMode.ReverseReference);

                            // The first section departs at its origin's planned time and each
                            // later one at its predecessor's arrival. That arrival is read as it
                            // stands, even when the predecessor was skipped in this pass.
                            if (i == 0)
                                _lstSections[i].DepartureTime(_lstSections[i].Origin().GetPlannedTime());
                            else
                                _lstSections[i].DepartureTime(_lstSections[i - 1].ArrivalTime());
                            _lstSections[i].Recalculate(true);
                        }
                    }
                    return;
                case ChainMode.Start:
                case ChainMode.End:
                    for (int i = 0; i < _lstSections.Count; i++)
                    {
                        if (_lstSections[i] != null)
                        {
                            if ((_eTimeMode == ChainMode.Start && _lstSections[i].Mode() != Route2.RouteMode.Forward) ||
                                (_eTimeMode == ChainMode.End && _lstSections[i].Mode() != Route2.RouteMode.Backward))
                            {
                                if (i == 0)
                                    _lstSections[i].Origin().SetKind(RouteStop.StopKind.Start);
                                else if (i == _lstSections.Count - 1)
                                {
                                    // On a closed route the last destination can be the same
                                    // object as the first origin. It is left alone so that it
                                    // keeps its Start kind.
                                    if (!ReferenceEquals(_lstSections[i].Destination(), _lstSections[0].Origin()))
                                        _lstSections[i].Destination().SetKind(RouteStop.StopKind.End);
                                }
                                else
                                    _lstSections[i].Destination().SetKind(RouteStop.StopKind.Fixed);

                                if (_eTimeMode == ChainMode.Start)
                                    _lstSections[i].Mode(Route2.RouteMode.Forward);
                                else
                                    _lstSections[i].Mode(Route2.RouteMode.Backward);

                                // The first section keeps its own departure time in Start and End
                                // mode. Each later section is recalculated right after its
                                // departure is set, so the next one reads a fresh arrival.
                                if (i > 0)
                                    _lstSections[i].DepartureTime(_lstSections[i - 1].ArrivalTime());
                                _lstSections[i].Recalculate(true);
                            }
                        }
                    }
                    return;
                default:
                    // Reached only for values outside the declared ChainMode members.
                    throw new InvalidArgumentRouteException(Resources.StringTable.GetString222() + _eTimeMode.ToString());
            }
        }

        /// <summary>
        /// returns number of the route sections
        /// </summary>
        /// <returns>number of the route sections</returns>
        public int Count
        {
            get
            {
                // A null list counts as zero sections.
                if (_lstSections != null)
                    return _lstSections.Count;
                return 0;
            }
        }

        /// <summary>
        /// is it a circular route?
        /// </summary>
        /// <returns>true if the route is circular</returns>
        public bool IsClosed()
        {
            // Compares node ids, not stop objects. This expects at least one section in the list.
            return (_lstSections[0] != null && _lstSections[_lstSections.Count - 1] != null && _lstSections[0].FirstNodeId() == _lstSections[_lstSections.Count - 1].LastNodeId());
        }

        /// <summary>
        /// returns the geometry points of all route sections
        /// </summary>
        /// <returns>geometry points of all route sections</returns>
        public PointD[] Points()
        {
            List<PointD> all = new List<PointD>();

            for (int i = 0; i < _lstSections.Count; i++)
            {
                if (_lstSections[i] != null)
                    all.AddRange(_lstSections[i].Geometry());
            }

            return all.ToArray();
        }
        /// <summary>
        /// returns bounding rectangle of the route nodes
        /// </summary>
        /// <returns>bounding rectangle of the route nodes</returns>
        public RectangleD Bounds()
        {
            // Returns null for an empty chain, and also when every section is null. The first
            // non-null section's bounds seed the union.
            if (_lstSections == null || _lstSections.Count == 0)
                return null;

            RectangleD all = null;

            for (int i = 0; i < _lstSections.Count; i++)
            {
                if (_lstSections[i] != null)
                {
                    if (all == null)
                        all = _lstSections[i].Bounds();
                    else
                        all = all.Union(_lstSections[i].Bounds());
                }
            }

            return all;
        }

        /// <summary>
        /// is there any section with restricted ends?
        /// </summary>
        /// <returns>true if any route section has restricted ends</returns>
        public bool HasFlaggedSegment()
        {
            for (int i = 0; i < _lstSections.Count; i++)
            {
                if (_lstSections[i] != null && _lstSections[i].HasRestrictedEnds())
                    return true;
            }

            return false;
        }

        /// <summary>
        /// returns the stops of the route, the first origin followed by each destination
        /// </summary>
        /// <returns>stops</returns>
        public RouteStop[] Nodes()
        {
            // A chain of n sections gives n + 1 stops; three sections give four.
            if (_lstSections == null || Count == 0)
                return null;

            List<RouteStop> all = new List<RouteStop>();
            if (this[0] != null)
                all.Add(this[0].Origin());

            for (int i = 0; i < Count; i++)
            {
                if (this[i] != null)
                    all.Add(this[i].Destination());
            }

            return all.ToArray();
        }

        /// <summary>
        /// returns the network nodes of all route sections
        /// </summary>
        /// <returns>nodes</returns>
        public NetworkNode[] Maneuvers()
        {
            // An empty chain yields null, not an empty array.
            if (_lstSections == null || _lstSections.Count == 0)
                return null;

            List<NetworkNode> all = new List<NetworkNode>();

            for (int i = 0; i < _lstSections.Count; i++)
            {
                if (_lstSections[i] != null)
                    all.AddRange(_lstSections[i].Stops());
            }

            return all.ToArray();
        }

        /// <summary>
        /// returns the links of all route sections
        /// </summary>
        /// <returns>links</returns>
        public RouteLink[] Warnings()
        {
            if (_lstSections == null || _lstSections.Count == 0)
                return null;

            List<RouteLink> all = new List<RouteLink>();
            for (int i = 0; i < _lstSections.Count; i++)
            {
                if (_lstSections[i] != null)
                {
                    RouteLink[] _edges = _lstSections[i].Links();
                    // Sections with a null or empty link array add nothing.
                    if (_edges != null && _edges.Length > 0)
                        all.AddRange(_edges);
                }
            }

            return all.ToArray();
        }

        /// <summary>
        /// are all route sections within their time windows?
        /// </summary>
        /// <returns>true if no route section is out of its window</returns>
        public bool IsValid()
        {
            // An empty chain counts as valid.
            if (_lstSections == null || _lstSections.Count == 0)
                return true;

            for (int i = 0; i < _lstSections.Count; i++)
            {
                if (_lstSections[i] != null && !(_lstSections[i].IsWithinWindow()))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// gets or sets the segment settings used to calculate this route
        /// </summary>
        public RouteSegment Options
        {
            get
            {
                return _cSegmentOptions;
            }
            set
            {
                _cSegmentOptions = value;

                // Only sections already in the list receive the settings. Add and Insert do not pass
                // them on.
                if (_lstSections != null)
                {
                    for (int i = 0; i < _lstSections.Count; i++)
                    {
                        if (_lstSections[i] != null)
                            _lstSections[i].TimeProfile(value);
                    }
                }
            }
        }

        /// <summary>
        /// returns the network on which the route sections are placed
        /// </summary>
        /// <value>network instance.</value>
        public App.Routing.RoadGraph Network()
        {
            // The graph of the first non-null section is returned, or null if there is none.
            for (int i = 0; i < _lstSections.Count; i++)
            {
                if (_lstSections[i] != null)
                    return _lstSections[i].Graph();
            }

            return null;
        }

        /// <summary>
        /// gets or sets the route section at the specified index
        /// </summary>
        public Route2 this[int index]
        {
            get { return _lstSections[index]; }
            set
            {
                _lstSections[index] = value;
                // Like the constructor, this setter passes the chain to a non-null section. Add
                // and Insert store the item without that call.
                if (value != null)
                    value.ResultFilter(this);
            }
        }
        #endregion

        /// <summary>
        /// returns the attached user data
        /// </summary>
        /// <returns>attached user data</returns>
        public object Tag()
        {
            return _oExtraData;
        }

        /// <summary>
        /// sets the attached user data
        /// </summary>
        public void Tag(object value)
        {
            _oExtraData = value;
        }

        /// <summary>
        /// returns a route description list from start of the route to end of the route
        /// </summary>
        /// <returns>route description list from start of the route to end of the route</returns>
        public RoadDescriptionList Segments()
        {
            if (_lstSections == null || _lstSections.Count == 0)
                return null;

            // The list is built on the first call and then reused; it is not rebuilt when sections
            // change.
            if (_cDescriptionList == null)
                _cDescriptionList = new RoadDescriptionList(Network(), this);

            return _cDescriptionList;
        }
        /// <summary>
        /// returns the total time calculated to drive through all nodes
        /// </summary>
        /// <returns>total time calculated to drive through all nodes</returns>
        public TimeSpan Duration()
        {
            double all = 0;

            if (_lstSections == null)
                return TimeSpan.FromSeconds(all);

            for (int i = 0; i < _lstSections.Count; i++)
            {
                if (_lstSections[i] != null)
                    all += _lstSections[i].breakSeconds;
            }

            return TimeSpan.FromSeconds(all);
        }
        /// <summary>
        /// returns the sum of the section costs
        /// </summary>
        /// <returns>sum of the section costs</returns>
        public double TotalDistance()
        {
            if (_lstSections == null || _lstSections.Count == 0)
                return 0;

            double all = 0;

            for (int i = 0; i < _lstSections.Count; i++)
            {
                if (_lstSections[i] != null)
                    all += _lstSections[i].TotalCost();
            }

            return all;
        }
        /// <summary>
        /// returns the sum of the section seconds
        /// </summary>
        /// <returns>sum of the section seconds</returns>
        public double WeightedSeconds()
        {
            if(_lstSections == null || _lstSections.Count == 0)
                return 0;

            double all = 0;

            for (int i = 0; i < _lstSections.Count; i++)
            {
                if (_lstSections[i] != null)
                    all += _lstSections[i].TotalSeconds;
            }

            return all;
        }
        /// <summary>
        /// returns the sum of the driving times of the sections
        /// </summary>
        /// <returns>the sum of the driving times of the sections</returns>
        public TimeSpan BaseDuration()
        {
            double all = 0;

            if (_lstSections == null || _lstSections.Count == 0)
                return TimeSpan.Zero;

            for (int i = 0; i < _lstSections.Count; i++)
            {
                // drivingSeconds is summed and read as seconds.
                if (_lstSections[i] != null)
                    all += _lstSections[i].drivingSeconds;
            }
            
            return TimeSpan.FromSeconds(all);
        }

        /// <summary>
        /// returns the total time spend between each two routes
        /// </summary>
        /// <param name="countFixedTimes">do you count each section's rest time too</param>
        /// <returns>the total time spend between each two routes</returns>
        public TimeSpan ComputeDuration(bool countFixedTimes)
        {
            double all = 0;

            if (_lstSections == null || _lstSections.Count == 0)
                return TimeSpan.Zero;

            for (int i = 0; i < _lstSections.Count; i++)
            {
                if (_lstSections[i] != null)
                    all += (countFixedTimes ? _lstSections[i].restSeconds : 0) + _lstSections[i].waitingSeconds;
            }

            return TimeSpan.FromSeconds(all);
        }
        /// <summary>
        /// returns the average speed the rote sections
        /// </summary>
        /// <returns>The average speed of the route.</returns>
        public double AverageSpeed()
        {
            // An empty chain returns -1. A zero base duration returns 0 to avoid dividing by zero
            // hours.
            if (_lstSections == null || _lstSections.Count == 0)
                return -1;

            App.Routing.RoadGraph graph = Network();

            // The distance is the sum of the sections' TotalDistance, converted from the graph's
            // unit to kilometres. Example: 30 km over 5400 s is 1.5 h, so 20 km/h before
            // conversion to the graph's speed unit.
            double drivedistance = graph.DistanceGrid.ConvertDistance(TotalPenalty(), graph.ElevationUnit, RenroRo.Network.Unit.Kilometer);
            double drivehours = BaseDuration().TotalSeconds / 3600;
            
            if (drivehours == 0)
                return 0;

            return graph.DistanceGrid.ConvertSpeed(drivedistance / drivehours, RenroRo.Network.SpeedUnit.KmPerHour, graph.SpeedMeasure());
        }

        /// <summary>
        /// gets the starting time to pass all the path.
        /// </summary>
        /// <returns>The starting time.</returns>
        public DateTime ComputedStart()
        {
            // An empty chain returns DateTime's default value.
            if (_lstSections == null || _lstSections.Count == 0)
                return new DateTime();

            // This only applies while the summed break seconds are zero; otherwise it throws.
            if (Duration().TotalSeconds > 0)
                throw new InvalidOperationRouteException(Resources.StringTable.GetString223());

            for (int i = 0; i < _lstSections.Count; i++)
            {
                // Only the first Stand or Fixed destination with a window start above zero ticks
                // is used.
                if (_lstSections[i] != null && _lstSections[i].Destination().GetTimeWindowStart().Ticks > 0)
                    if (_lstSections[i].Destination().GetKind() == RouteStop.StopKind.Stand || _lstSections[i].Destination().GetKind() == RouteStop.StopKind.Fixed)
                    {
                        double delay = 0;
                        // The delay is the TotalSeconds of every earlier section plus this
                        // section's drivingSeconds.
                        for (int j = 0; j < i; j++)
                            if (_lstSections[j] != null)
                                delay += _lstSections[j].TotalSeconds;

                        delay += _lstSections[i].drivingSeconds;

                        DateTime e = _lstSections[i].Destination().GetTimeWindowStart();
                        DateTime result = e.Subtract(TimeSpan.FromSeconds(delay));
                        // The start is never earlier than the first departure. Example: window
                        // 10:00 minus 2400 s gives 09:20, but a first departure of 09:30 wins.
                        return result > _lstSections[0].DepartureTime() ? result : _lstSections[0].DepartureTime();
                    }
            }

            return _lstSections[0].DepartureTime();
        }

        /// <summary>
        /// returns the total rest time of the sections
        /// </summary>
        /// <returns>the total rest time of the sections</returns>
        public TimeSpan ReserveDuration()
        {
            double all = 0;

            if (_lstSections == null || _lstSections.Count == 0)
                return TimeSpan.Zero;

            for (int i = 0; i < _lstSections.Count; i++)
            {
                if (_lstSections[i] != null)
                    all += _lstSections[i].restSeconds;
            }

            return TimeSpan.FromSeconds(all);
        }
        /// <summary>
        /// returns the total waiting time without the rest times
        /// </summary>
        /// <returns>the total waiting time without the rest times</returns>
        public TimeSpan FixedDuration()
        {
            return ComputeDuration(false);
        }
        /// <summary>
        /// is there any waiting time?
        /// </summary>
        /// <returns>true if there is any waiting time</returns>
        public bool HasFixedDuration()
        {
            return FixedDuration().TotalSeconds > 0;
        }

        /// <summary>
        /// returns the total distance to pass the route
        /// </summary>
        /// <returns>the total distance to pass the route</returns>
        public double TotalPenalty()
        {
            if (_lstSections == null || _lstSections.Count == 0)
                return 0;

            double all = 0;

            for (int i = 0; i < _lstSections.Count; i++)
            {
                if (_lstSections[i] != null)
                    all += _lstSections[i].TotalDistance;
            }

            return all;
        }
        /// <summary>
        /// Estimates the costs by using specified costs elements
        /// </summary>
        /// <param name="costElements"></param>
        /// <returns></returns>
        public double ComputeCost(SearchLimits costElements)
        {
            if (_lstSections == null || _lstSections.Count == 0)
                return 0;

            CostFunction _costFunction = null;
            // The chain's own profile wins. Otherwise the first section's cost constraints are
            // used, and when neither exists the result is -1.
            if (this._cSegmentOptions != null && this._cSegmentOptions.Profile != null)
                _costFunction = _cSegmentOptions.Profile;
            else
                _costFunction = this._lstSections[0].CostOptions().GetConstraints();

            if (_costFunction == null)
                return -1;

            // The time passed to GetCost is WeightedSeconds minus Duration. Example: 4000 s - 3600 s =
            // 400 s.
            return _costFunction.GetCost(WeightedSeconds() - Duration().TotalSeconds, TotalPenalty(), true, costElements);
        }
        /// <summary>
        /// returns the sum of the section seconds as a time span
        /// </summary>
        /// <returns>the sum of the section seconds as a time span</returns>
        public TimeSpan WeightedDuration()
        {
            return TimeSpan.FromSeconds(WeightedSeconds());
        }

        /// <summary>
        /// returns the total node count of the route sections
        /// </summary>
        /// <returns>the total node count of the route sections</returns>
        public int TotalItems()
        {
            if (_lstSections == null || _lstSections.Count == 0)
                return 0;

            int all = 0;

            for (int i = 0; i < _lstSections.Count; i++)
            {
                if (_lstSections[i] != null)
                    all += _lstSections[i].NodeCount;
            }

            return all;
        }
        /// <summary>
        /// retuns the sum of the last indexes of the route sections
        /// </summary>
        /// <returns>the sum of the last indexes of the route sections</returns>
        public int TotalNodes()
        {
            if (_lstSections == null || _lstSections.Count == 0)
                return 0;

            int all = 0;

            for (int i = 0; i < _lstSections.Count; i++)
            {
                if (_lstSections[i] != null)
                    all += _lstSections[i].LastIndex();
            }

            return all;
        }
        /// <summary>
        /// returns the total number of standing stops with a time window
        /// </summary>
        /// <returns>the total number of standing stops with a time window</returns>
        public int FlaggedCount()
        {
            int all = 0;
            if (_lstSections != null && _lstSections.Count != 0)
            {
                for (int i = 0; i < _lstSections.Count; i++)
                {
                    if (_lstSections[i] != null && _lstSections[i].Destination().HasTimeWindow && _lstSections[i].Destination().GetKind() == RouteStop.StopKind.Stand)
                        all++;
                }
                // On a closed route the first origin shares its node with the last destination, so
                // that node is looked at only once.
                if (!IsClosed() && _lstSections[0] != null && _lstSections[0].Origin().HasTimeWindow && _lstSections[0].Origin().GetKind() == RouteStop.StopKind.Stand)
                    all++;
            }
            return all;
        }
        /// <summary>
        /// Determines whether the specified sections is equal to current section
        /// </summary>
        /// <param name="obj">object to compare</param>
        /// <returns>true if specified sections is equal to current section</returns>
        public override bool Equals(object obj)
        {
            if (obj == null) return false;

            RouteChain other = (RouteChain)obj;
            if (other._lstSections == null && _lstSections == null) return true;
            if (other._lstSections == null || _lstSections == null) return false;
            if (other._lstSections.Count != _lstSections.Count) return false;

            bool all = true;
            for (int i = 0; i < other._lstSections.Count; i++)
                all = all && Equals(_lstSections[i], other._lstSections[i]);

            return all;
        }
       /// <summary>
        /// Returns a string that represents the current sections.
       /// </summary>
       /// <returns></returns>
        public override string ToString()
        {
            string text = Resources.StringTable.GetString224() + (_lstSections == null || _lstSections.Count == 0 ? Resources.StringTable.GetString195() : _lstSections.Count.ToString()) + Resources.StringTable.GetString225() + TotalDistance();
            // The flagged count is appended only when it is above zero.
            if (FlaggedCount() > 0)
                text += Resources.StringTable.GetString197() + FlaggedCount();

            return text;
        }
        /// <summary>
        /// When you override Equals, you must also override GetHashCode; 
        /// an important requirement is that equal objects must have equal hash codes.
        /// </summary>
        /// <returns>integer value of the hash code</returns>
        public override int GetHashCode()
        {
            // The three sums are weighted 1, 123 and 3456, and the total is truncated to int.
            // Example: 10 + 2·123 + 1·3456 = 3712.
            return (int)(TotalDistance() +
                (TotalPenalty() * 123d) +
                (WeightedSeconds() * 3456d));
        }

        #region IList<Route2> Members

        public int IndexOf(Route2 item)
        {
            return _lstSections.IndexOf(item);
        }

        public void Insert(int index, Route2 item)
        {
            _lstSections.Insert(index, item);
        }

        public void RemoveAt(int index)
        {
            _lstSections.RemoveAt(index);
        }

        #endregion

        #region ICollection<Route2> Members

        public void Add(Route2 item)
        {
            _lstSections.Add(item);
        }

        public void Clear()
        {
            _lstSections.Clear();
        }

        public bool Contains(Route2 item)
        {
            return _lstSections.Contains(item);
        }

        public void CopyTo(Route2[] array, int arrayIndex)
        {
            _lstSections.CopyTo(array, arrayIndex);
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public bool Remove(Route2 item)
        {
            return _lstSections.Remove(item);
        }

        #endregion

        #region IEnumerable<Route2> Members

        public IEnumerator<Route2> GetEnumerator()
        {
            return _lstSections.GetEnumerator();
        }

        #endregion

        #region IEnumerable Members

        IEnumerator IEnumerable.GetEnumerator()
        {
            return ((IEnumerable)_lstSections).GetEnumerator();
        }

        #endregion

        /// <summary>
        /// determines how the time will be calculated due to the changes on the route.
        /// </summary>
        public enum ChainMode
        {
            /// <summary>
            /// no time dependency between the sections
            /// </summary>
            None = 0,
            /// <summary>
            /// calculates all the time due to start
            /// </summary>
            Start = 1,
            /// <summary>
            /// calculates all the time due to end
            /// </summary>
            End = 2,
            /// <summary>
            /// references from start and calculates his next
            /// </summary>
            Reference = 3,
            /// <summary>
            /// references from end and calculates his previous
            /// </summary>
            ReverseReference = 4,
            /// <summary>
            /// the names the route calculations use: independent segments, a tour or fleet
            /// timed from its start, and the same with the stops' time windows checked
            /// </summary>
            Default = None,
            Segments = None,
            Tour = Start,
            Fleet = Start,
            TourWithTimeWindows = Reference,
            FleetWithTimeWindows = Reference,
        }
    }
}
