/*
 * Writes thread-setting changes to the debug output through Debug.WriteLine. A null guard is shown
 * as one thread in the first form and as "none" in the second.
 */
using System.Diagnostics;

namespace RenroRo.Shared
{
    /// <summary>
    /// Traces changes of a component's thread settings.
    /// </summary>
    internal static class Diagnostics2
    {
        public static void Trace(string name, int value, int current, SingleInstanceGuard guard)
        {
            Debug.WriteLine(name + ": " + current + " -> " + value + " threads of " + (guard == null ? 1 : guard.Capacity()));
        }

        public static void Trace(SingleInstanceGuard guard)
        {
            Debug.WriteLine("thread pool: " + (guard == null ? "none" : guard.Capacity() + " threads"));
        }
    }
}
