using System;

namespace RenroRo.Tasks
{
    /// <summary>
    /// One piece of work for a TaskPool: a delegate, its argument, and after the run its result
    /// or the exception it threw.
    /// </summary>
    internal class TaskJob
    {
        private readonly TaskDelegateArg work;
        private readonly object state;

        public TaskJob(TaskDelegateArg work, object state)
        {
            this.work = work;
            this.state = state;
            Status = TaskStatus.WaitingForAdd;
        }

        public object Result { get; private set; }

        public Exception Error { get; private set; }

        public TaskStatus Status { get; internal set; }

        public object State()
        {
            return state;
        }

        internal void Run()
        {
            try
            {
                Result = work(state);
            }
            catch (Exception e)
            {
                Error = e;
            }
        }
    }
}
