/*
 * Measures the time since creation or the last Reset from Stopwatch timestamps divided by
 * Stopwatch.Frequency ticks per second. For example, 25,000,000 ticks at a frequency of 10,000,000
 * give 2.5 seconds, or 2500 ms.
 */
using System.Diagnostics;

namespace Routing
{
    /// <summary>
    /// A stopwatch that starts when it is made.
    /// </summary>
    internal class Watch
    {
        private long startTicks = Stopwatch.GetTimestamp();

        public double Seconds
        {
            get { return (GetTicks() - startTicks) / (double)Stopwatch.Frequency; }
        }

        public double MilliSeconds
        {
            get { return Seconds * 1000.0; }
        }

        public void Reset()
        {
            startTicks = GetTicks();
        }

        public static long GetTicks()
        {
            return Stopwatch.GetTimestamp();
        }
    }
}
