using System;
using System.IO;
using System.Linq;
using App.Routing;
using RenroRo.Network;
using RenroRo.Shared;
using Resources;
using Routing;
using Xunit;

namespace WeldaRa.Tests
{
    public class LoadTestTests
    {
        // The summary is the string-store texts 227..234, each followed by a count: cycles, then
        // the six request kinds, then errors. The texts are used only to cut the counts apart.
        private static int[] Counts(string summary)
        {
            string[] labels =
            {
                StringTable.GetString227(), StringTable.GetString228(), StringTable.GetString229(),
                StringTable.GetString230(), StringTable.GetString231(), StringTable.GetString232(),
                StringTable.GetString233(), StringTable.GetString234()
            };
            var counts = new int[labels.Length];
            int at = 0;
            for (int i = 0; i < labels.Length; i++)
            {
                Assert.Equal(at, summary.IndexOf(labels[i], at, StringComparison.Ordinal));
                at += labels[i].Length;
                int end = i + 1 < labels.Length ? summary.IndexOf(labels[i + 1], at, StringComparison.Ordinal) : summary.Length;
                counts[i] = int.Parse(summary.Substring(at, end - at));
                at = end;
            }
            return counts;
        }

        // Generates and saves two networks in dir, and loads them into a runner with a short run
        // time and small fleet requests.
        private static LoadTestRunner Runner(string dir, int threads)
        {
            string[] names = { "first", "second" };
            for (int i = 0; i < names.Length; i++)
            {
                var graph = new RoadGraph(new DistanceCalculator(Unit.Meter, Unit.Meter, SpeedUnit.MetersPerSecond), 0, 0, 5000, 5000);
                new NetworkGenerator(new Random(7 + i), 150, 3, 0, 0, 5000, 5000).Generate(graph);
                graph.SaveNetwork(dir, names[i]);
            }

            // Two files in one folder: the second file reuses the last (only) folder.
            var runner = new LoadTestRunner(new SingleInstanceGuard(2), names, new[] { dir });
            Assert.Equal(150, runner.Datasets[1].NodeCount);
            runner.RunDuration = TimeSpan.FromSeconds(1);
            runner.MinThreads = runner.MaxThreads = threads;
            runner.MinSleepMs = runner.MaxSleepMs = 1;
            runner.MinTrips = 2;
            runner.MaxTrips = 4;
            runner.FixedSeed = true;
            return runner;
        }

        internal static void InTempFolder(Action<string> test)
        {
            string dir = Path.Combine(Path.GetTempPath(), "tload_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                test(dir);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void RunCountsEachRequestKindAndStartsAfresh()
        {
            InTempFolder(dir =>
            {
                LoadTestRunner runner = Runner(dir, 2);
                for (int run = 0; run < 2; run++)
                {
                    int[] c = Counts(runner.RunLoadTest());
                    // Each thread makes at least one cycle, every cycle makes exactly one request
                    // of one kind (all kinds are enabled), and the second run counts only its own
                    // cycles. Only fleet requests may throw: a money-cost route kind asks for
                    // vehicles, which the load test gives none.
                    Assert.Equal(runner.CompletedCycles, c[0]);
                    Assert.True(c[0] >= 2);
                    Assert.Equal(c[0], c.Skip(1).Take(6).Sum());
                    Assert.InRange(c[7], 0, c[4]);
                }
            });
        }

        [Fact]
        public void DisabledKindsStillCountCyclesAndFleetRequestsRun()
        {
            InTempFolder(dir =>
            {
                // One thread and the fixed seed give the same sequence of draws on every run.
                // A disabled kind makes no request and counts nothing, but its cycle is counted.
                LoadTestRunner runner = Runner(dir, 1);
                runner.RunDuration = TimeSpan.FromSeconds(0.3);
                runner.PointToPointEnabled = runner.ViaEnabled = runner.RangeEnabled = false;
                runner.MatrixEnabled = runner.GradientEnabled = false;
                int[] c = Counts(runner.RunLoadTest());
                Assert.Equal(0, c[1] + c[2] + c[3] + c[5] + c[6]);
                Assert.InRange(c[4], 1, c[0] - 1);
                Assert.InRange(c[7], 0, c[4] - 1);
            });
        }
    }
}
