/*
 * Xunit tests for the road graph. They build nodes and links by hand or with a seeded generator,
 * check nearest-node and nearest-link lookups against brute force, and round-trip networks through
 * whole and tiled saves. Other tests cover edits with undo and compaction, cutting and merging
 * sub-networks, statistics and area estimates, the optimizer, and edits or loads the graph
 * refuses. NewGraph and Generated build the graphs. Tests that touch files run inside
 * LoadTestTests.InTempFolder, which hands the lambda a folder path. No state is shared between
 * tests; each builds its own graphs.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using App.Routing;
using RenroRo.Network;
using Routing;
using Xunit;

namespace WeldaRa.Tests
{
    public class NetworkTests
    {
        /// <summary>
        /// Empty square graph from (0,0) to (size,size), with metre coordinates, metre lengths and
        /// km/h speeds, so lengths and coordinates can be compared directly.
        /// </summary>
        private static RoadGraph NewGraph(double size)
        {
            return new RoadGraph(new DistanceCalculator(Unit.Meter, Unit.Meter, SpeedUnit.KmPerHour), 0, 0, size, size);
        }

        /// <summary>
        /// A fixed seed yields the same network on every call, so two calls with equal arguments
        /// give graphs that can be compared link by link. The generator gets the same box as the
        /// graph.
        /// </summary>
        private static RoadGraph Generated(int seed, int nodes, double size)
        {
            RoadGraph graph = NewGraph(size);
            new NetworkGenerator(new Random(seed), nodes, 3, 0, 0, size, size).Generate(graph);
            return graph;
        }

        [Fact]
        public void BuildInMemoryAndReadBack()
        {
            RoadGraph graph = NewGraph(100);
            int a = graph.AddNodeAtPoint(0, 0);
            NetworkNode b = new NetworkNode(graph, 30, 40);
            int c = graph.AddNodeAtPoint(30, 0);
            // AddRoadLink takes length then speed: 50 and 50 here, which gives the 3.6 s travel
            // time checked below.
            int ab = graph.AddRoadLink(a, b.Index, 50, 50, "ab", LinkState.TwoWay, BaseRoadType.Motorway);
            // Adds a link through the node handle with length 40 and weight 30, read back as
            // bc.Weight.
            RouteLink bc = b.AddLink(c, 40, 30);
            int ca = graph.AddLink(c, a, 30);

            Assert.Equal(3, graph.ActiveNodeCount());
            Assert.Equal(3, graph.ActiveLinkCount());
            Assert.Equal(30, graph.GetNodeX(b.Index));
            Assert.Equal(40, graph.GetNodeY(b.Index));
            Assert.Equal(50, graph.GetLinkLength(ab));
            // FindLinkBetween is asked for c to b although the link was added b to c, so the
            // lookup does not depend on direction; FindLinkBetween(a, c) below finds ca the same
            // way.
            Assert.Equal(40, graph.GetLinkLength(graph.FindLinkBetween(c, b.Index)));
            Assert.Equal(BaseRoadType.Motorway, graph.GetRoadType(ab));
            Assert.Equal("ab", graph.GetName(ab));
            Assert.Equal((ushort)30, bc.Weight);
            Assert.Equal(ca, graph.FindLinkBetween(a, c));
            // The node's link ids hold both the link leaving a and the one arriving at it; they
            // are sorted first because their order is not fixed.
            Assert.Equal(new[] { ab, ca }, graph.GetNodeLinkIds(a).OrderBy(i => i));
            Assert.Equal(new[] { b.Index, c }, graph.GetNodeNeighbours(a).OrderBy(i => i));
            // 50 m at 50 km/h is 3.6 s.
            Assert.Equal(3.6, graph.GetLinkTravelTime(ab), 9);
        }

        [Fact]
        public void NearestNodeAndLinkMatchBruteForce()
        {
            RoadGraph graph = Generated(7, 200, 1000);
            Random random = new Random(11);
            for (int i = 0; i < 50; i++)
            {
                // Points are drawn from -100 to 1100, so some lie outside the 0 to 1000 box and
                // test lookups from beyond the edge.
                double x = random.NextDouble() * 1200 - 100, y = random.NextDouble() * 1200 - 100;
                // Brute force: the node with the smallest squared distance, which orders the same
                // as the true distance.
                int expectedNode = Enumerable.Range(0, graph.NodeCount2)
                    .OrderBy(n => Math.Pow(graph.GetNodeX(n) - x, 2) + Math.Pow(graph.GetNodeY(n) - y, 2)).First();
                Assert.Equal(expectedNode, graph.Bounds.FindNearest(x, y));

                // best holds the smallest distance over all link slots; t from this loop is
                // discarded and overwritten below.
                double best = double.MaxValue, t;
                for (int l = 0; l < graph.LinkCount2; l++)
                    best = Math.Min(best, SegmentDistance(graph, l, x, y, out t));
                double fraction;
                // fraction is where along the returned link the nearest point lies, 0 at its start
                // node.
                RouteLink link = graph.Bounds.FindNearest(x, y, out fraction);
                // Distances are compared rather than link ids, because two links that share an end
                // node can be equally near.
                Assert.Equal(best, SegmentDistance(graph, link.LinkId(), x, y, out t), 9);
                // The clamped projection of the point onto the returned link must match the
                // fraction the lookup reported.
                Assert.Equal(t, fraction, 6);
            }
        }

        /// <summary>
        /// Distance from (x,y) to the straight segment between a link's start and end nodes. t is
        /// the projection parameter clamped to [0,1]. For a segment (0,0)-(10,0) and point (4,3), t
        /// = 40/100 = 0.4 and the distance is 3; for point (-5,0), t = -0.5 clamps to 0 and the
        /// distance is 5.
        /// </summary>
        private static double SegmentDistance(RoadGraph graph, int link, double x, double y, out double t)
        {
            double ax = graph.GetNodeX(graph.GetStartNode(link)), ay = graph.GetNodeY(graph.GetStartNode(link));
            double bx = graph.GetNodeX(graph.GetEndNode(link)), by = graph.GetNodeY(graph.GetEndNode(link));
            // Dot product of start-to-point with start-to-end, over the squared segment length.
            t = ((x - ax) * (bx - ax) + (y - ay) * (by - ay)) / ((bx - ax) * (bx - ax) + (by - ay) * (by - ay));
            t = Math.Max(0, Math.Min(1, t));
            return Math.Sqrt(Math.Pow(ax + t * (bx - ax) - x, 2) + Math.Pow(ay + t * (by - ay) - y, 2));
        }

        [Fact]
        public void GenerateLinksNodesToNearbyNodes()
        {
            // Coordinates in metres, lengths in kilometres.
            RoadGraph graph = new RoadGraph(new DistanceCalculator(Unit.Meter, Unit.Kilometer, SpeedUnit.KmPerHour), 0, 0, 10000, 10000);
            // 100 nodes in a 10 km square, seed 3, so the checks below see the same network every
            // run.
            new NetworkGenerator(new Random(3), 100, 3, 0, 0, 10000, 10000).Generate(graph);
            Assert.Equal(100, graph.ActiveNodeCount());
            // At least 150 links for 100 nodes.
            Assert.True(graph.ActiveLinkCount() >= 100 * 3 / 2);
            for (int l = 0; l < graph.LinkCount2; l++)
            {
                int from = graph.GetStartNode(l), to = graph.GetEndNode(l);
                double dx = graph.GetNodeX(from) - graph.GetNodeX(to), dy = graph.GetNodeY(from) - graph.GetNodeY(to);
                double metres = Math.Sqrt(dx * dx + dy * dy);
                // Generated lengths equal the straight distance between the end nodes, converted
                // from metres to kilometres.
                Assert.Equal(metres / 1000, graph.GetLinkLength(l), 9);
                ushort speed = graph.GetSpeedLimit(l);
                // Generated speed limits lie between 30 and 109 inclusive.
                Assert.InRange(speed, 30, 109);
                // Travel time is worked from metres, not the stored kilometres: 1000 m at 36 km/h
                // gives 1000 × 3.6 / 36 = 100.
                Assert.Equal(metres * 3.6 / speed, graph.GetLinkTravelTime(l), 6);
            }
            // Every generated node gets at least one link.
            for (int n = 0; n < 100; n++)
                Assert.True(graph.GetNodeLinkCount(n) >= 1);

            // Two nodes: each can only link to the other, so the pick loop must stop when the node
            // itself is the last candidate.
            RoadGraph pair = NewGraph(10);
            new NetworkGenerator(new Random(1), 2, 3, 0, 0, 10, 10).Generate(pair);
            // With two nodes only one link is possible, however many links per node are asked for.
            Assert.Equal(1, pair.ActiveLinkCount());
        }

        /// <summary>
        /// Compares by index, so saving and loading must keep node and link order. Coordinates and
        /// lengths are compared exactly, so the round trip may not lose precision. Names, subnets
        /// and priorities are not compared here.
        /// </summary>
        private static void AssertSameNetwork(RoadGraph expected, RoadGraph actual)
        {
            Assert.Equal(expected.NodeCount2, actual.NodeCount2);
            Assert.Equal(expected.LinkCount2, actual.LinkCount2);
            for (int n = 0; n < expected.NodeCount2; n++)
            {
                Assert.Equal(expected.GetNodeX(n), actual.GetNodeX(n));
                Assert.Equal(expected.GetNodeY(n), actual.GetNodeY(n));
            }
            for (int l = 0; l < expected.LinkCount2; l++)
            {
                Assert.Equal(expected.GetStartNode(l), actual.GetStartNode(l));
                Assert.Equal(expected.GetEndNode(l), actual.GetEndNode(l));
                Assert.Equal(expected.GetLinkLength(l), actual.GetLinkLength(l));
                Assert.Equal(expected.GetRoadType(l), actual.GetRoadType(l));
                Assert.Equal(expected.GetSpeedLimit(l), actual.GetSpeedLimit(l));
            }
        }

        [Fact]
        public void SaveAndLoadGiveSameNetwork()
        {
            LoadTestTests.InTempFolder(dir =>
            {
                RoadGraph graph = Generated(5, 60, 1000);
                // Road types cycle through the values 0 to 19, so the save must keep each of them.
                for (int l = 0; l < graph.LinkCount2; l++)
                    graph.SetRoadType(l, (BaseRoadType)(l % 20));
                graph.SaveNetwork(dir, "net");
                // Three ways to load the same save: the constructor with folder and name, the
                // static Open, and the constructor given the single settings file.
                AssertSameNetwork(graph, new RoadGraph(dir, "net"));
                AssertSameNetwork(graph, RoadGraph.Open(dir, "net"));
                // Single requires exactly one saved file whose name ends with that table string.
                string settings = Directory.GetFiles(dir).Single(f => f.EndsWith(Resources.StringTable.CachedString451()));
                AssertSameNetwork(graph, new RoadGraph(settings));

                // Setting HasExternalData before the second save; the flag must come back on load
                // and the network must still match.
                graph.HasExternalData = true;
                graph.SaveNetwork(dir, "compact");
                RoadGraph compact = new RoadGraph(dir, "compact");
                Assert.True(compact.HasExternalData);
                AssertSameNetwork(graph, compact);
            });
        }

        [Fact]
        public void SaveKeepsLinkSubnetBitsAndRelinkPriorities()
        {
            LoadTestTests.InTempFolder(dir =>
            {
                // Subnet bits without priorities, then priorities without subnet bits.
                RoadGraph graph = Generated(5, 60, 1000);
                // Subnet values 0 to 3 are set on every link and must each survive the save.
                for (int l = 0; l < graph.LinkCount2; l++)
                    graph.SetLinkSubnet(l, l % 4);
                graph.SaveNetwork(dir, "bits");
                RoadGraph loaded = new RoadGraph(dir, "bits");
                for (int l = 0; l < graph.LinkCount2; l++)
                    Assert.Equal(l % 4, loaded.GetLinkSubnet(l));

                RoadGraph relinked = Generated(5, 60, 1000);
                // The Relink pass sets link priorities; the save and load must keep them per link.
                new RouteOptimizer(relinked).Optimize(RouteOptimizer.OptimizeFlags.Relink);
                relinked.SaveNetwork(dir, "relinked");
                loaded = new RoadGraph(dir, "relinked");
                // The relinked network loads without link indices.
                Assert.False(loaded.HasLinkIndices);
                for (int l = 0; l < relinked.LinkCount2; l++)
                    Assert.Equal(relinked.GetPriority(l), loaded.GetPriority(l));
            });
        }

        [Fact]
        public void NetworkLoadedWithoutNamesTakesNames()
        {
            LoadTestTests.InTempFolder(dir =>
            {
                DistanceCalculator calculator = new DistanceCalculator(Unit.Meter, Unit.Meter, SpeedUnit.KmPerHour);
                RoadGraph left = new RoadGraph(calculator, 0, 0, 500, 1000);
                int west = left.AddLink(left.AddNodeAtPoint(100, 500), left.AddNodeAtPoint(300, 500), 200);
                // Saved without any names; the loaded graph must still accept one.
                left.SaveNetwork(dir, "unnamed");
                RoadGraph loaded = new RoadGraph(dir, "unnamed");
                loaded.SetName(west, "west");
                Assert.Equal("west", loaded.GetName(west));

                // A named network merged in keeps its name next to the one set by hand.
                RoadGraph right = new RoadGraph(calculator.Clone(), 500, 0, 1000, 1000);
                // The right graph's box starts at x = 500, where the left one's ends, so the two
                // can be merged.
                right.SetName(right.AddLink(right.AddNodeAtPoint(700, 500), right.AddNodeAtPoint(900, 500), 200), "east");
                loaded.Merge(right);
                // Node indices after the merge are not known, so the east link's end nodes are
                // found by coordinates with a tolerance of 1e-9.
                int east = loaded.FindLinkBetween(loaded.Bounds.FindNodeAt(700, 500, 1e-9), loaded.Bounds.FindNodeAt(900, 500, 1e-9));
                Assert.Equal("east", loaded.GetName(east));
                // The id west was given before the merge still names the same link afterwards.
                Assert.Equal("west", loaded.GetName(west));
            });
        }

        [Fact]
        public void EditSplitMergeUndoAndCompact()
        {
            // a(0,0) - b(100,0) - c(200,0), and b - d(100,100).
            RoadGraph graph = NewGraph(200);
            int a = graph.AddNodeAtPoint(0, 0), b = graph.AddNodeAtPoint(100, 0);
            int c = graph.AddNodeAtPoint(200, 0), d = graph.AddNodeAtPoint(100, 100);
            // Each link is 100 long with speed 50; ab gets road type Primary so its pieces can be
            // checked for it.
            int ab = graph.AddLinkSpeed(a, b, 100, 50);
            int bc = graph.AddLinkSpeed(b, c, 100, 50);
            graph.AddLinkSpeed(b, d, 100, 50);
            graph.SetRoadType(ab, BaseRoadType.Primary);

            // Splitting at 0.25 puts the new node e at x = 25 on the 0 to 100 link and replaces ab
            // by two new links.
            int e = graph.SplitLink(ab, 0.25);
            Assert.Equal(25, graph.GetNodeX(e));
            Assert.False(graph.IsLinkActive(ab));
            int ae = graph.FindLinkBetween(a, e), eb = graph.FindLinkBetween(e, b);
            Assert.Equal(25, graph.GetLinkLength(ae), 9);
            Assert.Equal(75, graph.GetLinkLength(eb), 9);
            // The pieces keep the road type of the link they came from.
            Assert.Equal(BaseRoadType.Primary, graph.GetRoadType(eb));

            // Merging the two pieces drops e and gives one link of 25 + 75 = 100 between a and b,
            // again Primary.
            int merged = graph.MergeLinks(ae, eb);
            Assert.False(graph.IsNodeActive(e));
            Assert.Equal(100, graph.GetLinkLength(merged), 9);
            Assert.Equal(merged, graph.FindLinkBetween(a, b));
            Assert.Equal(BaseRoadType.Primary, graph.GetRoadType(merged));

            // Removing d also removes the link b-d, leaving b with the merged a-b link and bc.
            graph.RemoveNode(d);
            Assert.False(graph.IsNodeActive(d));
            Assert.Equal(-1, graph.FindLinkBetween(b, d));
            Assert.Equal(2, graph.GetNodeLinkCount(b));

            // Only changes made while logging is on are recorded: here two, the length and then
            // the road type.
            graph.SetLogging(true);
            graph.SetLinkLength(bc, 300);
            graph.SetRoadType(bc, BaseRoadType.Track);
            Assert.Equal(2, graph.ChangeLogCount);
            // Undo runs newest first: the road type goes back to Unknown, then the length back to
            // 100; a third undo finds nothing and returns false.
            Assert.True(graph.UndoLastChange());
            Assert.Equal(BaseRoadType.Unknown, graph.GetRoadType(bc));
            Assert.True(graph.UndoLastChange());
            Assert.Equal(100, graph.GetLinkLength(bc));
            Assert.False(graph.UndoLastChange());
            graph.SetLogging(false);

            int[] nodeMap, linkMap;
            // Compaction drops inactive nodes (d, e) and links, leaving three nodes and two links.
            // The maps take an old index to its new one, or to -1 when it was dropped; ab was
            // replaced at the split, so it maps to -1.
            Assert.True(graph.TryCompactWithMaps(out nodeMap, out linkMap));
            Assert.Equal(3, graph.NodeCount2);
            Assert.Equal(2, graph.LinkCount2);
            Assert.Equal(-1, nodeMap[d]);
            Assert.Equal(-1, linkMap[ab]);
            Assert.Equal(200, graph.GetNodeX(nodeMap[c]));
            Assert.Equal(100, graph.GetLinkLength(linkMap[merged]), 9);
            Assert.Equal(linkMap[bc], graph.FindLinkBetween(nodeMap[b], nodeMap[c]));
            Assert.Equal(BaseRoadType.Primary, graph.GetRoadType(linkMap[merged]));
        }

        [Fact]
        public void NodeAndLinkHandlesConnectClearAndDelete()
        {
            RoadGraph graph = NewGraph(200);
            int a = graph.AddNodeAtPoint(0, 0), b = graph.AddNodeAtPoint(100, 0), c = graph.AddNodeAtPoint(200, 0);
            // A node handle over the existing node a.
            NetworkNode node = NetworkNode.Create(graph, a);
            // Connect accepts a node index or another handle; each link's length is the straight
            // distance, 100 and 200 here.
            node.Connect(b);
            node.Connect(NetworkNode.Create(graph, c));
            Assert.Equal(100, graph.GetLinkLength(graph.FindLinkBetween(a, b)), 9);
            Assert.Equal(200, graph.GetLinkLength(graph.FindLinkBetween(a, c)), 9);

            // Removing the a-c link through a link handle made from its id.
            RouteLink.FromId(graph, graph.FindLinkBetween(a, c)).Remove();
            Assert.Equal(-1, graph.FindLinkBetween(a, c));
            // ClearLinks removes a's links but keeps a itself active.
            node.ClearLinks();
            Assert.True(graph.IsNodeActive(a));
            Assert.Equal(0, graph.GetNodeLinkCount(a));
            // Deleting b through a handle leaves c untouched.
            NetworkNode.Create(graph, b).Delete();
            Assert.False(graph.IsNodeActive(b));
            Assert.True(graph.IsNodeActive(c));
        }

        [Fact]
        public void CompactAfterRemovingNodeWithoutLinks()
        {
            // a(0,0) - b(100,0) - c(200,0) and a lone node at (50,50) between a and b in index order.
            RoadGraph graph = NewGraph(200);
            // lone takes index 1, between a (0) and b (2).
            int a = graph.AddNodeAtPoint(0, 0), lone = graph.AddNodeAtPoint(50, 50);
            int b = graph.AddNodeAtPoint(100, 0), c = graph.AddNodeAtPoint(200, 0);
            graph.AddLink(a, b, 100);
            graph.AddLink(b, c, 100);
            // lone has no links, so its removal leaves both links in place.
            graph.RemoveNode(lone);

            // b and c move down one place, so both links must follow them.
            Assert.True(graph.TryCompact());
            // After compaction b and c sit at 1 and 2, so link 0 runs from x 0 to 100 and link 1
            // from 100 to 200, found by the new indices.
            Assert.Equal(3, graph.NodeCount2);
            Assert.Equal(new double[] { 0, 100 }, new[] { graph.GetNodeX(graph.GetStartNode(0)), graph.GetNodeX(graph.GetEndNode(0)) });
            Assert.Equal(new double[] { 100, 200 }, new[] { graph.GetNodeX(graph.GetStartNode(1)), graph.GetNodeX(graph.GetEndNode(1)) });
            Assert.Equal(1, graph.FindLinkBetween(1, 2));
        }

        [Fact]
        public void RemoveLastPooledLinkAfterCompaction()
        {
            // A centre node with seven links keeps four of them in the adjacency pool. After one
            // link is deleted, compaction packs the pool to exactly the centre's three entries.
            RoadGraph graph = NewGraph(100);
            int centre = graph.AddNodeAtPoint(50, 50), last = 0;
            // last ends as the id of the seventh link; every link is 60 long.
            for (int i = 0; i < 7; i++)
                last = graph.AddLink(centre, graph.AddNodeAtPoint(i * 10, 0), 60);
            // OpenLink on the lowest id of the centre's links deletes one of them, the one the
            // comment above refers to.
            graph.OpenLink(graph.GetNodeLinkIds(centre).Min());
            // If the seven links took ids 0 to 6, compaction moves ids 1 to 6 down to 0 to 5, so
            // last - 1 names the link added last.
            Assert.True(graph.TryCompact());
            graph.OpenLink(last - 1);
            // Seven links, two deleted: five remain.
            Assert.Equal(5, graph.GetNodeLinkCount(centre));
        }

        [Fact]
        public void StorageGrowsAgainAfterClear()
        {
            RoadGraph graph = NewGraph(100);
            graph.AddNodeAtPoint(0, 0);
            // Clear resets the counts; adding a node afterwards must grow storage again and count
            // one node.
            graph.Clear();
            graph.AddNodeAtPoint(10, 10);
            Assert.Equal(1, graph.NodeCount2);
        }

        [Fact]
        public void LinkBitThirtyOneIsFound()
        {
            RoadGraph graph = NewGraph(100);
            int ab = graph.AddLink(graph.AddNodeAtPoint(0, 0), graph.AddNodeAtPoint(10, 0), 10);
            // Bit 31 is the highest index set here; counting and the turn-restriction check must
            // both see it.
            graph.SetBit(ab, 31, true);
            Assert.Equal(1, graph.CountLinksWithBit(31));
            Assert.True(graph.HasTurnRestriction(ab, 31));
        }

        [Fact]
        public void GeometryOnGraphWithoutCoordinates()
        {
            RoadGraph graph = NewGraph(100);
            // AddNode gives nodes without coordinates, so geometry is set on a link that has none
            // to measure from.
            int link = graph.AddLink(graph.AddNode(), graph.AddNode(), 10);
            graph.SetLinkGeometry(link, new double[] { 1, 2, 3 }, new double[] { 4, 5, 6 });
            // The last two arguments pick a range of the points: from index 1, two of them, so
            // (2,2) and (3,3) become the geometry.
            graph.SetLinkGeometryFromPoints(link, new[] { new RenroRo.Shared.PointD(1, 1), new RenroRo.Shared.PointD(2, 2), new RenroRo.Shared.PointD(3, 3) }, 1, 2);
            // The geometry set from points replaces the one set from arrays.
            Assert.Equal(new[] { 2d, 3d }, graph.GetLinkPoints(link).Select(p => p.X));
        }

        [Fact]
        public void BiconnectedGroupsOfGraphWithoutLinks()
        {
            RoadGraph graph = NewGraph(100);
            graph.AddNodeAtPoint(0, 0);
            // A single node without links still forms exactly one group.
            Assert.Single(new RouteGroupAnalyzer(graph).GetGroups(RouteGroupAnalyzer.GroupKind.Biconnected));
        }

        [Fact]
        public void TruncatedSectionFileIsReported()
        {
            LoadTestTests.InTempFolder(dir =>
            {
                Generated(5, 60, 1000).SaveNetwork(dir, "net");
                // The largest saved file is cut by 10 bytes so its end is missing.
                string largest = Directory.GetFiles(dir).OrderBy(f => new FileInfo(f).Length).Last();
                // FileMode.Open keeps the file's content; SetLength only drops the last 10 bytes.
                using (FileStream stream = new FileStream(largest, FileMode.Open))
                    stream.SetLength(stream.Length - 10);
                // Loading must end with an error rather than wait for bytes that never come.
                Task<RoadGraph> load = Task.Run(() => new RoadGraph(dir, "net"));
                // WaitAny returns 0 when the load finishes, with or without an error, before the
                // 10 s delay.
                Assert.Equal(0, Task.WaitAny(load, Task.Delay(10000)));
                // The task's exception wraps the load error, so its inner exception is the one
                // checked.
                Assert.IsType<EndOfStreamException>(load.Exception.InnerException);
            });
        }

        /// <summary>
        /// Sums the lengths of active links only; the link count includes links deactivated by
        /// edits, as the compaction tests show.
        /// </summary>
        private static double TotalLength(RoadGraph graph)
        {
            double total = 0;
            for (int l = 0; l < graph.LinkCount2; l++)
                if (graph.IsLinkActive(l))
                    total += graph.GetLinkLength(l);
            return total;
        }

        [Fact]
        public void SubNetworksMergeAndDividedSave()
        {
            RoadGraph graph = Generated(9, 150, 1000);
            // Cuts the whole graph at x = 500 into two halves, with true as the last argument;
            // links crossing the border are cut.
            RoadGraph left = graph.CreateSubNetwork(0, 0, 500, 1000, true);
            RoadGraph right = graph.CreateSubNetwork(500, 0, 1000, 1000, true);
            // The count of nodes left of 500 in the whole graph must match the nodes left of 500
            // in the left half; cut points sit at 500 and are not counted.
            int inLeft = Enumerable.Range(0, graph.NodeCount2).Count(n => graph.GetNodeX(n) < 500);
            Assert.Equal(inLeft, Enumerable.Range(0, left.NodeCount2).Count(n => left.GetNodeX(n) < 500));
            // The left half holds no node outside x 0 to 500.
            Assert.All(Enumerable.Range(0, left.NodeCount2), n => Assert.InRange(left.GetNodeX(n), 0, 500));
            // Cutting keeps road length: the two halves add up to the whole.
            Assert.Equal(TotalLength(graph), TotalLength(left) + TotalLength(right), 6);

            // The halves join again at the border: every node of the whole is found at its place.
            left.Merge(right);
            // Merging the halves back gives the whole length again.
            Assert.Equal(TotalLength(graph), TotalLength(left), 6);
            for (int n = 0; n < graph.NodeCount2; n++)
                Assert.True(left.Bounds.FindNodeAt(graph.GetNodeX(n), graph.GetNodeY(n), 1e-9) >= 0);

            LoadTestTests.InTempFolder(dir =>
            {
                // A 2 × 2 grid over the 1000 m box, so each cell is 500 m square.
                graph.LoaderSettings(new DynamicLoaderSettings { IsDivided = true, GridWidth = 2, GridHeight = 2 });
                graph.SaveNetwork(dir, "tiled");
                // A divided save loads no nodes until cells are asked for.
                RoadGraph tiled = new RoadGraph(dir, "tiled");
                Assert.Equal(0, tiled.NodeCount2);
                // Cell (0,0) holds the nodes with x and y below 500; the count matches the whole
                // graph's nodes there.
                Assert.True(tiled.LoadCell(0, 0, false));
                int inCell = Enumerable.Range(0, graph.NodeCount2).Count(n => graph.GetNodeX(n) < 500 && graph.GetNodeY(n) < 500);
                Assert.Equal(inCell, Enumerable.Range(0, tiled.NodeCount2).Count(n => tiled.GetNodeX(n) < 500 && tiled.GetNodeY(n) < 500));
                // Loading the same cell again returns false.
                Assert.False(tiled.LoadCell(0, 0, false));
                // Loading the region over the whole box brings in the other cells, restoring the
                // full road length.
                tiled.LoadRegion(0, 0, 1000, 1000, false);
                Assert.Equal(TotalLength(graph), TotalLength(tiled), 6);
                // Every cell lies within 2000 m of (250, 250).
                RoadGraph near = new RoadGraph(dir, "tiled");
                // A new graph from the same save loads every cell through HasCellNear, as all of
                // them lie within the radius.
                Assert.True(near.HasCellNear(250, 250, 2000, false));
                Assert.Equal(TotalLength(graph), TotalLength(near), 6);
            });
        }

        [Fact]
        public void MergeJoinsBorderNodesWithAllTheirLinks()
        {
            // Two cells meet at x = 500; each holds an edge node at (500, 500), the left one with
            // two links and the right one with three. No link has a speed.
            DistanceCalculator calculator = new DistanceCalculator(Unit.Meter, Unit.Meter, SpeedUnit.KmPerHour);
            RoadGraph left = new RoadGraph(calculator, 0, 0, 500, 1000);
            RoadGraph right = new RoadGraph(calculator.Clone(), 500, 0, 1000, 1000);
            // Both edge nodes sit at (500, 500), flagged NodeState.Edge, so the merge can join
            // them into one.
            int leftEdge = left.AddNodeWithPositionState(0, 500, 500, NodeState.Edge);
            left.AddLink(leftEdge, left.AddNodeAtPoint(400, 500), 100);
            left.AddLink(leftEdge, left.AddNodeAtPoint(400, 600), 100);
            int rightEdge = right.AddNodeWithPositionState(0, 500, 500, NodeState.Edge);
            // Each link is 100 long whatever the coordinates give; the right edge node gets three
            // links, one per y.
            foreach (double y in new double[] { 400, 500, 600 })
                right.AddLink(rightEdge, right.AddNodeAtPoint(600, y), 100);

            // A part of a network without speeds: both links are cut halfway at x = 450.
            RoadGraph part = left.CreateSubNetwork(0, 0, 450, 1000, true);
            // Both left links are cut at x = 450: the two inner nodes plus two cut nodes make
            // four. Each piece gets half of the given 100, not a measured length, so 50 + 50 =
            // 100.
            Assert.Equal(4, part.ActiveNodeCount());
            Assert.Equal(100, TotalLength(part), 9);

            // Joining the edge nodes: 3 + 4 nodes less one shared gives 6, and the joined node
            // carries 2 + 3 = 5 links.
            left.Merge(right);
            int joined = left.Bounds.FindNodeAt(500, 500, 1e-9);
            Assert.Equal(5, left.CountActiveLinks(joined));
            Assert.Equal(6, left.ActiveNodeCount());
            // Five links of 100 each, none lost or doubled by the merge.
            Assert.Equal(500, TotalLength(left), 9);
        }

        [Fact]
        public void StatisticsAreaEstimatesAndRoadTypeCounts()
        {
            // 2 km x 1 km, lengths in metres; c -> b runs from the higher node index to the lower.
            RoadGraph graph = new RoadGraph(new DistanceCalculator(Unit.Meter, Unit.Meter, SpeedUnit.KmPerHour), 0, 0, 2000, 1000);
            int a = graph.AddNodeAtPoint(100, 100), b = graph.AddNodeAtPoint(900, 100), c = graph.AddNodeAtPoint(900, 900);
            // One one-way link, a-b, speed 50; the other two are two-way.
            graph.AddRoadLink(a, b, 800, 50, null, LinkState.OneWayFromTo, BaseRoadType.Motorway);
            graph.AddRoadLink(c, b, 800, 100, null, LinkState.TwoWay, BaseRoadType.Motorway);
            graph.AddRoadLink(a, c, 1200, 50, null, LinkState.TwoWay, BaseRoadType.Residential);

            // Worked from the three links, lengths 800, 800 and 1200 and speeds 50, 100 and 50.
            RoadGraph.NetworkStatistics statistics = graph.ComputeStatistics();
            Assert.Equal(3, statistics.NodeCount);
            Assert.Equal(3, statistics.LinkCount);
            // 800 and 1200 equal the shortest and longest link length.
            Assert.Equal(800, statistics.Cost2);
            Assert.Equal(1200, statistics.Distance2);
            // 2800 equals the sum of the three lengths; the next value is that sum over three
            // links.
            Assert.Equal(2800, statistics.Latency2);
            Assert.Equal(2800 / 3d, statistics.Weight2, 9);
            // 50 and 100 equal the lowest and highest speed.
            Assert.Equal(50, statistics.Port2);
            Assert.Equal(100, statistics.SourcePort2);
            // The length-weighted mean speed: 180000 / 2800 ≈ 64.29.
            Assert.Equal((50 * 800 + 100 * 800 + 50 * 1200) / 2800d, statistics.Score2, 9);
            Assert.Equal(1, statistics.Height2);
            Assert.Equal(2, statistics.Capacity2);
            // 2 equals twice the link count over the node count; 1.5 equals 1200 / 800.
            Assert.Equal(2, statistics.Ratio2, 9);
            Assert.Equal(1.5, statistics.Threshold2, 9);

            // 2.8 km of road over 2 km², every link counted once whichever way it runs.
            Assert.Equal(1.4, graph.EstimateCoveredArea(0, 0, 2000, 1000, false), 9);
            // A circle of 1.2 km around a holds all three nodes.
            Assert.Equal(2.8 / (Math.PI * 1.44), graph.EstimateReachableArea(100, 100, 1200, false), 9);

            // CountRoadTypes returns counts indexed by the road type's integer value.
            Assert.Equal(2, graph.CountRoadTypes()[(int)BaseRoadType.Motorway]);
            Assert.Equal(1, graph.CountRoadType(BaseRoadType.Residential));
            Assert.Equal(0, graph.CountRoadType(BaseRoadType.Track));
        }

        [Fact]
        public void AreaEstimatesScanWholeBoxAndMeasureRadiusAsDistance()
        {
            // 2 km x 1 km in metres: the coverage grid has 10 x 10 cells of 200 m x 100 m. The
            // nodes sit in cells (1,0), (5,0) and (5,9), none of them with occupied neighbours, so
            // 1.5 of 100 cells count; 1.7 km of road over 2 km² is 0.85.
            RoadGraph graph = NewGraph(2000);
            int a = graph.AddNodeAtPoint(300, 50), b = graph.AddNodeAtPoint(1100, 50), c = graph.AddNodeAtPoint(1100, 950);
            graph.AddLink(a, b, 800);
            graph.AddLink(b, c, 900);
            // 0.85 divided by the 1.5/100 covered share of cells is about 56.67.
            Assert.Equal(0.85 * 100 / 1.5, graph.EstimateCoveredArea(0, 0, 2000, 1000, true), 9);
            // A box without roads has no coverage to scale by.
            Assert.Equal(0, graph.EstimateCoveredArea(1500, 0, 2000, 1000, true));

            // Metre coordinates, kilometre lengths: a radius of 1200 map units is 1.2 km.
            RoadGraph km = new RoadGraph(new DistanceCalculator(Unit.Meter, Unit.Kilometer, SpeedUnit.KmPerHour), 0, 0, 2000, 2000);
            // One link of 0.8 km, entered in kilometres to match the length unit.
            km.AddLink(km.AddNodeAtPoint(100, 100), km.AddNodeAtPoint(900, 100), 0.8);
            // 0.8 km over π × 1.2² km² is about 0.177.
            Assert.Equal(0.8 / (Math.PI * 1.44), km.EstimateReachableArea(100, 100, 1200, false), 9);

            // Lat/long on the equator: 0.01 degree east is 40075.017 km / 36000 = 1.1132 km.
            RoadGraph latLong = new RoadGraph(new DistanceCalculator(Unit.LatLong, Unit.Kilometer, SpeedUnit.KmPerHour), 9, -1, 11, 1);
            // The link spans 0.005 degree, half of the 0.01 radius, and is given half of 1.1132 km
            // as its length.
            latLong.AddLink(latLong.AddNodeAtPoint(10, 0), latLong.AddNodeAtPoint(10.005, 0), 0.5566);
            double radius = 40075.017 / 36000;
            // Density times the circle's area in km², divided by the road length, must come back
            // to 1 within 0.1 %.
            Assert.InRange(latLong.EstimateReachableArea(10, 0, 0.01, false) * Math.PI * radius * radius / 0.5566, 0.999, 1.001);
        }

        [Fact]
        public void OptimizerPrunesMergesAndMarksBridges()
        {
            // Ring a-b-c-d with a spur c-g-h, and a separate pair e-f; every link 100 long.
            RoadGraph graph = NewGraph(1000);
            int a = graph.AddNodeAtPoint(0, 0), b = graph.AddNodeAtPoint(100, 0), c = graph.AddNodeAtPoint(100, 100), d = graph.AddNodeAtPoint(0, 100);
            int g = graph.AddNodeAtPoint(200, 100), h = graph.AddNodeAtPoint(300, 100);
            int e = graph.AddNodeAtPoint(500, 500), f = graph.AddNodeAtPoint(600, 500);
            // Every link is 100 long with speed 50.
            foreach (int[] pair in new[] { new[] { a, b }, new[] { b, c }, new[] { c, d }, new[] { d, a }, new[] { c, g }, new[] { g, h }, new[] { e, f } })
                graph.AddLinkSpeed(pair[0], pair[1], 100, 50);

            // Prune drops the e-f pair, merging removes nodes between exactly two links, Reindex
            // and Relink renumber and set priorities.
            new RouteOptimizer(graph).Optimize(RouteOptimizer.OptimizeFlags.Prune | RouteOptimizer.OptimizeFlags.Reindex | RouteOptimizer.OptimizeFlags.Relink);

            // The pair is gone; a and g, each between two links, are merged away, leaving the
            // triangle b-c-d (b-d 200 long) and the bridge c-h (200 long).
            Assert.Equal(-1, graph.Bounds.FindNodeAt(500, 500, 1));
            Assert.Equal(4, graph.ActiveNodeCount());
            Assert.Equal(4, graph.ActiveLinkCount());
            Assert.Equal(600, TotalLength(graph), 9);
            // Indices may have changed, so the remaining nodes are found again by coordinates.
            int nb = graph.Bounds.FindNodeAt(100, 0, 1e-9), nc = graph.Bounds.FindNodeAt(100, 100, 1e-9);
            int nd = graph.Bounds.FindNodeAt(0, 100, 1e-9), nh = graph.Bounds.FindNodeAt(300, 100, 1e-9);
            // a is merged away, so b-a-d becomes one link b-d of 100 + 100.
            Assert.Equal(200, graph.GetLinkLength(graph.FindLinkBetween(nb, nd)), 9);
            int bridge = graph.FindLinkBetween(nc, nh);
            // g is merged away in the same way, giving c-h of 200.
            Assert.Equal(200, graph.GetLinkLength(bridge), 9);

            // The three links of the triangle share one priority; the bridge c-h gets a different
            // one.
            int ring = graph.GetPriority(graph.FindLinkBetween(nb, nc));
            Assert.Equal(ring, graph.GetPriority(graph.FindLinkBetween(nc, nd)));
            Assert.Equal(ring, graph.GetPriority(graph.FindLinkBetween(nb, nd)));
            Assert.NotEqual(ring, graph.GetPriority(bridge));
        }

        [Fact]
        public void InvalidEditsAndLoadsAreRefused()
        {
            RoadGraph graph = NewGraph(100);
            int a = graph.AddNodeAtPoint(10, 10), b = graph.AddNodeAtPoint(20, 10), c = graph.AddNodeAtPoint(30, 10);
            int ab = graph.AddLink(a, b, 10);
            // A link from a node to itself is refused as a bad argument.
            Assert.Throws<RenroRo.Shared.InvalidArgumentRouteException>(() => graph.AddLink(a, a, 10));
            // b to a repeats ab in reverse and is refused, as links are found regardless of
            // direction.
            Assert.Throws<RenroRo.Shared.InvalidOperationRouteException>(() => graph.AddLink(b, a, 10));
            // A zero length is refused as an operation error, while a negative length below is
            // refused as a bad argument.
            Assert.Throws<RenroRo.Shared.InvalidOperationRouteException>(() => graph.AddLink(b, c, 0));
            Assert.Throws<RenroRo.Shared.InvalidArgumentRouteException>(() => graph.SetLinkLength(ab, -1));
            // ab was added without a speed, so it has no travel time.
            Assert.Throws<RenroRo.Shared.InvalidOperationRouteException>(() => graph.GetLinkTravelTime(ab));
            graph.RemoveNode(c);
            // c was removed, so no link to it can be added; the count shows nothing was added.
            Assert.Throws<RenroRo.Shared.InvalidOperationRouteException>(() => graph.AddLink(b, c, 10));
            Assert.Equal(1, graph.ActiveLinkCount());
            graph.RemoveNode(b);
            // Removing b deactivated ab, so its state can no longer be set; it counts as the one
            // deleted link.
            Assert.Throws<RenroRo.Shared.InvalidOperationRouteException>(() => graph.SetLinkState(ab, LinkState.TwoWay));
            Assert.Equal(1, graph.DeletedLinkCount2);

            // Bounds only grow; a graph saved whole has no cells to load.
            Assert.Throws<RenroRo.Shared.InvalidArgumentRouteException>(() => graph.SetBounds(0, 0, 50, 100));
            // This graph was built in memory, not saved divided, so it has no cell to load.
            Assert.Throws<RenroRo.Shared.InvalidOperationRouteException>(() => graph.LoadCell(0, 0, false));
            // A graph with coarser cells can't be merged into one with finer cells.
            RoadGraph coarse = new RoadGraph(new DistanceCalculator(Unit.Meter, Unit.Meter, SpeedUnit.KmPerHour), 100, 0, 1000, 100);
            coarse.AddNodeAtPoint(500, 50);
            Assert.Throws<RenroRo.Shared.InvalidOperationRouteException>(() => graph.Merge(coarse));
            // The refused merge added nothing: the three node slots remain, though b and c were
            // removed.
            Assert.Equal(3, graph.NodeCount2);
        }
    }
}
