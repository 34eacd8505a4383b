/*
 * Runs TaskJob objects on background threads started by the constructor; each thread loops forever
 * taking jobs from one shared queue. The queue object is also the only lock. It guards the queue
 * and every job's Status, and PulseAll on it wakes both idle workers and callers of WaitForTasks
 * whenever a job is queued or finishes. Background threads don't keep the process alive.
 */
using System.Collections.Generic;
using System.Threading;

namespace RenroRo.Tasks
{
    /// <summary>
    /// A fixed set of background threads that run queued jobs. A thread that waits for jobs runs
    /// queued ones itself meanwhile, so jobs that queue and wait for further jobs never starve.
    /// </summary>
    internal class TaskPool
    {
        private readonly Queue<TaskJob> queue = new Queue<TaskJob>();

        public TaskPool(int threads)
        {
            for (int i = 0; i < threads; i++)
            {
                Thread thread = new Thread(WorkLoop);
                thread.IsBackground = true;
                thread.Start();
            }
        }

        public TaskJob Enqueue(TaskJob job)
        {
            lock (queue)
            {
                job.Status = TaskStatus.Queued;
                queue.Enqueue(job);
                Monitor.PulseAll(queue);
            }
            return job;
        }

        public void AddTasks(TaskJob[] jobs, bool wait)
        {
            foreach (TaskJob job in jobs)
                Enqueue(job);
            if (wait)
                WaitForTasks(jobs);
        }

        /// <summary>
        /// Waits for each job in turn. While a job isn't Finished, the caller takes any queued job
        /// and runs it on its own thread, and it sleeps on the lock only when the queue is empty.
        /// With zero pool threads, these waiters are the only ones that run jobs.
        /// </summary>
        public void WaitForTasks(TaskJob[] jobs)
        {
            foreach (TaskJob job in jobs)
            {
                while (true)
                {
                    TaskJob next = null;
                    lock (queue)
                    {
                        if (job.Status == TaskStatus.Finished)
                            break;
                        if (queue.Count > 0)
                            next = queue.Dequeue();
                        else
                            Monitor.Wait(queue);
                    }
                    if (next != null)
                        Execute(next);
                }
            }
        }

        private void WorkLoop()
        {
            while (true)
            {
                TaskJob job;
                lock (queue)
                {
                    while (queue.Count == 0)
                        Monitor.Wait(queue);
                    job = queue.Dequeue();
                }
                Execute(job);
            }
        }

        private void Execute(TaskJob job)
        {
            lock (queue)
                job.Status = TaskStatus.Executing;
            // Run happens outside the lock, so other threads can queue, take and finish jobs while
            // it runs.
            job.Run();
            lock (queue)
            {
                job.Status = TaskStatus.Finished;
                Monitor.PulseAll(queue);
            }
        }
    }
}
