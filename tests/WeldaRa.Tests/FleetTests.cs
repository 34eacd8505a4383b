using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App.Routing;
using RenroRo.Network;
using RenroRo.Shared;
using Routing;
using Xunit;
using FleetResult = RenroRo.FleetRoute.FleetResult;
using FleetRoute = RenroRo.FleetRoute.FleetRoute;
using FleetRouteCalculator = App.Routing.FleetRouteCalculator;
using TourKind = App.Routing.TravelingSalesmanSolver.TourKind;

namespace WeldaRa.Tests
{
    public class FleetTests
    {
        private static RoadGraph Network(int seed)
        {
            var graph = new RoadGraph(new DistanceCalculator(Unit.Meter, Unit.Meter, SpeedUnit.MetersPerSecond), 0, 0, 5000, 5000);
            new NetworkGenerator(new Random(seed), 120, 3, 0, 0, 5000, 5000).Generate(graph);
            return graph;
        }

        // Every order of the cities between first (fixed) and, for a path, last (fixed).
        private static IEnumerable<int[]> Orders(int[] cities)
        {
            if (cities.Length <= 1)
            {
                yield return cities;
                yield break;
            }
            for (int i = 0; i < cities.Length; i++)
            {
                foreach (int[] rest in Orders(cities.Where((c, j) => j != i).ToArray()))
                {
                    yield return new[] { cities[i] }.Concat(rest).ToArray();
                }
            }
        }

        // Cost of visiting order[0..] and, for a round trip, back to order[0].
        private static double Cost(double[][] m, int[] order, bool back)
        {
            double sum = 0;
            for (int i = 0; i + 1 < order.Length; i++)
            {
                sum += m[order[i]][order[i + 1]];
            }
            return back ? sum + m[order[order.Length - 1]][order[0]] : sum;
        }

        // The best tour over all orders: start 0, end n-1 for a path.
        private static double Best(double[][] m, TourKind kind)
        {
            int n = m.Length;
            int[] middle = Enumerable.Range(1, kind == TourKind.StartToEnd ? n - 2 : n - 1).ToArray();
            return Orders(middle).Min(o =>
            {
                int[] order = new[] { 0 }.Concat(o).Concat(kind == TourKind.StartToEnd ? new[] { n - 1 } : new int[0]).ToArray();
                return Cost(m, order, kind == TourKind.RoundTrip);
            });
        }

        [Fact]
        public void TourOverStopsIsBestOrderForEachKind()
        {
            RoadGraph graph = Network(11);
            var calc = new FleetRouteCalculator(graph);
            int[] ids = { 3, 90, 17, 55, 101, 40, 77 };
            NetworkNode[] nodes = ids.Select(i => NetworkNode.Create(graph, i)).ToArray();
            double[][] m = nodes.Select(a => nodes.Select(b => a.Index == b.Index ? 0 : calc.GetCost(a, b)).ToArray()).ToArray();

            foreach (TourKind kind in new[] { TourKind.StartToEnd, TourKind.RoundTrip, TourKind.OpenEnd })
            {
                NetworkNode[] via = nodes.Skip(1).Take(kind == TourKind.StartToEnd ? nodes.Length - 2 : nodes.Length - 1).ToArray();
                RouteChain chain = calc.CalculateNodeRoute(nodes[0], nodes[nodes.Length - 1], via, kind);
                int[] visit = Enumerable.Range(0, chain.Count).Select(i => Array.IndexOf(ids, chain[i].Origin().NodeIndex))
                    .Concat(new[] { Array.IndexOf(ids, chain[chain.Count - 1].Destination().NodeIndex) }).ToArray();
                // Every stop once, from the start, and back to it or on to the end as asked.
                Assert.Equal(0, visit[0]);
                Assert.Equal(kind == TourKind.RoundTrip ? 0 : kind == TourKind.StartToEnd ? ids.Length - 1 : visit.Last(), visit.Last());
                Assert.Equal(Enumerable.Range(0, ids.Length), visit.Take(ids.Length).OrderBy(i => i));
                double cost = Enumerable.Range(0, chain.Count).Sum(i => chain[i].TotalCost());
                Assert.Equal(Cost(m, visit, false), cost, 6);
                // The given order is no better, and here worse: the order was chosen.
                Assert.True(cost < Cost(m, Enumerable.Range(0, ids.Length).ToArray(), kind == TourKind.RoundTrip));
                Assert.Equal(Best(m, kind), cost, 6);
            }

            // CalculateRouteWithLimits on stops of its own: the given order is kept out of it.
            RouteStop[] stops = ids.Select((id, i) => new RouteStop(graph, id, i == 0 ? RouteStop.StopKind.Start : RouteStop.StopKind.Waypoint)).ToArray();
            RouteChain round = calc.CalculateRouteWithLimits(stops, TourKind.RoundTrip, 0, 1);
            Assert.Equal(ids.Length, round.Count);
            Assert.Equal(Best(m, TourKind.RoundTrip), Enumerable.Range(0, round.Count).Sum(i => round[i].TotalCost()), 6);
        }

        [Fact]
        public void SolverFindsBestTourOfMatrix()
        {
            var random = new Random(5);
            double[][] m = new double[7][];
            for (int i = 0; i < m.Length; i++)
            {
                m[i] = new double[m.Length];
            }
            for (int i = 0; i < m.Length; i++)
            {
                for (int j = i + 1; j < m.Length; j++)
                {
                    m[i][j] = m[j][i] = 1 + random.Next(100);
                }
            }
            var solver = new TravelingSalesmanSolver(null, 1, null, m);
            foreach (TourKind kind in new[] { TourKind.StartToEnd, TourKind.RoundTrip, TourKind.OpenEnd })
            {
                var result = solver.SolveWithTimeLimit(kind, 0, kind == TourKind.StartToEnd ? m.Length - 1 : -1, 0, 0.5);
                Assert.Equal(0, result.Cities[0]);
                Assert.Equal(Enumerable.Range(0, m.Length), result.Cities.OrderBy(c => c));
                if (kind == TourKind.StartToEnd)
                {
                    Assert.Equal(m.Length - 1, result.Cities.Last());
                }
                Assert.Equal(Best(m, kind), result.Cost, 6);
                Assert.Equal(Best(m, kind), Cost(m, result.Cities, kind == TourKind.RoundTrip), 6);
            }
            // Two workers asked for but no pool: one thread does the work, with every city's neighbours.
            var alone = new TravelingSalesmanSolver(null, 2, null, m).SolveWithTimeLimit(TourKind.RoundTrip, 0, -1, 0, 0.5);
            Assert.Equal(Best(m, TourKind.RoundTrip), alone.Cost, 6);
        }

        private static readonly DateTime Morning = new DateTime(2024, 3, 4, 8, 0, 0);

        // A depot and eight stops with loads 1..3 and staggered windows of 15 minutes; two
        // vehicles of capacity 9 and 7 (the loads add up to 15).
        private static FleetRouteCalculator.FleetRouteOptions Request(RoadGraph graph)
        {
            var start = new RouteStop(graph, 0, RouteStop.StopKind.Start);
            start.SetPlannedTime(Morning);
            int[] ids = { 12, 25, 38, 51, 64, 77, 90, 103 };
            RouteStop[] stops = ids.Select((id, i) => new RouteStop(graph, id, new RouteCandidate(ToggleState.Off, 1 + i % 3, 0, 0),
                TimeSpan.FromMinutes(2), Morning.AddMinutes(10 * i), Morning.AddMinutes(10 * i + 15))).ToArray();
            var request = new FleetRouteCalculator.FleetRouteOptions(start, stops, FleetRouteType.TwoWay, new RoutingTable(0, 0, 0));
            request.Vehicles = new SegmentList(new[] { new RouteSegment(new RoutingTable(9, 0, 0)), new RouteSegment(new RoutingTable(7, 0, 0)) });
            return request;
        }

        // Checks each route of the plan: its vehicle's capacity, and every window on a timeline
        // walked with the network's own leg times. Returns the stops served.
        private static List<RouteStop> Served(FleetRouteCalculator calc, RouteList plan)
        {
            var served = new List<RouteStop>();
            foreach (RouteChain chain in plan)
            {
                Assert.True(chain.Nodes().Skip(1).Sum(s => s.GetRestrictions().Distance) <= chain.Options.Location.Lower);
                DateTime clock = Morning;
                for (int i = 0; i < chain.Count; i++)
                {
                    RouteStop to = chain[i].Destination();
                    clock = clock.AddSeconds(calc.GetCost(chain[i].Origin().NodeIndex, to.NodeIndex));
                    if (to.GetTimeWindowStart().Ticks > 0 && clock < to.GetTimeWindowStart())
                    {
                        clock = to.GetTimeWindowStart();
                    }
                    Assert.True(to.GetTimeWindowEnd().Ticks == 0 || clock <= to.GetTimeWindowEnd(), to.NodeIndex + " late at " + clock);
                    clock += to.ServiceDuration;
                    if (i < chain.Count - 1)
                    {
                        served.Add(to);
                    }
                }
            }
            return served;
        }

        [Fact]
        public void FleetServesEveryStopWithinCapacityAndWindow()
        {
            RoadGraph graph = Network(21);
            // The program's progress reporter, as the window hands it to the long jobs.
            var progress = new WeldaRa.RouteProgress();
            var reports = new List<RouteEventArgs>();
            progress.Progress += (sender, e) => reports.Add(e);
            var calc = new FleetRouteCalculator(graph, ComputeMode.Fastest, progress);
            var request = Request(graph);
            RouteList plan = calc.CalculateRoute(request);
            Assert.Contains(reports, e => e.Finished);
            Assert.Equal(reports.Count, progress.NrRaisedEvents);
            Assert.True(plan.CostModel.ValidateResult(plan.Result, true));
            Assert.Equal(2, plan.Count);
            Assert.Equal(request.Destinations.Select(s => s.NodeIndex).OrderBy(n => n), Served(calc, plan).Select(s => s.NodeIndex).OrderBy(n => n));
        }

        [Fact]
        public void FleetRulesAndErrorPaths()
        {
            RoadGraph graph = Network(21);
            var calc = new FleetRouteCalculator(graph, ComputeMode.Fastest);

            // Windows count under BasicCost too (only IgnoreTimeWindows drops them), and the same
            // request runs twice: a run leaves the request's stops as they were.
            var request = Request(graph);
            request.TimeWindowCost = TimeWindowCostOptions.BasicCost;
            foreach (int run in new[] { 1, 2 })
            {
                Assert.Equal(8, Served(calc, calc.CalculateRoute(request)).Count);
            }
            Assert.All(request.Destinations, d => Assert.Equal(RouteStop.StopKind.Destination, d.GetKind()));

            // Limits of zero are no limits: the plan is the one without them.
            Func<RouteList, double> total = plan => plan.Cast<RouteChain>().Sum(c => Enumerable.Range(0, c.Count).Sum(i => c[i].TotalCost()));
            double free = total(calc.CalculateRoute(request));
            request.TimeLimitA = request.TimeLimitB = TimeSpan.Zero;
            Assert.Equal(free, total(calc.CalculateRoute(request)), 6);

            // Money cost under the Fastest route kind, which has no segment matrix.
            var money = Request(graph);
            money.TimeWindowCost = TimeWindowCostOptions.MoneyCost;
            money.Vehicles = new SegmentList(Enumerable.Range(0, 3).Select(v => new RouteSegment(new RoutingTable(30, 0, 0)) { Profile = new CostFunction(Unit.Meter, 1, 36) }).ToArray());
            Assert.Equal(8, Served(calc, calc.CalculateRoute(money)).Count);

            // A stop heavier than every vehicle: no plan, and the reason is left in LastError.
            var big = new RouteStop(graph, 115, new RouteCandidate(ToggleState.Off, 20, 0, 0), TimeSpan.Zero, new DateTime(0L), new DateTime(0L));
            request.Destinations = request.Destinations.Concat(new[] { big }).ToArray();
            Assert.Null(calc.CalculateRoute(request));
            Assert.NotNull(calc.LastError);

            // A cost pair matrix gives money as time price per hour plus distance price.
            calc.Options.SetConstraints(new CostFunction(Unit.Meter, 2, 36));
            var pairs = new[] { new[] { new Coordinate { X = 100, Y = 1000 } } };
            Assert.Equal(36 * 100 / 3600.0 + 2 * 1000, calc.ExtractMatrix(pairs, FleetRouteCalculator.MatrixSelection.CombinedCost)[0][0], 9);
        }

        // An H of roads at 36 km/h (a minute per 600 m), the depot mid-bar. Each side has a stop 2
        // min out, one at the bar's end 4 min out, and one 1 min up and one 1 min down from that
        // end; loads 4, four vehicles of 20. A side in one route takes 12 min, its bar stops with
        // the up or the down stop 10, the up or down stop alone 10. So 11 min leaves a plan and 9
        // none: the four up and down stops can only go alone, and take all four vehicles.
        // Three stops of loads 2, 1 and 1 and two vehicles of 2: the first stop needs a vehicle of
        // its own, so the other two share one or there is no plan.
        private static RouteList PlanOfThree(params RouteCandidate[] cargo)
        {
            RoadGraph graph = Network(21);
            RouteStop[] stops = new[] { 12, 25, 38 }.Select((id, i) => new RouteStop(graph, id, cargo[i], TimeSpan.Zero, new DateTime(0L), new DateTime(0L))).ToArray();
            var request = new FleetRouteCalculator.FleetRouteOptions(new RouteStop(graph, 0, RouteStop.StopKind.Start), stops, FleetRouteType.TwoWay, new RoutingTable(0, 0, 0));
            request.Vehicles = new SegmentList(new[] { new RouteSegment(new RoutingTable(2, 0, 0)), new RouteSegment(new RoutingTable(2, 0, 0)) });
            return new FleetRouteCalculator(graph, ComputeMode.Fastest).CalculateRoute(request);
        }

        [Fact]
        public void FleetGroupsStopsByCargoIdAndTag()
        {
            // The third stop refuses cargo 1 only, so it rides with the cargo 2 stop.
            var deny = new[] { new RenroRo.Route.GroupingRules { CargoID = 1, Rule = RenroRo.Route.GroupingRuleType.Deny } };
            RouteList plan = PlanOfThree(new RouteCandidate(ToggleState.Off, 2, 0, 0) { CargoId = 1 },
                new RouteCandidate(ToggleState.Off, 1, 0, 0) { CargoId = 2 }, new RouteCandidate(ToggleState.Off, 1, 0, 0) { Groups = deny });
            Assert.Equal(2, plan.Count);

            // Tags 1 and 2 each accept only their own id, so those two stops never share: no plan.
            Assert.Null(PlanOfThree(new RouteCandidate(ToggleState.Off, 2, 0, 0),
                new RouteCandidate(ToggleState.Off, 1, 0, 0) { Tag = new RouteTag(1) { Ids = new[] { 1 } } },
                new RouteCandidate(ToggleState.Off, 1, 0, 0) { Tag = new RouteTag(2) { Ids = new[] { 2 } } }));
        }

        [Fact]
        public void FleetKeepsRouteTimeLimitWithoutWindows()
        {
            var graph = new RoadGraph(DistanceCalculator.Create(Unit.Meter, Unit.Meter, SpeedUnit.KmPerHour), 0, 0, 4800, 1200);
            int depot = graph.AddNodeAtPoint(2400, 600);
            var nodes = new List<int>();
            foreach (int side in new[] { 1, -1 })
            {
                int near = graph.AddNodeAtPoint(2400 + side * 1200, 600), end = graph.AddNodeAtPoint(2400 + side * 2400, 600);
                int up = graph.AddNodeAtPoint(2400 + side * 2400, 1200), down = graph.AddNodeAtPoint(2400 + side * 2400, 0);
                graph.AddLinkSpeed(depot, near, 1200, 36);
                graph.AddLinkSpeed(near, end, 1200, 36);
                graph.AddLinkSpeed(end, up, 600, 36);
                graph.AddLinkSpeed(end, down, 600, 36);
                nodes.AddRange(new[] { up, end, down, near });
            }
            var calc = new FleetRouteCalculator(graph, ComputeMode.Fastest);
            var start = new RouteStop(graph, depot, RouteStop.StopKind.Start);
            start.SetPlannedTime(Morning);
            RouteStop[] stops = nodes.Select(n => new RouteStop(graph, n, new RouteCandidate(ToggleState.Off, 4, 0, 0), TimeSpan.Zero, new DateTime(0L), new DateTime(0L))).ToArray();
            var request = new FleetRouteCalculator.FleetRouteOptions(start, stops, FleetRouteType.TwoWay, new RoutingTable(0, 0, 0));
            request.Vehicles = new SegmentList(Enumerable.Range(0, 4).Select(v => new RouteSegment(new RoutingTable(20, 0, 0))).ToArray());

            request.TimeLimitB = TimeSpan.FromMinutes(11);
            RouteList plan = calc.CalculateRoute(request);
            Assert.All(plan, chain => Assert.True(Enumerable.Range(0, chain.Count).Sum(i => calc.GetCost(chain[i].Origin().NodeIndex, chain[i].Destination().NodeIndex)) <= 660));
            Assert.Equal(nodes.OrderBy(n => n), Served(calc, plan).Select(s => s.NodeIndex).OrderBy(n => n));

            request.TimeLimitB = TimeSpan.FromMinutes(9);
            Assert.Null(calc.CalculateRoute(request));
            Assert.NotNull(calc.LastError);
        }

        [Fact]
        public void RouteEditsChangeCostAndLoadsAsARecount()
        {
            // One vehicle takes all eight stops, with 2 min of service each and no windows, priced
            // in money.
            RoadGraph graph = Network(21);
            RouteStop[] stops = new[] { 12, 25, 38, 51, 64, 77, 90, 103 }.Select((id, i) => new RouteStop(graph, id, new RouteCandidate(ToggleState.Off, 1 + i % 3, 0, 0),
                TimeSpan.FromMinutes(2), new DateTime(0L), new DateTime(0L))).ToArray();
            var request = new FleetRouteCalculator.FleetRouteOptions(new RouteStop(graph, 0, RouteStop.StopKind.Start), stops, FleetRouteType.TwoWay, new RoutingTable(0, 0, 0));
            request.Vehicles = new SegmentList(new[] { new RouteSegment(new RoutingTable(100, 0, 0)) { Profile = new CostFunction(Unit.Meter, 0, 36) } });
            request.TimeWindowCost = TimeWindowCostOptions.MoneyCost;
            FleetResult result = new FleetRouteCalculator(graph, ComputeMode.Fastest).CalculateRoute(request).Result;
            FleetCalculationOptions options = result.Options;
            FleetRoute route = result.Routes[0];
            Assert.Equal(10, route.NodeCount);
            Func<FleetRoute, double> recount = r =>
            {
                r.Cost = -1;
                return r.ComputeTotalCost(options);
            };

            // Each stop taken out and put back where FindBestPosition says: the change it gives is
            // the whole change, service times included.
            FleetRoute trial = default;
            for (short k = 1; k < 9; k++)
            {
                route.Copy(ref trial, true);
                trial.RemoveNodes(result, -1, k, 1, 1, 0d);
                trial.Cost = -1;
                double without = trial.ComputeTotalCost(options);
                short position;
                double added = trial.FindBestPosition(options, route.Nodes[k], null, 0d, out position);
                trial.AddNode(result, -1, route.Nodes[k], position);
                Assert.Equal(without + added, recount(trial), 6);
            }

            // Every second stop of positions 2 to 6 goes: 2, 4 and 6.
            options.TimeWindowCost = TimeWindowCostOptions.TotalCost;
            double change = route.EvaluateRemove(options, 2, 5, 2);
            route.Copy(ref trial, true);
            trial.RemoveNodes(result, -1, 2, 5, 2, 0d);
            Assert.Equal(new[] { route.Nodes[3], route.Nodes[5], route.Nodes[7] }, trial.Nodes.Skip(2).Take(3));
            Assert.Equal(recount(route) + change, recount(trial), 6);
            Assert.Equal(Enumerable.Range(1, 5).Sum(k => options.Constraints[trial.Nodes[k]].cargo.Distance), trial.TotalWeight, 3);

            // A copy without compartments leaves the original's.
            route.Compartments = new RoutePoint[1];
            route.Copy(ref trial, false);
            Assert.NotNull(route.Compartments);
            Assert.Null(trial.Compartments);
        }

        [Fact]
        public void CancelledTourReturnsNullAndHandsTheLocksBack()
        {
            RoadGraph graph = Network(11);
            var calc = new FleetRouteCalculator(graph);
            NetworkNode[] nodes = Enumerable.Range(0, 20).Select(i => NetworkNode.Create(graph, 5 * i)).ToArray();
            Task cancel = Task.Run(() =>
            {
                Thread.Sleep(300);
                calc.Cancel();
            });
            // The solver's search budget is 0.3 s for each of its searches.
            Assert.Null(calc.CalculateNodeRouteWithLimits(nodes, TourKind.RoundTrip, 0.3, 1));
            Assert.Equal(0, graph.LockHandle.TotalReadCount);
            cancel.Wait();

            // Routed in the given order, without the solver: still null while cancelled.
            calc.Options.SetEnableCaching(false);
            Assert.Null(calc.CalculateNodeRoute(nodes[0], nodes[1], nodes.Skip(2).ToArray(), TourKind.OpenEnd));
        }

        [Fact]
        public void FleetOptionsSaveAndLoadKeepStopsVehiclesAndLimits()
        {
            RoadGraph graph = Network(21);
            var calc = new FleetRouteCalculator(graph, ComputeMode.Fastest);
            var request = Request(graph);
            request.TimeLimitA = TimeSpan.FromHours(3);
            request.VehicleCount = 2;
            Assert.NotNull(calc.CalculateRoute(request));
            string file = Path.Combine(Path.GetTempPath(), "tfleet_" + Guid.NewGuid().ToString("N") + ".xml");
            try
            {
                request.SaveToFile(file);
                var loaded = FleetRouteCalculator.FleetRouteOptions.LoadFromFile(graph, file);
                Assert.Equal(request.Start.NodeIndex, loaded.Start.NodeIndex);
                Assert.Equal(Morning, loaded.Start.GetPlannedTime());
                Assert.Equal(request.Destinations.Length, loaded.Destinations.Length);
                for (int i = 0; i < request.Destinations.Length; i++)
                {
                    RouteStop a = request.Destinations[i], b = loaded.Destinations[i];
                    Assert.Equal(a.NodeIndex, b.NodeIndex);
                    Assert.Equal(a.GetKind(), b.GetKind());
                    Assert.Equal(a.GetRestrictions().Distance, b.GetRestrictions().Distance);
                    Assert.Equal(a.ServiceDuration, b.ServiceDuration);
                    Assert.Equal(a.GetTimeWindowStart(), b.GetTimeWindowStart());
                    Assert.Equal(a.GetTimeWindowEnd(), b.GetTimeWindowEnd());
                }
                Assert.Equal(new[] { 9.0, 7.0 }, loaded.Vehicles.Segments.Select(v => v.Location.Lower));
                Assert.Equal(TimeSpan.FromHours(3), loaded.TimeLimitA);
                Assert.Equal(TimeSpan.MaxValue, loaded.TimeLimitB);
                Assert.Equal(request.CalculationTimeout, loaded.CalculationTimeout);
                Assert.Equal(2, loaded.VehicleCount);
                Assert.Equal(request.TimeWindowCost, loaded.TimeWindowCost);
                Assert.Equal(request.RouteType2, loaded.RouteType2);
                Assert.Equal(8, Served(calc, calc.CalculateRoute(loaded)).Count);
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
