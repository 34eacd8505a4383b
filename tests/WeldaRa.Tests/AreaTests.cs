using System;
using System.Linq;
using System.Threading.Tasks;
using App.Routing;
using RenroRo.Network;
using RenroRo.Shared;
using Routing;
using Xunit;
using FleetRouteCalculator = App.Routing.FleetRouteCalculator;
using NodeKind = App.Routing.RouteGroupAnalyzer.NodeKind;

namespace WeldaRa.Tests
{
    public class AreaTests
    {
        // 9 by 9 grid of nodes 1000 m apart at 36 km/h: every link takes 100 s, so the time from
        // the centre node 40 (4000, 4000) to any point on a road is its Manhattan distance / 10.
        private const int N = 9;
        private const int Centre = 40;

        private static RoadGraph Grid()
        {
            RoadGraph graph = new RoadGraph(DistanceCalculator.Create(Unit.Meter, Unit.Meter, SpeedUnit.KmPerHour), 0, 0, 8000, 8000);
            for (int i = 0; i < N * N; i++)
                graph.AddNodeAtPoint(i % N * 1000, i / N * 1000);
            for (int i = 0; i < N * N; i++)
            {
                if (i % N + 1 < N) graph.AddLinkSpeed(i, i + 1, 1000, 36);
                if (i + N < N * N) graph.AddLinkSpeed(i, i + N, 1000, 36);
            }
            return graph;
        }

        private static double Seconds(int node)
        {
            return 100 * (Math.Abs(node % N - 4) + Math.Abs(node / N - 4));
        }

        // Star of four 1000 m spokes from the hub 0 at (3000, 3000): to 1 (east) and 2 (north)
        // at 36 km/h, 100 s; to 3 (west) at 24 km/h, 150 s; to 4 (south) at 18 km/h, 200 s.
        private static RoadGraph Star()
        {
            RoadGraph graph = new RoadGraph(DistanceCalculator.Create(Unit.Meter, Unit.Meter, SpeedUnit.KmPerHour), 0, 0, 6000, 6000);
            graph.AddNodeAtPoint(3000, 3000);
            int[] dx = { 1, 0, -1, 0 }, dy = { 0, 1, 0, -1 };
            ushort[] speeds = { 36, 36, 24, 18 };
            for (int i = 0; i < 4; i++)
            {
                graph.AddNodeAtPoint(3000 + 1000 * dx[i], 3000 + 1000 * dy[i]);
                graph.AddLinkSpeed(0, i + 1, 1000, speeds[i]);
            }
            return graph;
        }

        [Fact]
        public void ReachableAreaHoldsTheNodesWithinTheLimitAndLeadsBack()
        {
            RoadGraph graph = Grid();
            FleetRouteCalculator fleet = new FleetRouteCalculator(graph);
            RouteGroupAnalyzer.ThresholdNodeGroup group = fleet.CalculateRouteRequest(new FleetRouteCalculator.RouteRequest(new int[] { Centre }, 350));

            int[] expected = Enumerable.Range(0, N * N).Where(i => Seconds(i) <= 350).ToArray();
            Assert.Equal(expected, group.NodeIds.OrderBy(i => i).ToArray());
            foreach (int i in expected)
                Assert.Equal(Seconds(i), group.GetNodeValue(i), 6);
            // Links among the 25 nodes are inside, the 28 from the 3-step ring outward lead out.
            Assert.Equal(36, group.GetIndicesOfKind(NodeKind.Inside).Length);
            Assert.Equal(28, group.GetIndicesOfKind(NodeKind.Frontier).Length);

            int corner = 4 * N + 7;
            Route2 path = group.BuildPath(fleet, corner);
            Assert.Equal(Centre, path.NodeIds[0]);
            Assert.Equal(corner, path.NodeIds[path.NodeIds.Length - 1]);
            Assert.Equal(4, path.NodeIds.Length);
            for (int k = 1; k < path.NodeIds.Length; k++)
                Assert.True(graph.FindLinkBetween(path.NodeIds[k - 1], path.NodeIds[k]) >= 0);
            Assert.Equal(300, path.TotalSeconds, 6);
        }

        [Fact]
        public void LinkAndNodeCountsHoldWithOneSidedBlocksAndRepeatedSources()
        {
            RoadGraph graph = Grid();
            FleetRouteCalculator fleet = new FleetRouteCalculator(graph);
            // Both links are closed when driven from node 41 only: 40-41 is reached first from 40
            // (Inside, then Blocked), 41-50 first from 41 (Blocked, then Inside from 50).
            int back = graph.FindLinkBetween(Centre, Centre + 1);
            int up = graph.FindLinkBetween(Centre + 1, Centre + 1 + N);
            fleet.Options.ResultHandler = r => r.Blocked = r.Node == Centre + 1 && (r.Link == back || r.Link == up);
            RouteGroupAnalyzer.ThresholdNodeGroup group = fleet.CalculateRouteRequest(new FleetRouteCalculator.RouteRequest(new int[] { Centre }, 350));
            foreach (NodeKind kind in new[] { NodeKind.Inside, NodeKind.Blocked, NodeKind.Frontier })
            {
                int[] indices = group.GetIndicesOfKind(kind);
                Assert.All(indices, i => Assert.Equal(kind, group.NodeKinds[i]));
                Assert.Equal(indices.Length, indices.Distinct().Count());
            }
            Assert.Equal(new[] { back }, group.GetIndicesOfKind(NodeKind.Blocked));
            // A source given twice is still one node of the area.
            RouteGroupAnalyzer.ThresholdNodeGroup twice = new FleetRouteCalculator(graph).CalculateRouteRequest(new FleetRouteCalculator.RouteRequest(new int[] { Centre, Centre }, 150));
            Assert.Equal(new[] { 31, 39, 40, 41, 49 }, twice.NodeIds.OrderBy(i => i).ToArray());
        }

        [Fact]
        public void DriveTimeRasterColoursRoadsWithinTheLimit()
        {
            RoadGraph graph = Grid();
            IsochroneCalculator iso = new IsochroneCalculator(new FleetRouteCalculator(graph));
            iso.SetSourceIndex(Centre);
            SimpleColor blue = new SimpleColor(0, 0, 255);
            SimpleColor red = new SimpleColor(255, 0, 0);
            DrawColor color = new DrawColor(new DrawGradient(new SimpleColor[] { blue, red }, new double[] { 0, 1 }), 0, 250);
            // 100 m pixels, rows from the top: the road y = 4000 runs along row 39, x = 4000 is
            // column 40. Bytes are B, G, R, A.
            byte[] px = iso.RenderBox(color, 80, 80, 0, 0, 8000, 8000, false);
            Func<int, int, int> at = (col, row) => (row * 80 + col) * 4;
            for (int col = 0; col < 80; col++)
            {
                double seconds = Math.Abs(col * 100 + 50 - 4000) / 10.0;
                if (seconds < 240) Assert.NotEqual(0, px[at(col, 39) + 3]);
                if (seconds > 260) Assert.Equal(0, px[at(col, 39) + 3]);
            }
            Assert.True(px[at(40, 39)] > 200 && px[at(40, 39) + 2] < 50);
            Assert.True(px[at(60, 39) + 2] > px[at(60, 39)]);
            Assert.Equal(0, px[at(5, 5) + 3]);
            // An enclosed block is filled with one value, the mean of the roads around it.
            Assert.Equal(iso.ValueAt(4100, 4100), iso.ValueAt(4900, 4900));
            Assert.InRange(iso.ValueAt(4500, 4500), 50, 150);

            // Panned to another box of the same size, the render is that of a new calculator.
            IsochroneCalculator fresh = new IsochroneCalculator(new FleetRouteCalculator(graph));
            fresh.SetSourceIndex(Centre);
            iso.RenderBox(color, 40, 40, 0, 0, 4000, 4000, false);
            Assert.Equal(fresh.RenderBox(color, 40, 40, 4000, 4000, 8000, 8000, false), iso.RenderBox(color, 40, 40, 4000, 4000, 8000, 8000, false));
        }

        [Fact]
        public void ContoursAtTwoLevelsNest()
        {
            RoadGraph graph = Grid();
            IsochroneCalculator iso = new IsochroneCalculator(new FleetRouteCalculator(graph));
            ContourCollection single = iso.ShapesForSourceNodes(new NetworkNode[] { graph.GetNode(Centre) }, 350);
            Assert.True(single.ContainsXY(4000, 4000));

            // Bands 0-150 and 150-350 s: the inner one holds the nodes 0 and 100 s away, the
            // outer one, with the inner as its hole, those 200 and 300 s away.
            ContourCollection bands = iso.ShapesForLevels(new double[] { 150, 350 });
            Assert.Equal(2, bands.Count);
            ContourLevel level = iso.ContourAtLevel(350);
            for (int i = 0; i < N * N; i++)
            {
                NetworkNode node = graph.GetNode(i);
                Assert.Equal(Seconds(i) < 150, bands[0].Contains(node.X, node.Y));
                Assert.Equal(Seconds(i) > 150 && Seconds(i) < 350, bands[1].Contains(node.X, node.Y));
                Assert.Equal(Seconds(i) < 350, level.Contains(node.X, node.Y));
            }
            double a, b, c, d, e, f, g, h;
            bands[0].GetBounds(out a, out b, out c, out d);
            bands[1].GetBounds(out e, out f, out g, out h);
            Assert.True(e < a && f < b && c < g && d < h);

            // The bands again after ContourAtLevel: searched with the allowance as before.
            iso.ShapesForLevels(new double[] { 150, 350 })[1].GetBounds(out a, out b, out c, out d);
            Assert.Equal(new[] { e, f, g, h }, new[] { a, b, c, d });
        }

        [Fact]
        public void GroupsAndBridgesOfATwoPartNetwork()
        {
            // Part one: triangle 0-1-2 with the tail 2-3-4. Part two: square 5-6-7-8 with the
            // tail 8-9-10. The tails are the bridges.
            RoadGraph graph = new RoadGraph(DistanceCalculator.Create(Unit.Meter, Unit.Meter, SpeedUnit.KmPerHour), 0, 0, 10000, 10000);
            for (int i = 0; i < 11; i++)
                graph.AddNodeAtPoint(i * 1000, (i % 3) * 1000);
            int[][] pairs = { new[] { 0, 1 }, new[] { 1, 2 }, new[] { 2, 0 }, new[] { 2, 3 }, new[] { 3, 4 }, new[] { 5, 6 }, new[] { 6, 7 }, new[] { 7, 8 }, new[] { 8, 5 }, new[] { 8, 9 }, new[] { 9, 10 } };
            foreach (int[] p in pairs)
                graph.AddLinkSpeed(p[0], p[1], 1500, 50);
            RouteGroupAnalyzer analyzer = new RouteGroupAnalyzer(graph);

            RouteGroupAnalyzer.NodeGroup[] groups = analyzer.GetGroups(RouteGroupAnalyzer.GroupKind.Connected);
            Assert.Equal(2, groups.Length);
            Assert.Equal(new[] { 5, 6, 7, 8, 9, 10 }, groups[0].NodeIds.OrderBy(i => i).ToArray());
            Assert.Equal(new[] { 0, 1, 2, 3, 4 }, groups[1].NodeIds.OrderBy(i => i).ToArray());
            Assert.True(analyzer.IsConnected(0, 4));
            Assert.False(analyzer.IsConnected(0, 5));
            bool[] reached;
            Assert.False(analyzer.GetReachability(10, new[] { 5, 4, 9 }, out reached));
            Assert.Equal(new[] { true, false, true }, reached);

            // Links are numbered in the order added: 3, 4, 9 and 10 are the tails.
            int[] bridges;
            Bits directions;
            Assert.Equal(4, analyzer.FindBridgeNodes(out bridges, out directions, false));
            Assert.Equal(new[] { 3, 4, 9, 10 }, bridges);
            // The square, the largest block, is group 0; the rest splits into the first part
            // and the tail 8-9-10.
            int[] nodeBlocks, linkBlocks;
            Assert.Equal(3, analyzer.FindBridges(out nodeBlocks, out linkBlocks));
            Assert.Equal(new[] { 1, 1, 1, 1, 1, 0, 0, 0, 0, 2, 2 }, linkBlocks);
        }

        [Fact]
        public void LinksOutOfTheSourceCountOnlyWithinTheLimit()
        {
            // Within 120 s of the hub lie nodes 1 and 2; the spokes to 3 and 4 lead out.
            RouteGroupAnalyzer.ThresholdNodeGroup star = new FleetRouteCalculator(Star()).CalculateRouteRequest(new FleetRouteCalculator.RouteRequest(new int[] { 0 }, 120));
            Assert.Equal(new[] { 0, 1, 2 }, star.NodeIds.OrderBy(i => i).ToArray());
            Assert.Equal(-1, star.GetNodeValue(3));
            Assert.Equal(new[] { 0, 1 }, star.GetIndicesOfKind(NodeKind.Inside).OrderBy(i => i).ToArray());
            Assert.Equal(new[] { 2, 3 }, star.GetIndicesOfKind(NodeKind.Frontier).OrderBy(i => i).ToArray());
            // 30 s is short of every 100 s link out of the grid's centre.
            RouteGroupAnalyzer.ThresholdNodeGroup grid = new FleetRouteCalculator(Grid()).CalculateRouteRequest(new FleetRouteCalculator.RouteRequest(new int[] { Centre }, 30));
            Assert.Equal(new[] { Centre }, grid.NodeIds);
            Assert.Empty(grid.GetIndicesOfKind(NodeKind.Inside));
        }

        [Fact]
        public void ContourAtLevelStopsAtTheLevel()
        {
            // The 200 s spoke must not stretch the search past 120 s: nodes 3 and 4 stay outside.
            RoadGraph graph = Star();
            IsochroneCalculator iso = new IsochroneCalculator(new FleetRouteCalculator(graph));
            iso.SetSourceIndex(0);
            ContourLevel level = iso.ContourAtLevel(120);
            for (int i = 0; i < 5; i++)
                Assert.Equal(i < 3, level.Contains(graph.GetNode(i).X, graph.GetNode(i).Y));
        }

        [Fact]
        public async Task ContoursWithNodesExactlyOnALevelFinish()
        {
            // Nodes 1 and 2 lie exactly on the 100 s level, which belongs to the band at or below
            // it. One level and evenly spaced levels both take the uniform band path. A hang
            // fails with a TimeoutException instead of holding up the run.
            RoadGraph graph = Star();
            IsochroneCalculator iso = new IsochroneCalculator(new FleetRouteCalculator(graph));
            ContourCollection single = await Task.Run(() => iso.ShapesForSource(graph.GetNode(0), 100)).WaitAsync(TimeSpan.FromSeconds(20));
            Assert.True(single[0].Contains(3500, 3000));
            Assert.False(single[0].Contains(2000, 3000));
            ContourCollection bands = await Task.Run(() => iso.ShapesForLevels(new double[] { 50, 100, 150 })).WaitAsync(TimeSpan.FromSeconds(20));
            // 30 s and 70 s along the east spoke, 120 s along the west one.
            Assert.True(bands[0].Contains(3300, 3000));
            Assert.True(bands[1].Contains(3700, 3000));
            Assert.True(bands[2].Contains(2200, 3000));
        }
    }
}
