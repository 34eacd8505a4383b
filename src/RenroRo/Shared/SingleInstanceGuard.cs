using RenroRo.Tasks;

namespace RenroRo.Shared
{
    /// <summary>
    /// The worker pool shared by the engine's calculators.
    /// </summary>
    internal class SingleInstanceGuard
    {
        private readonly int threads;

        public SingleInstanceGuard(int threads)
        {
            this.threads = threads;
            Worker = new TaskPool(threads);
        }

        public TaskPool Worker { get; private set; }

        /// <summary>
        /// The most threads that run jobs at once.
        /// </summary>
        public int Capacity()
        {
            return threads;
        }
    }
}
