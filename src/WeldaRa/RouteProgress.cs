using RenroRo.Shared;
using Routing;

namespace WeldaRa
{
    /// <summary>
    /// The program's progress reporter for the engine's long jobs: passes a report on as a
    /// Progress event when it is final or at least ProgressFrequency seconds after the last one.
    /// </summary>
    public class RouteProgress : IRouteProgress
    {
        private Watch sinceLastEvent;

        public event ProgressHandle Progress;

        public int NrRaisedEvents { get; private set; }

        public int NrRaiseEventCalled { get; private set; }

        public bool DisableProgress { get; set; }

        public double ProgressFrequency { get; set; } = 0.25;

        public bool ProgressInProgress { get; set; }

        public string ProgressTextOverride { get; set; }

        public bool ReadyForNewProgress(double progressValue)
        {
            return sinceLastEvent == null || sinceLastEvent.Seconds >= ProgressFrequency;
        }

        public void RaiseEvent(object source, string task, double progressValue, bool finished, object currentResult = null)
        {
            NrRaiseEventCalled++;
            if (DisableProgress || !finished && !ReadyForNewProgress(progressValue))
                return;
            sinceLastEvent = new Watch();
            NrRaisedEvents++;
            if (Progress != null)
                Progress(source, new RouteEventArgs(ProgressTextOverride ?? task, progressValue, finished, currentResult));
        }
    }
}
