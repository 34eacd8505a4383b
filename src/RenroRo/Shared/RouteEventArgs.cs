using System;

namespace RenroRo.Shared
{
    /// <summary>
    /// One progress report: the task's text, its progress value, whether it is finished, and the
    /// result so far.
    /// </summary>
    public class RouteEventArgs : EventArgs
    {
        public string Task;
        public double Value;
        public bool Finished;
        public object CurrentResult;

        public RouteEventArgs(string task, double value, bool finished, object currentResult)
        {
            Task = task;
            Value = value;
            Finished = finished;
            CurrentResult = currentResult;
        }
    }
}
