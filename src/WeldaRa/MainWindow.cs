using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using App.Routing;
using RenroRo.Network;
using RenroRo.Shared;
using Routing;
using FleetRouteCalculator = App.Routing.FleetRouteCalculator;
using Image = System.Windows.Controls.Image;

namespace WeldaRa
{
    /// <summary>
    /// The map window: lists the road networks and shows the chosen one, its road graph generated
    /// inside its bounds and drawn over its map image. Clicks set points (the nearest nodes), and
    /// each button runs one engine job on them and draws its result with MapRenderer.
    /// </summary>
    public class MainWindow : Window
    {
        private const int MapWidth = 800;
        private readonly ListBox networkList = new ListBox();
        private readonly ComboBox kindList = new ComboBox();
        private readonly CheckBox bands = new CheckBox { Content = "bands", IsChecked = true, VerticalAlignment = VerticalAlignment.Center };
        private readonly TextBlock status = new TextBlock();
        private readonly Grid map = new Grid { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
        private readonly List<NetworkNode> points = new List<NetworkNode>();
        private readonly RouteProgress progress = new RouteProgress();
        // The route kinds in kindList's order, each coloured up to its network's MaxTime, MaxDist or MaxMoney.
        private readonly ComputeMode[] kinds = { ComputeMode.Time, ComputeMode.Distance, ComputeMode.Cost };
        private readonly BitmapImage clickMarker = MakeMarker(Brushes.White, "WeldaRaClick");
        private readonly BitmapImage stopMarker = MakeMarker(Brushes.OrangeRed, "WeldaRaStop");
        private RoadNetwork network;
        private RoadGraph graph;
        private FleetRouteCalculator calculator;
        private IsochroneCalculator areas;
        private ImageViewport viewport;
        private Image background, roads, colour, contour, selection;
        private Canvas canvas;

        public MainWindow()
        {
            Width = 1100;
            Height = 800;
            foreach (RoadNetwork network in RoadNetworks.Networks)
                networkList.Items.Add(network.Name);
            networkList.SelectionChanged += (s, e) => ShowNetwork(RoadNetworks.GetNetwork((string)networkList.SelectedItem));
            foreach (string kind in new[] { "time", "distance", "cost" })
                kindList.Items.Add(kind);
            kindList.SelectedIndex = 0;
            progress.Progress += (s, e) => status.Text = e.Task + " " + (int)(e.Value * 100) + "%";

            WrapPanel buttons = new WrapPanel();
            buttons.Children.Add(kindList);
            buttons.Children.Add(bands);
            AddButton(buttons, "Route", 2, Route);
            AddButton(buttons, "Tour", 2, Tour);
            AddButton(buttons, "Fleet", 2, Fleet);
            AddButton(buttons, "Areas", 1, Areas);
            AddButton(buttons, "Regions", 0, () => { if (areas != null && areas.ContourBuilder != null) MapRenderer.DrawRegionGrid(areas, selection, viewport); });
            AddButton(buttons, "Box", 2, Box);
            AddButton(buttons, "Load test", 0, LoadTest);
            AddButton(buttons, "Save", 0, Save);
            AddButton(buttons, "Clear", 0, Clear);

            DockPanel root = new DockPanel();
            DockPanel.SetDock(networkList, Dock.Left);
            DockPanel.SetDock(buttons, Dock.Top);
            DockPanel.SetDock(status, Dock.Bottom);
            root.Children.Add(networkList);
            root.Children.Add(buttons);
            root.Children.Add(status);
            root.Children.Add(new ScrollViewer { Content = map, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto });
            Content = root;
            networkList.SelectedIndex = 0;
        }

        private void ShowNetwork(RoadNetwork chosen)
        {
            if (chosen == null)
                return;
            network = chosen;
            Title = network.Info;
            viewport = new ImageViewport(MapWidth, (int)(MapWidth * (network.YMax - network.YMin) / (network.XMax - network.XMin)),
                network.XMin, network.YMin, network.XMax, network.YMax, false, false);
            // The networks' bounds are longitude/latitude, but for the last one's unit square.
            Unit coordinates = network == RoadNetworks.Networks[RoadNetworks.Networks.Length - 1] ? Unit.Kilometer : Unit.LatLong;
            graph = new RoadGraph(new DistanceCalculator(coordinates, Unit.Kilometer, SpeedUnit.KmPerHour, network.XMin, network.YMin, network.XMax, network.YMax),
                network.XMin, network.YMin, network.XMax, network.YMax);
            new NetworkGenerator(new Random(1), 2000, 3, network.XMin, network.YMin, network.XMax, network.YMax).Generate(graph);
            calculator = new FleetRouteCalculator(graph, new RouteOptions(), progress);
            calculator.Options.SetConstraints(new CostFunction(Unit.Kilometer, 1, 30));
            areas = null;
            points.Clear();

            // The layers, all one size: map image, roads, colour, contour, selection, and the canvas on top.
            map.Children.Clear();
            background = Layer();
            roads = Layer();
            colour = Layer();
            contour = Layer();
            selection = Layer();
            canvas = new Canvas { Width = viewport.ImageWidth, Height = viewport.ImageHeight, Background = Brushes.Transparent };
            canvas.MouseLeftButtonDown += (s, e) => AddPoint(e.GetPosition(canvas));
            map.Children.Add(canvas);
            try
            {
                background.Source = MapRenderer.LoadCachedImage(network.Image);
            }
            catch (UriFormatException)
            {
                // No map file and the web address is not one: the background stays blank. An
                // image still downloading is shown once it arrives.
            }
            MapRenderer.FillGradientOverlay(graph, roads, viewport, Colors.Transparent, Colors.DimGray);
            Animations.Opacity(roads, 0, 1, TimeSpan.FromSeconds(0.5));
        }

        private Image Layer()
        {
            Image image = new Image { Width = viewport.ImageWidth, Height = viewport.ImageHeight, Stretch = Stretch.Fill, IsHitTestVisible = false };
            map.Children.Add(image);
            return image;
        }

        private void AddPoint(Point pixel)
        {
            double x = network.XMin + pixel.X / viewport.ImageWidth * (network.XMax - network.XMin);
            double y = network.YMax - pixel.Y / viewport.ImageHeight * (network.YMax - network.YMin);
            NetworkNode node = graph.Bounds.FindNearestNode(x, y, true);
            points.Add(node);
            MapRenderer.DrawMarkerAt(clickMarker, node, false, viewport, canvas);
        }

        private void AddButton(Panel panel, string label, int neededPoints, Action job)
        {
            Button button = new Button { Content = label, Margin = new Thickness(2), Padding = new Thickness(6, 0, 6, 0) };
            button.Click += (s, e) =>
            {
                if (points.Count < neededPoints)
                {
                    status.Text = label + ": click " + neededPoints + " points";
                    return;
                }
                calculator.Options.SetRouteKind(kinds[kindList.SelectedIndex]);
                try
                {
                    job();
                }
                catch (RouteException error)
                {
                    status.Text = label + ": " + error.Message;
                }
            };
            panel.Children.Add(button);
        }

        /// <summary>
        /// From the first clicked point to the last, through the others in their best order.
        /// </summary>
        private void Route()
        {
            NetworkNode[] via = points.Skip(1).Take(points.Count - 2).ToArray();
            RouteChain route = via.Length == 0
                ? calculator.GetRoutesFrom(points[0], new[] { points[1] })
                : calculator.CalculateNodeRoute(points[0], points[points.Count - 1], via);
            if (route == null || route.Contains(null))
            {
                status.Text = "Route: no route between the points";
                return;
            }
            MapRenderer.DrawRouteWithMarkers(graph, viewport, route, canvas, Colors.Crimson, null);
        }

        /// <summary>
        /// A round trip from the first clicked point over all the others.
        /// </summary>
        private void Tour()
        {
            RouteChain tour = calculator.CalculateNodeRoute(points[0], null, points.Skip(1).ToArray(), TravelingSalesmanSolver.TourKind.RoundTrip);
            MapRenderer.DrawRoutes(graph, new[] { tour }, points[0], null, viewport, canvas, null);
            MapRenderer.DrawMarkersFromEntries(stopMarker, points, viewport, canvas);
        }

        /// <summary>
        /// Vehicles of capacity 3 from the first clicked point serve the others, one unit each.
        /// </summary>
        private void Fleet()
        {
            List<RouteStop> stops = points.Skip(1).Select(node => new RouteStop(graph, node, RouteStop.StopKind.Destination)).ToList();
            foreach (RouteStop stop in stops)
                stop.SetRestrictions(new RouteCandidate(ToggleState.seconds, 1, 0, 0));
            FleetRouteCalculator.FleetRouteOptions request = new FleetRouteCalculator.FleetRouteOptions(
                new RouteStop(graph, points[0], RouteStop.StopKind.Start), stops.ToArray(), FleetRouteType.Roundtrip, new RoutingTable(3, 0, 0));
            // The cost kind prices tours by the vehicles' profiles: one vehicle per three stops.
            request.Vehicles = new SegmentList(Enumerable.Range(0, (stops.Count + 2) / 3)
                .Select(i => new RouteSegment(new RoutingTable(3, 0, 0)) { Profile = calculator.Options.GetConstraints() }).ToList());
            RouteList fleet = calculator.CalculateRoute(request);
            if (fleet == null)
            {
                status.Text = calculator.LastError;
                return;
            }
            MapRenderer.DrawFleetResult(graph, fleet.Result, points[0], stops, viewport, canvas);
            MapRenderer.DrawMarkersFromEntries(stopMarker, stops, viewport, canvas);
            status.Text = fleet.ToString();
        }

        /// <summary>
        /// Areas reachable from the last clicked point, growing in steps up to the network's
        /// maximum of the chosen kind, as bands or as a raster with contour lines.
        /// </summary>
        private void Areas()
        {
            SimpleColor[] colours = { new SimpleColor(160, 0, 200, 0), new SimpleColor(160, 255, 220, 0), new SimpleColor(160, 220, 0, 0) };
            double max = new[] { network.MaxTime, network.MaxDist, network.MaxMoney }[kindList.SelectedIndex];
            DrawColor style = new DrawColor(new DrawGradient(colours, new[] { 0, 0.5, 1 }), 0, max) { StepWise = bands.IsChecked == true };
            areas = new IsochroneCalculator(calculator);
            areas.SetSourceNode(points[points.Count - 1]);
            areas.AddWaypointPairs(network.OutsideX, network.OutsideY);
            status.Text = MapRenderer.RunSteps(areas, true, 2, 5, style, 0.6, colour, contour, canvas, viewport, null, null).ToString();
        }

        /// <summary>
        /// The rectangle between the last two clicked points, and how many nodes lie in it.
        /// </summary>
        private void Box()
        {
            NetworkNode a = points[points.Count - 2], b = points[points.Count - 1];
            MapRenderer.DrawRectangleOutline(selection, viewport, System.Drawing.Color.Black, System.Drawing.Color.FromArgb(50, 0, 0, 255), a.X, a.Y, b.X, b.Y, true);
            status.Text = graph.Bounds.FindNodes(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y)).Length.ToString();
        }

        /// <summary>
        /// Saves the network to a temporary folder and runs the load test on it for a few seconds.
        /// </summary>
        private void LoadTest()
        {
            string folder = Path.Combine(Path.GetTempPath(), "WeldaRa");
            Directory.CreateDirectory(folder);
            graph.SaveNetwork(folder, "network");
            LoadTestRunner runner = new LoadTestRunner(new SingleInstanceGuard(2), new[] { "network" }, new[] { folder }) { RunDuration = TimeSpan.FromSeconds(5) };
            MessageBox.Show(this, runner.RunLoadTest(), Title);
        }

        private void Save()
        {
            Microsoft.Win32.SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog { DefaultExt = ".png", Filter = "PNG|*.png" };
            if (dialog.ShowDialog(this) == true)
                MapRenderer.SaveElementAsPng(dialog.FileName, map);
        }

        private void Clear()
        {
            MapRenderer.ClearImage(colour);
            MapRenderer.ClearImage(contour);
            MapRenderer.ClearImage(selection);
            canvas.Children.Clear();
            points.Clear();
        }

        /// <summary>
        /// DrawMarkerAt needs a bitmap loaded from a file: a small dot written to the temp folder.
        /// </summary>
        private static BitmapImage MakeMarker(Brush fill, string name)
        {
            DrawingVisual dot = new DrawingVisual();
            using (DrawingContext context = dot.RenderOpen())
                context.DrawEllipse(fill, new Pen(Brushes.Black, 1), new Point(6, 6), 5, 5);
            RenderTargetBitmap bitmap = new RenderTargetBitmap(12, 12, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(dot);
            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            string file = Path.Combine(Path.GetTempPath(), name + ".png");
            using (FileStream stream = File.Create(file))
                encoder.Save(stream);
            return MapRenderer.UriToBitmapImage(file);
        }
    }
}
