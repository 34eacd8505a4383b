/*
 * Checks the fleet route calculator against a small road grid whose shortest and fastest routes
 * are worked out by hand. The tests cover single routes, one-to-many chains, matrices, route
 * options, vehicle bans, driving directions and failure cases. Each test builds a fresh grid with
 * Grid and fixes the route kind with Calculator. Answers are read as node-index arrays through
 * Path or Route. Many tests change the calculator's shared Options between assertions, so each
 * assertion depends on the settings left by the lines above it, and graph changes such as a split
 * link last to the end of that test.
 */
using System;
using System.IO;
using System.Linq;
using App.Routing;
using RenroRo.Network;
using RenroRo.Route;
using RenroRo.Shared;
using Routing;
using Xunit;
using FleetRouteCalculator = App.Routing.FleetRouteCalculator;

namespace WeldaRa.Tests
{
    public class RouteTests
    {
        // A 3 x 2 grid, 1 km between neighbours (coordinates in metres, lengths in km), speeds in km/h:
        //   A(0) --30-- B(1) --30-- C(2)
        //    |90        |60         |90
        //   D(3) --90-- E(4) --90-- F(5)
        // Links: 0 A-B, 1 B-C, 2 A-D, 3 B-E, 4 C-F, 5 D-E, 6 E-F. A 1 km link takes 120 s at 30,
        // 60 s at 60 and 40 s at 90. A to C: shortest A-B-C (2 km, 240 s), fastest A-D-E-F-C
        // (4 km, 160 s); every other way is longer and slower (A-B-E-F-C, A-D-E-B-C: 3 km, 260 s).
        private static RoadGraph Grid()
        {
            // The bounds 0, 0, 2000, 1000 match the grid's extent and are passed again to the
            // graph on the next line.
            DistanceCalculator dc = new DistanceCalculator(Unit.Meter, Unit.Kilometer, SpeedUnit.KmPerHour, 0, 0, 2000, 1000);
            RoadGraph graph = new RoadGraph(dc, 0, 0, 2000, 1000);
            for (int i = 0; i < 6; i++)
                graph.AddNodeAtPoint(i % 3 * 1000, i / 3 * 1000);
            // Each row holds from, to and speed, and its position is the link index that
            // SetRoadType(5, …) and LinkRecord(graph, 6, …) use later.
            int[,] links = { { 0, 1, 30 }, { 1, 2, 30 }, { 0, 3, 90 }, { 1, 4, 60 }, { 2, 5, 90 }, { 3, 4, 90 }, { 4, 5, 90 } };
            // Every link is given a length of 1.0 km directly rather than one measured from
            // coordinates, so the travel times in the grid comment follow from speed alone.
            for (int i = 0; i < links.GetLength(0); i++)
                graph.AddLinkSpeed(links[i, 0], links[i, 1], 1.0, (ushort)links[i, 2]);
            return graph;
        }

        /// <summary>
        /// Only the starting route kind is set here; tests switch kinds later through calc.Options,
        /// and the calculator follows the change on its next query.
        /// </summary>
        private static FleetRouteCalculator Calculator(RoadGraph graph, ComputeMode kind)
        {
            FleetRouteCalculator calc = new FleetRouteCalculator(graph);
            calc.Options.SetRouteKind(kind);
            return calc;
        }

        private static int[] Path(Route2 route)
        {
            // Reads graph node ids in route order, so a node created by splitting a link appears
            // under its new index, such as 6.
            return Enumerable.Range(0, route.NodeCount).Select(route.GetNodeId).ToArray();
        }

        private static int[] Route(FleetRouteCalculator calc, int from, int to)
        {
            // Used only for pairs that have a route; unreachable pairs are checked through
            // GetDistanceBetweenIndices directly, which returns null for them.
            return Path(calc.GetDistanceBetweenIndices(from, to));
        }

        [Fact]
        public void RouteAToBByDistanceTimeAndCost()
        {
            RoadGraph graph = Grid();
            FleetRouteCalculator calc = Calculator(graph, ComputeMode.Distance);
            // The same A to C question is asked by node objects, by stops and by indices, and all
            // three entry points must give the same answers.
            Route2 shortest = calc.GetDistanceBetweenNodes(graph.GetNode(0), graph.GetNode(2));
            Assert.Equal(new[] { 0, 1, 2 }, Path(shortest));
            Assert.Equal(2.0, shortest.TotalDistance, 9);
            Assert.Equal(240.0, shortest.TotalSeconds, 9);
            // In Distance mode the cost is in kilometres, so it equals TotalDistance.
            Assert.Equal(2.0, calc.GetCost(0, 2), 9);

            calc.Options.SetRouteKind(ComputeMode.Time);
            Route2 fastest = calc.GetDistanceBetweenStops(new RouteStop(graph, 0, RouteStop.StopKind.Start), new RouteStop(graph, 2, RouteStop.StopKind.End));
            Assert.Equal(new[] { 0, 3, 4, 5, 2 }, Path(fastest));
            Assert.Equal(4.0, fastest.TotalDistance, 9);
            Assert.Equal(160.0, fastest.TotalSeconds, 9);
            // In Time mode the cost is in seconds, the 160 s of A-D-E-F-C.
            Assert.Equal(160.0, calc.GetCost(0, 2), 9);

            // 0.1 per second makes time dear: 4 km + 16 = 20 beats 2 km + 24 = 26.
            calc.Options.SetRouteKind(ComputeMode.Cost);
            // A price of 360 per hour becomes 360 / 3600 = 0.1 per second, which is where the 16
            // and 24 in the comment above come from.
            calc.Options.SetConstraints(new Routing.CostFunction(Unit.Kilometer, 1.0, 360.0));
            Assert.Equal(new[] { 0, 3, 4, 5, 2 }, Route(calc, 0, 2));
            Assert.Equal(20.0, calc.GetCost(0, 2), 9);

            // From the middle of A-B (split into a new node) to C: half of A-B, then B-C.
            calc.Options.SetRouteKind(ComputeMode.Time);
            // The start (500, 0) lies halfway along A-B and becomes node 6; the end (2000, 0) is C
            // itself, so only one node is added.
            Route2 fromPoint = calc.GetRouteBetweenPoints(500, 0, 2000, 0, true);
            Assert.Equal(7, graph.NodeCount);
            Assert.Equal(new[] { 6, 1, 2 }, Path(fromPoint));
            Assert.Equal(1.5, fromPoint.TotalDistance, 9);
            // Half of A-B at 30 km/h takes 60 s, plus 120 s for B-C, giving 180 s; going back
            // through A and on by D-E-F-C would take 60 + 160 = 220 s.
            Assert.Equal(180.0, fromPoint.TotalSeconds, 9);
        }

        [Fact]
        public void OneOriginToManyTargets()
        {
            RoadGraph graph = Grid();
            FleetRouteCalculator calc = Calculator(graph, ComputeMode.Time);
            int[] targets = { 2, 4, 5 };
            // One route is returned per target, in the order of the targets array.
            RouteChain chain = calc.GetRoutesFrom(0, targets);
            Assert.Equal(3, chain.Count);
            Assert.Equal(new[] { 0, 3, 4, 5, 2 }, Path(chain[0]));
            Assert.Equal(new[] { 0, 3, 4 }, Path(chain[1]));
            Assert.Equal(new[] { 0, 3, 4, 5 }, Path(chain[2]));
            // A-E is A-D 40 s plus D-E 40 s, giving 80 s; A-F adds E-F for 120 s.
            Assert.Equal(new[] { 160.0, 80.0, 120.0 }, chain.Select(r => Math.Round(r.TotalSeconds, 9)));
            // The value 9.0 matches the sum of the three leg lengths, 4 + 2 + 3 km.
            Assert.Equal(9.0, chain.TotalPenalty(), 9);

            Assert.Equal(new[] { 160.0, 80.0, 120.0 }, calc.GetCosts(0, targets).Select(c => Math.Round(c, 9)));
            // As the asserts show, each pair carries the cost (seconds here) in X and the distance
            // in km in Y.
            Coordinate[] pairs = calc.GetCostPairs(graph.GetNode(0), targets.Select(graph.GetNode).ToArray());
            Assert.Equal(new[] { 160.0, 80.0, 120.0 }, pairs.Select(p => Math.Round(p.X, 9)));
            Assert.Equal(new[] { 4.0, 2.0, 3.0 }, pairs.Select(p => Math.Round(p.Y, 9)));
        }

        [Fact]
        public void MatricesAgreeWithSingleRoutes()
        {
            RoadGraph graph = Grid();
            FleetRouteCalculator calc = Calculator(graph, ComputeMode.Time);
            // B comes last and out of id order, so matrix rows and columns follow this array
            // rather than the node ids.
            int[] nodes = { 0, 2, 4, 1 };
            double[][] accurate = calc.GetAccuracyMatrixFromIndices(nodes, DistanceMatrixAccuracy.Accurate);
            double[][] approximated = calc.GetAccuracyMatrixFromIndices(nodes, DistanceMatrixAccuracy.Approximated);
            // The constraints are set after the two accuracy matrices. Combined cost is 2 per km
            // plus 36 / 3600 = 0.01 per second, which is the TotalSeconds / 100.0 term below.
            calc.Options.SetConstraints(new Routing.CostFunction(Unit.Kilometer, 2.0, 36.0));
            Coordinate[][] pairs = calc.GetCostPairMatrixByIndices(nodes);
            double[][] distances = calc.ExtractMatrix(pairs, FleetRouteCalculator.MatrixSelection.Distance);
            double[][] durations = calc.ExtractMatrix(pairs, FleetRouteCalculator.MatrixSelection.Duration);
            double[][] costs = calc.ExtractMatrix(pairs, FleetRouteCalculator.MatrixSelection.CombinedCost);
            for (int i = 0; i < nodes.Length; i++)
            {
                for (int j = 0; j < nodes.Length; j++)
                {
                    // The loop also checks i == j, where a node to itself costs 0, as also tested
                    // later with GetCost(0, 0).
                    Route2 single = calc.GetDistanceBetweenIndices(nodes[i], nodes[j]);
                    Assert.Equal(single.TotalSeconds, accurate[i][j], 9);
                    Assert.Equal(single.TotalSeconds, approximated[i][j], 9);
                    Assert.Equal(single.TotalSeconds, durations[i][j], 9);
                    Assert.Equal(single.TotalDistance, distances[i][j], 9);
                    Assert.Equal(2.0 * single.TotalDistance + single.TotalSeconds / 100.0, costs[i][j], 9);
                }
            }
            // Several origins give each target its nearest origin: E is 80 s from A, 100 s from C.
            Assert.Equal(80.0, calc.GetDurationMatrix(new[] { 0, 2 }, new[] { 4 }, 0)[0], 9);
        }

        [Fact]
        public void RouteOptionsChangeTheRouteAndSurviveSaveAndLoad()
        {
            RoadGraph graph = Grid();
            // Link 5 is D-E, which now becomes the only Residential road on the grid.
            graph.SetRoadType(5, BaseRoadType.Residential);
            FleetRouteCalculator calc = Calculator(graph, ComputeMode.Time);
            int[] fastest = { 0, 3, 4, 5, 2 }, straight = { 0, 1, 2 };
            Assert.Equal(fastest, Route(calc, 0, 2));
            // B to D: B-E-D (100 s) turns at E; B-A-D (160 s) turns only at A, a two-road corner.
            Assert.Equal(new[] { 1, 4, 3 }, Route(calc, 1, 3));

            RouteOptions options = calc.Options;
            options.SetAvoidFerries(true);
            // Closing Residential removes D-E, so A to C falls back to A-B-C.
            options.DisableBaseRoad(BaseRoadType.Residential);
            Assert.Equal(straight, Route(calc, 0, 2));
            options.EnableBaseRoad(BaseRoadType.Residential);
            Assert.Equal(fastest, Route(calc, 0, 2));

            // The clone is taken before the cost model is set, so Equals below compares the
            // settings before and after the change.
            RouteOptions withoutCostModel = options.Clone();
            options.SetCostModel(new CostModel(100, 100, 100, 100, 100, 100, 0, 0, 0, 0));
            // B-A-D wins despite taking 60 s more than B-E-D, so with these values the penalties
            // at E outweigh the time saved.
            Assert.Equal(new[] { 1, 0, 3 }, Route(calc, 1, 3));
            Assert.False(withoutCostModel.Equals(options));

            // E-F slowed to 10 km/h: A-D-E-F-C takes 480 s.
            options.RoadModifications = new LinkCollection(graph);
            options.RoadModifications.Add(new LinkRecord(graph, 6, (ushort)10));
            Assert.Equal(straight, Route(calc, 0, 2));

            // Money: 1 per km and 36 per hour make A-B-C (4.4) cheaper than A-D-E-F-C (5.6).
            options.SetRouteKind(ComputeMode.Cost);
            // Clearing the modifications restores grid speeds for the cost comparison; the cost
            // model set above stays in force.
            options.RoadModifications = null;
            // At 36 / 3600 = 0.01 per second, A-B-C costs 2 + 240 × 0.01 = 4.4 and A-D-E-F-C costs
            // 4 + 160 × 0.01 = 5.6.
            options.SetConstraints(new Routing.CostFunction(Unit.Kilometer, 1.0, 36.0));
            Assert.Equal(straight, Route(calc, 0, 2));
            Assert.Equal(4.4, calc.GetCost(0, 2), 9);

            options.SetRouteKind(ComputeMode.Time);
            options.RoadModifications = new LinkCollection(graph);
            options.RoadModifications.Add(new LinkRecord(graph, 6, (ushort)10));
            options.DisableBaseRoad(BaseRoadType.Trunk);
            // A Guid in the file name keeps concurrent runs from writing the same temp file.
            string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "routeoptions-" + Guid.NewGuid().ToString("N") + ".xml");
            try
            {
                options.Save(path);
                RouteOptions loaded = RouteOptions.Load(graph, path);
                Assert.True(options.Equals(loaded));
                Assert.Equal(100.0, loaded.GetCostModel().GetLeftCost());
                Assert.Equal(36.0, loaded.GetConstraints().TimePrice);
                Assert.True(loaded.GetBaseRoadSettings()[(int)BaseRoadType.Trunk].IsProhibited());
                Assert.Equal((ushort)10, loaded.RoadModifications.FindById(6).GetWeight());
                // A calculator built from the loaded options alone repeats both earlier routes, so
                // the speed change and the cost model came back from the file.
                FleetRouteCalculator again = new FleetRouteCalculator(graph, loaded);
                Assert.Equal(straight, Route(again, 0, 2));
                Assert.Equal(new[] { 1, 0, 3 }, Route(again, 1, 3));
            }
            finally
            {
                // The temp file is deleted even when an assertion above fails.
                File.Delete(path);
            }
        }

        [Fact]
        public void VehicleBanByRoadClass()
        {
            // Every road class is open to all but Residential, which only cars may use.
            RoadGraph graph = Grid();
            // There are 24 classes, indexed by the BaseRoadType cast, all with the same speeds;
            // only Residential is limited to cars.
            graph.RoadClasses = new RoadTypes(Enumerable.Range(0, 24).Select(i => new RoadType((BaseRoadType)i, new RoadTypeSpeed(50, 50, 30, 30), 50, true,
                (BaseRoadType)i == BaseRoadType.Residential ? RoadAccess.Car : RoadAccess.OpenToAll)).ToArray());
            graph.SetRoadType(5, BaseRoadType.Residential);
            FleetRouteCalculator calc = Calculator(graph, ComputeMode.Time);
            calc.Options.SetAvoidTolls(true);
            calc.Options.SetVehicleType(Vehicles.Car);
            Assert.Equal(new[] { 0, 3, 4, 5, 2 }, Route(calc, 0, 2));
            calc.Options.SetVehicleType(Vehicles.HeavyVehicle);
            // Heavy vehicles lose D-E, and the quickest route left is A-B-C at 240 s, ahead of
            // A-B-E-F-C at 260 s.
            Assert.Equal(new[] { 0, 1, 2 }, Route(calc, 0, 2));
        }

        [Fact]
        public void DrivingDirectionsOfRouteAndChain()
        {
            RoadGraph graph = Grid();
            FleetRouteCalculator calc = Calculator(graph, ComputeMode.Time);
            Route2 route = calc.GetDistanceBetweenIndices(0, 2);
            RoadDescriptionList directions = new RoadDescriptionList(graph, route);
            Assert.Equal(4.0, directions.GetDistance(), 9);
            Assert.Equal(160.0, directions.GetDuration(), 9);
            // Only road-segment entries are summed, since the list also holds entries of other
            // description types.
            RoadDescription[] steps = directions.Where(d => d.DescriptionType == RoadDescriptionType.RoadSegment).ToArray();
            Assert.Equal(4.0, steps.Sum(s => s.LengthKm), 9);
            Assert.Equal(160.0, steps.Sum(s => s.Duration.TotalSeconds), 9);
            Assert.Equal(160.0, steps.Last().Elapsed.TotalSeconds, 9);

            // Through E: A-D-E (80 s) then E-F-C (80 s).
            RouteChain chain = calc.CalculateIndexRoute(0, 2, new[] { 4 });
            Assert.Equal(2, chain.Count);
            RoadDescriptionList chainDirections = new RoadDescriptionList(graph, chain);
            Assert.Equal(4.0, chainDirections.GetDistance(), 9);
            Assert.Equal(160.0, chainDirections.GetDuration(), 9);
            steps = chainDirections.Where(d => d.DescriptionType == RoadDescriptionType.RoadSegment).ToArray();
            Assert.Equal(4.0, steps.Sum(s => s.LengthKm), 9);
            Assert.Equal(160.0, steps.Sum(s => s.Duration.TotalSeconds), 9);
            Assert.Equal(160.0, chainDirections.Last().Elapsed.TotalSeconds, 9);
            // A one-to-many chain is no journey: its legs all leave A, so C-F and A-D never meet.
            Assert.Throws<InvalidLinkRouteException>(() => new RoadDescriptionList(graph, calc.GetRoutesFrom(0, new[] { 2, 4 })));
        }

        [Fact]
        public void UnreachableOneWayClosedAndInvalidRoutes()
        {
            RoadGraph graph = Grid();
            // The island is two nodes linked only to each other, 0.1 km at 50 km/h, with no link
            // to the grid.
            int island = graph.AddNodeAtPoint(1500, 500);
            graph.AddLinkSpeed(island, graph.AddNodeAtPoint(1600, 500), 0.1, 50);
            FleetRouteCalculator calc = Calculator(graph, ComputeMode.Time);
            Assert.Equal(-1.0, calc.GetCost(0, island));
            Assert.Null(calc.GetDistanceBetweenIndices(0, island));
            // An unreachable target keeps its slot and reports -1.0, so the order of the results
            // still matches the targets.
            Assert.Equal(new[] { -1.0, 160.0 }, calc.GetCosts(0, new[] { island, 2 }).Select(c => Math.Round(c, 9)));
            RouteChain chain = calc.GetRoutesFrom(0, new[] { island, 2 });
            Assert.Null(chain[0]);
            Assert.Equal(0, chain.FlaggedCount());
            Assert.Equal(0.0, calc.GetCost(0, 0));

            // D-E one way from E to D: A to C must take A-B-C, C to A still runs C-F-E-D-A.
            graph.SetLinkState(5, LinkState.OneWayToFrom);
            Assert.Equal(new[] { 0, 1, 2 }, Route(calc, 0, 2));
            Assert.Equal(new[] { 2, 5, 4, 3, 0 }, Route(calc, 2, 0));
            graph.SetLinkState(5, LinkState.TwoWay);
            calc.Options.RoadModifications = new LinkCollection(graph);
            calc.Options.RoadModifications.Add(new LinkRecord(graph, 5, LinkState.Disabled));
            Assert.Equal(new[] { 0, 1, 2 }, Route(calc, 0, 2));
            // Inserting at position 0 moves the link 5 record, yet FindById still finds it by link
            // id, not by position.
            calc.Options.RoadModifications.Insert(0, new LinkRecord(graph, 1, LinkState.Disabled));
            Assert.Equal(LinkState.Disabled, calc.Options.RoadModifications.FindById(5).GetState());

            calc.Options.SetRouteKind(ComputeMode.Cost);
            // Cost mode throws here, on options where no cost function has been set.
            Assert.Throws<InvalidOperationRouteException>(() => calc.GetCost(0, 2));
            // The bounds have zero height because both nodes lie on y = 0.
            RoadGraph noSpeeds = new RoadGraph(new DistanceCalculator(Unit.Meter, Unit.Kilometer, SpeedUnit.KmPerHour, 0, 0, 1000, 0), 0, 0, 1000, 0);
            // AddLink gives no speed, so Distance mode works on this graph and Time mode throws.
            noSpeeds.AddLink(noSpeeds.AddNodeAtPoint(0, 0), noSpeeds.AddNodeAtPoint(1000, 0), 1.0);
            Assert.Equal(1.0, Calculator(noSpeeds, ComputeMode.Distance).GetCost(0, 1));
            Assert.Throws<InvalidOperationRouteException>(() => Calculator(noSpeeds, ComputeMode.Time).GetCost(0, 1));
        }

        [Fact]
        public void CostPairsAfterCachedCostsComeFromTheirOwnSource()
        {
            RoadGraph graph = Grid();
            FleetRouteCalculator calc = Calculator(graph, ComputeMode.Time);
            // Route cache on, and kept between queries.
            calc.SetCacheDirty(true);
            calc.ReuseCache = false;
            Assert.Equal(160.0, calc.GetCosts(0, new[] { 2 })[0], 9);
            // F-E takes 40 s and E-B takes 60 s, giving 100 s.
            Assert.Equal(100.0, calc.GetCosts(5, new[] { 1 })[0], 9);
            // The pair still carries both 160 s and 4.0 km after cost-only queries have filled the
            // cache.
            Coordinate pair = calc.GetCostPairs(0, new[] { 2 })[0];
            Assert.Equal(160.0, pair.X, 9);
            Assert.Equal(4.0, pair.Y, 9);
        }

        [Fact]
        public void QuickSearchesRestoreAvoidTolls()
        {
            RoadGraph graph = Grid();
            FleetRouteCalculator calc = Calculator(graph, ComputeMode.Time);
            // The clone keeps these changes off calc.Options.
            RouteOptions options = calc.Options.Clone();
            options.SetAvoidTolls(true);
            options.SetIncludeGeometry(false);
            Assert.Equal(160.0, calc.Cache.ComputeMatrix(options, 0, new[] { 0 }, new[] { 2 }, options.GetOffset(), null, null, true, -1)[0], 9);
            // The avoid-tolls flag on the clone must still be set after the low-level search
            // returns.
            Assert.True(options.GetAvoidTolls());
            RouteChain chain = calc.Cache.FindRoutes(options, 0, new RouteStop(graph, 0, RouteStop.StopKind.Start), new[] { new RouteStop(graph, 2, RouteStop.StopKind.End) }, null, null, true, -1);
            Assert.Equal(160.0, chain[0].TotalSeconds, 9);
            // Each of the two search paths is checked the same way.
            Assert.True(options.GetAvoidTolls());
        }
    }
}
