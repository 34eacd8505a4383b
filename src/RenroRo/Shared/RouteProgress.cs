/*
 * Progress reporting through an event. A source calls RaiseEvent with a task name, a value and a
 * finished flag, and Progress subscribers get RouteEventArgs through a ProgressHandle, which takes
 * a sender and event arguments.
 */
using System;

namespace RenroRo.Shared
{
    public delegate void ProgressHandle(object sender, RouteEventArgs e);

    public interface IRouteProgress
    {
        event ProgressHandle Progress;

        int NrRaisedEvents { get; }

        int NrRaiseEventCalled { get; }

        bool DisableProgress { get; set; }

        double ProgressFrequency { get; set; }

        bool ProgressInProgress { get; set; }

        string ProgressTextOverride { get; set; }

        bool ReadyForNewProgress(double progressValue);

        void RaiseEvent(object source, string task, double progressValue, bool finished, object currentResult = null);
    }
}
