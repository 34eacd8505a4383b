/*
 * Draws route, marker and heatmap layers for a WPF map view and converts between GDI+ and WPF
 * bitmaps. Map positions are turned into image pixels with
 * ImageViewport.ConvertToBitmapCoordinates. Vector items such as polylines, straight lines, labels
 * and marker images become Canvas children. Raster layers go into a WriteableBitmap held by an
 * Image control, either through WritePixels or by wrapping its locked back buffer in a
 * System.Drawing Graphics and marking the whole bitmap dirty before unlocking. RenderResult picks
 * a heatmap mode, stores its contours in the static tracks or highlight field and passes them to
 * DrawShapes or DrawTrackLines. Mouse handlers on route polylines forward to the public delegate
 * fields, and route hover needs the PolylineTag that DrawRouteLine attaches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Resources;
using Routing;
using RenroRo.FleetRoute;
using RenroRo.Shared;
using Bitmap = System.Drawing.Bitmap;
using Image = System.Windows.Controls.Image;

namespace App.Routing
{
	/// <summary>
	/// Drawing helpers for the map view
	/// </summary>
	internal static class MapRenderer
	{
		/// <summary>
		/// Contour collection from the last layout-preserving or stepwise RenderResult call.
		/// DrawShapes is fed from it right after it is set, and the caller gets its TotalSize as
		/// the result.
		/// </summary>
		private static ContourCollection tracks;
		/// <summary>
		/// Contour level from the last pixel-heatmap RenderResult call. It is null when that call
		/// did not build a new map (createnew false).
		/// </summary>
		private static ContourLevel highlight;

		public static ContourCollection GetTracks()
		{
			return tracks;
		}

		public static void SetTracks(ContourCollection value)
		{
			tracks = value;
		}

		public static ContourLevel GetHighlight()
		{
			return highlight;
		}

		public static void SetHighlight(ContourLevel value)
		{
			highlight = value;
		}

		#region Drawing

		/// <summary>
		/// Encodes the GDI+ bitmap as PNG into a memory stream and makes that stream the image
		/// source. With CacheOption None the BitmapImage keeps referring to the stream instead of
		/// copying it, and ToBitmap reads StreamSource back, so the stream is left open on purpose.
		/// </summary>
		public static BitmapImage ToBitmapImage(Bitmap bitmap)
		{
			var memory = new MemoryStream();
			bitmap.Save(memory, System.Drawing.Imaging.ImageFormat.Png);
			var bitmapimage = new BitmapImage();
			bitmapimage.BeginInit();
			bitmapimage.StreamSource = memory;
			bitmapimage.CacheOption = BitmapCacheOption.None;
			bitmapimage.EndInit();
			return bitmapimage;
		}

		/// <summary>
		/// new Uri(string) accepts only absolute URIs, so a relative path string throws a
		/// UriFormatException here.
		/// </summary>
		public static BitmapImage UriToBitmapImage(string uri)
		{
			var bitmapimage = new BitmapImage();
			bitmapimage.BeginInit();
			bitmapimage.UriSource = new Uri(uri);
			bitmapimage.CacheOption = BitmapCacheOption.None;
			bitmapimage.EndInit();
			return bitmapimage;
		}

		/// <summary>
		/// Reads the stream that ToBitmapImage attached. A BitmapImage created from a URI, as in
		/// UriToBitmapImage, has no StreamSource to read.
		/// </summary>
		public static Bitmap ToBitmap(BitmapImage source)
		{
			return new Bitmap(source.StreamSource);
		}

		/// <summary>
		/// Forces a layout pass so ActualWidth and ActualHeight are current, then paints the
		/// element through a VisualBrush onto a DrawingVisual. This draws it at 0,0 whatever its
		/// position in its parent. Size is truncated to whole pixels at 96 DPI, so ActualWidth
		/// 300.7 gives a 300-pixel-wide bitmap.
		/// </summary>
		public static Bitmap RenderToBitmap(FrameworkElement element)
		{
			element.UpdateLayout();

			var rtb = new RenderTargetBitmap((int)element.ActualWidth, (int)element.ActualHeight, 96, 96, PixelFormats.Pbgra32);
			// Stretch.None draws the element at its natural size instead of scaling the brush
			// content to the rectangle.
			var sourceBrush = new VisualBrush(element) { Stretch = Stretch.None };

			var dv = new DrawingVisual();
			using(var ctx = dv.RenderOpen())
			{
				ctx.DrawRectangle(sourceBrush, null, new Rect(new System.Windows.Point(0, 0), new System.Windows.Point(element.ActualWidth, element.ActualHeight)));
			}
			rtb.Render(dv);

			using(var stream = new MemoryStream())
			{
				var encoder = new PngBitmapEncoder();
				encoder.Frames.Add(BitmapFrame.Create(rtb));
				encoder.Save(stream);
				// Image.FromStream needs its stream for the image's lifetime. Copying into a new
				// Bitmap detaches the result from the memory stream, which is disposed when this
				// block ends.
				using(var loaded = System.Drawing.Image.FromStream(stream))
				{
					return new Bitmap(loaded);
				}
			}
		}

		/// <summary>
		/// Same capture as RenderToBitmap, but the brush keeps its default stretch and the PNG goes
		/// straight to a file. FileMode.Create replaces any existing file at path.
		/// </summary>
		public static void SaveElementAsPng(string path, FrameworkElement fwe)
		{
			fwe.UpdateLayout();

			var rtb = new RenderTargetBitmap((int)fwe.ActualWidth, (int)fwe.ActualHeight, 96, 96, PixelFormats.Pbgra32);
			var sourceBrush = new VisualBrush(fwe);

			var dv = new DrawingVisual();
			using(var ctx = dv.RenderOpen())
			{
				ctx.DrawRectangle(sourceBrush, null, new Rect(new System.Windows.Point(0, 0), new System.Windows.Point(fwe.ActualWidth, fwe.ActualHeight)));
			}
			rtb.Render(dv);

			using(var fs = new FileStream(path, FileMode.Create, FileAccess.ReadWrite))
			{
				var encoder = new PngBitmapEncoder(); // to save a PNG rather than JPG
				encoder.Frames.Add(BitmapFrame.Create(rtb));
				encoder.Save(fs);
			}
		}

		/// <summary>
		/// Starts at the directory of the assembly holding WeldaRa.MainWindow and walks up the
		/// parent chain. It returns the first directory that has a subdirectory named by a
		/// StringTable entry appended to the path. It returns null when the walk reaches the top,
		/// or a directory equal to another StringTable entry, without a match.
		/// </summary>
		public static string FindProjectRoot()
		{
			var di = new FileInfo(typeof(WeldaRa.MainWindow).Assembly.Location).DirectoryName;
			while(di != null && di != StringTable.GetString113())
			{
				if(Directory.Exists(di + StringTable.CachedString355()))
				{
					return di;
				}
				// GetParent returns null at a root directory; the null-conditional then yields
				// null and the loop ends.
				di = Directory.GetParent(di)?.FullName;
			}
			return null;
		}

		/// <summary>
		/// Loads an icon by name, using a StringTable default when the name is null or equals a
		/// StringTable sentinel. The local path is project root + folder segment + name. If
		/// FindProjectRoot returns null, string concatenation treats it as empty, so the
		/// File.Exists check runs against a path relative to the working directory.
		/// </summary>
		public static BitmapImage LoadCachedImage(string iconSource)
		{
			if(iconSource == null || iconSource == StringTable.GetString113())
			{
				iconSource = StringTable.CachedString356();
			}
			var directory = FindProjectRoot();
			var path = directory + StringTable.CachedString357() + iconSource;
			var image = new BitmapImage();
			image.CacheOption = BitmapCacheOption.None;
			image.BeginInit();


			// A local copy wins. Otherwise the image is requested from a web address made of a
			// StringTable prefix followed by the icon name.
			if(File.Exists(path))
			{
				// from local directory
				image.UriSource = new Uri(path, UriKind.RelativeOrAbsolute);
			}
			else
			{
				// from web
				image.UriSource = new Uri(StringTable.CachedString358() + iconSource, UriKind.Absolute);
			}

			image.EndInit();
			// Freezing makes the image read-only, so it can be used from other threads. An image
			// that is still downloading cannot be frozen and is returned unfrozen.
			if(image.CanFreeze)
			{
				image.Freeze();
			}
			return image;
		}

		/// <summary>
		/// The clip rectangle starts at 0,0 in the element's own coordinates, so anything drawn
		/// beyond width by height is cut off. The geometry is also kept in the static clipGeometry
		/// field, which each call overwrites.
		/// </summary>
		public static void ClipToSize(FrameworkElement fe, double width, double height)
		{
			clipGeometry = new RectangleGeometry(new Rect(0, 0, width, height));
			fe.Clip = clipGeometry;
			fe.ClipToBounds = true;
		}

		#region mapres

		#region Lines

		/// <summary>
		/// Converts every map point to bitmap pixels and hands the list to AddPolyline. An empty
		/// array still adds an empty polyline to the canvas.
		/// </summary>
		public static void DrawPolylineFromPoints(ImageViewport converter, Canvas canvas, PointD[] mapPathPoints,
			System.Windows.Media.Color color, double thickness, bool hittestvisible)
		{
			var posScreen = new List<PointD>();

			for(int i = 0; i < mapPathPoints.Length; i++)
			{
				double x = mapPathPoints[i].X;
				double y = mapPathPoints[i].Y;

				// The converter rewrites x and y in place through the ref parameters, so the
				// locals hold pixel coordinates afterwards.
				converter.ConvertToBitmapCoordinates(ref x, ref y);
				posScreen.Add(new PointD(x, y));
			}

			AddPolyline(canvas, posScreen, color, thickness, hittestvisible);
		}

		/// <summary>
		/// Paints a solid rectangle straight into the image's bitmap. x, y, width and height are
		/// already in pixels; no map conversion is done.
		/// </summary>
		public static void FillPixelRegion(Image image, int mapWidth, int mapHeight,
			System.Windows.Media.Color color, int x, int y, int width, int height)
		{

			// The region must start at or above zero and x must stay below mapWidth - width. With
			// mapWidth 100 and width 10, the largest accepted x is 89; larger values return
			// without drawing.
			if(x < 0 || y < 0 || x >= mapWidth - width || y >= mapHeight - height)
			{
				// area not in map
				return;
			}

			System.Windows.Media.Imaging.WriteableBitmap entireBitmap;

			// get regular image from control if existing otherwise create new image
			if(image.Source != null && image.Source is System.Windows.Media.Imaging.WriteableBitmap)
			{
				entireBitmap = (System.Windows.Media.Imaging.WriteableBitmap)image.Source;
			}
			else
			{
				var dpiScale96 = 96;
				entireBitmap = new System.Windows.Media.Imaging.WriteableBitmap(mapWidth, mapHeight, dpiScale96, dpiScale96, System.Windows.Media.PixelFormats.Bgra32, null);
				image.Source = entireBitmap;
			}

			// calculate region to draw
			var pixels = new List<byte>();

			// Builds one block of width*height pixels in B, G, R, A byte order to match Bgra32.
			// For width 3 and height 2 this is 24 bytes with a stride of 12.
			for(int j = 0; j < height; ++j)
			{
				for(int i = 0; i < width; ++i)
				{
					pixels.Add(color.B);
					pixels.Add(color.G);
					pixels.Add(color.R);
					pixels.Add(color.A);
				}
			}

			// The stride 4 * width matches the row length of the buffer built above.
			entireBitmap.WritePixels(new Int32Rect(x, y, width, height), pixels.ToArray(), 4 * width, 0);
		}

		/// <summary>
		/// Same conversion as DrawPolylineFromPoints but for a List, with canvas and converter in
		/// the opposite order.
		/// </summary>
		public static void DrawPolylineFromList(Canvas canvas, ImageViewport converter, List<PointD> mapPoints,
			System.Windows.Media.Color color, double thickness, bool hittestvisible)
		{
			var posScreen = new List<PointD>();

			for(int i = 0; i < mapPoints.Count; i++)
			{
				double x = mapPoints[i].X;
				double y = mapPoints[i].Y;

				converter.ConvertToBitmapCoordinates(ref x, ref y);
				posScreen.Add(new PointD(x, y));
			}

			AddPolyline(canvas, posScreen, color, thickness, hittestvisible);
		}

		/// <summary>
		/// Adds one polyline for already converted screen points. Layout rounding is off so
		/// sub-pixel positions are kept, and the round caps and joins smooth the corners of thick
		/// route lines.
		/// </summary>
		public static Polyline AddPolyline(Canvas canvas, List<PointD> screenPoints, System.Windows.Media.Color color, double thickness, bool hittestvisible)
		{
			var posPointCollection = new PointCollection();
			var p = new System.Windows.Point();
			// System.Windows.Point is a struct, so each Add stores a copy and reusing p for every
			// point is harmless.
			foreach(PointD point in screenPoints)
			{
				p.X = point.X;
				p.Y = point.Y;
				posPointCollection.Add(p);
			}

			var newPolyline = new Polyline()
			{
				UseLayoutRounding = false,
				Stroke = new SolidColorBrush(color),
				StrokeThickness = thickness,
				Points = posPointCollection,
				StrokeEndLineCap = PenLineCap.Round,
				StrokeStartLineCap = PenLineCap.Round,
				StrokeLineJoin = PenLineJoin.Round
			};
			// Only hit-testable lines get the mouse handlers. The move handler reports a route
			// only if the line's Tag later receives a PolylineTag.
			if(hittestvisible)
			{
				newPolyline.MouseEnter += Layout_MouseEnter;
				newPolyline.MouseLeave += Layout_MouseLeave;
				newPolyline.MouseMove += Route_MouseMove;
			}
			else
				newPolyline.IsHitTestVisible = false;

			// The clip uses the canvas's current ActualWidth and ActualHeight. If the canvas has
			// not been laid out yet, these are zero and the line is clipped away completely.
			ClipToSize(newPolyline, canvas.ActualWidth, canvas.ActualHeight);
			canvas.Children.Add(newPolyline);
			return newPolyline;
		}

		#endregion

		#region Texts

		/// <summary>
		/// Places the text block's top-left corner at the converted map position through the
		/// Canvas.Left and Canvas.Top attached properties.
		/// </summary>
		public static void AddLabel(Canvas canvas, ImageViewport converter, System.Windows.Media.Color color, double mapX, double mapY, string text)
		{
			var textBlock = new TextBlock();
			textBlock.Text = text;
			textBlock.Foreground = new SolidColorBrush(color);
			converter.ConvertToBitmapCoordinates(ref mapX, ref mapY);

			Canvas.SetLeft(textBlock, mapX);
			Canvas.SetTop(textBlock, mapY);

			canvas.Children.Add(textBlock);
		}

		#endregion

		#region Mouse Events
		/// <summary>
		/// Raised on mouse move over a tagged outline polyline. It passes the route, the outline,
		/// the paired coloured line and the pointer position relative to the tagged canvas. These
		/// delegate fields are assigned rather than subscribed, so setting one replaces any earlier
		/// handler, and null means nobody listens.
		/// </summary>
		public delegate void RouteHoverHandler(RouteChain route, Polyline polyline, Polyline overlay, double x, double y);
		public static RouteHoverHandler RouteHovered = null;
		public delegate void PolylineLeaveHandler(Polyline polyline);
		public static PolylineLeaveHandler PolylineLeft = null;
		public delegate void PolylineEnterHandler(Polyline polyline);
		public static PolylineEnterHandler PolylineEntered = null;

		/// <summary>
		/// Stored boxed in Polyline.Tag. Because it is a struct, changing a field means copying it
		/// out, editing the copy and assigning it back, as DrawRouteWithMarkers does.
		/// </summary>
		private struct PolylineTag
		{
			public RouteChain path;
			public Canvas canvas;
			public Polyline line;
		}

		private static void Layout_MouseEnter(object sender, MouseEventArgs e)
		{
			var line = (Polyline)sender;
			if(PolylineEntered != null)
				PolylineEntered(line);
		}

		private static void Layout_MouseLeave(object sender, MouseEventArgs e)
		{
			var line = (Polyline)sender;
			if(PolylineLeft != null)
				PolylineLeft(line);
		}

		/// <summary>
		/// Looks up the canvas stored in the tag so that the reported position is in canvas
		/// coordinates, not relative to the polyline.
		/// </summary>
		private static void Route_MouseMove(object sender, MouseEventArgs e)
		{
			var outline = (Polyline)sender;

			if(outline.Tag != null && outline.Tag is PolylineTag)
			{
				PolylineTag tag = (PolylineTag)outline.Tag;

				System.Windows.Point p = e.GetPosition(tag.canvas);

				if(RouteHovered != null)
				{
					RouteHovered(tag.path, outline, tag.line, p.X, p.Y);
				}
			}
		}
		#endregion

		/// <summary>
		/// Creates a route layer.
		/// </summary>
		/// <param name="cityMap">City map.</param>
		/// <param name="converter">Data structure for the positions of the map</param>
		/// <param name="path">Path to draw.</param>
		public static Polyline DrawRouteLine(RoadGraph cityMap, ImageViewport converter, Canvas canvas, RouteChain path, System.Windows.Media.Color drawcolor, double width, bool hittestvisible,
			System.Windows.Media.Imaging.BitmapImage person)
		{
			// A null or empty route draws nothing and returns null.
			if(path != null && path.Count > 0)
			{
				// determine line which go from one place to another
				List<PointD> posScreen = new List<PointD>();
				// -1 is only a start value. The first point of every segment is kept
				// unconditionally, so it never decides a comparison.
				double lastX = -1;
				double lastY = -1;
				double posX;
				double posY;
				PointD tempPoint = new PointD();
				PolylineTag tag;
				foreach(Route2 visit in path)
				{
					// Break markers are drawn only when a marker image is passed.
					// DrawRouteWithMarkers passes null for the outline pass, so each break marker
					// appears once.
					if(visit.Breaks != null && visit.Breaks.Count > 0 && person != null)
					{
						// add image marker
						for(int i = 0; i < visit.Breaks.Count; ++i)
						{
							// The tooltip shows the enter and leave times around a StringTable
							// separator. Hit testing is enabled so the tooltip works, and z-index
							// 10000 keeps these markers above route lines (0 and 1) and ordinary
							// markers (10).
							System.Windows.Controls.Image img = DrawMarkerAtPoint(person, visit.Breaks[i].Position.X, visit.Breaks[i].Position.Y, false, converter, canvas);
							System.TimeSpan tEnter = visit.Breaks[i].Enter;
							System.TimeSpan tLeave = visit.Breaks[i].Leave;
							img.ToolTip = tEnter.ToString() + StringTable.CachedString359() + tLeave.ToString();
							img.IsHitTestVisible = true;
							Panel.SetZIndex(img, 10000);
						}
					}

					// Walks consecutive node pairs of the visit and pulls the road geometry
					// between them. A visit with one node adds no points.
					for(int v = 0; v < visit.NodeCount - 1; v++)
					{
						PointD[] points = cityMap.GetOrientedGeometry(visit.NodeIds[v], visit.NodeIds[v + 1]);
						for(int i = 0; i < points.Length; i++)
						{
							posX = points[i].X;
							posY = points[i].Y;

							converter.ConvertToBitmapCoordinates(ref posX, ref posY);

							// Thins the line. The first and last point of each segment are kept,
							// along with any point more than one pixel from the last kept point in
							// x or y. With last kept (10,10), a point at (10.6,10.8) is dropped
							// and one at (11.5,10.2) is kept.
							if(i == 0 || i == points.Length - 1 || Math.Abs(posX - lastX) > 1 || Math.Abs(posY - lastY) > 1)
							{
								tempPoint.X = posX;
								tempPoint.Y = posY;
								posScreen.Add(tempPoint);
								lastX = posX;
								lastY = posY;
							}
						}
					}
				}

				// All visits become one continuous polyline. The tag records the canvas and route,
				// and its line field stays empty until DrawRouteWithMarkers fills it.
				var newPolyline = AddPolyline(canvas, posScreen, drawcolor, width, hittestvisible);
				tag = new PolylineTag();
				tag.canvas = canvas;
				tag.path = path;

				newPolyline.Tag = tag;
				return newPolyline;
			}

			return null;
		}

		/// <summary>
		/// Draws each route twice: a 5-pixel black outline that takes mouse events and carries no
		/// markers, then a 3-pixel coloured line with break markers. The coloured line ignores hit
		/// tests, so pointer events over the route reach the outline underneath.
		/// </summary>
		public static void DrawRouteWithMarkers(RoadGraph cityMap, ImageViewport converter, RouteChain path, Canvas canvas, System.Windows.Media.Color color, System.Windows.Media.Imaging.BitmapImage person)
		{
			if(path != null)
			{
				Polyline outline = DrawRouteLine(cityMap, converter, canvas, path, System.Windows.Media.Colors.Black, 5, true, null);
				Polyline line = DrawRouteLine(cityMap, converter, canvas, path, color, 3, false, person);

				// Copies the boxed tag, stores the coloured line in it and writes it back. Without
				// the reassignment the change would be lost on the copy.
				if(outline != null && outline.Tag != null && outline.Tag is PolylineTag)
				{
					PolylineTag tag = (PolylineTag)outline.Tag;
					tag.line = line;
					outline.Tag = tag;
				}

				// Outline at z 0 and coloured line at z 1 keep the colour on top of its black
				// border.
				if(outline != null)
					Panel.SetZIndex(outline, 0);
				if(line != null)
					Panel.SetZIndex(line, 1);
			}
		}

		#region 3D lines
		/// <summary>
		/// Draws straight segments between consecutive stops instead of following roads. Index 0
		/// stands for startNode and index k &gt; 0 for areaList[k - 1]. NodeIndexes {0, 2, 1, 0}
		/// thus draws start → areaList[1] → areaList[0] → start. The lines are not hit-testable and
		/// not clipped.
		/// </summary>
		public static void DrawFleetNodeLines(FleetRoute route, NetworkNode startNode, List<RouteStop> areaList, ImageViewport converter, Canvas CanvasMap, System.Windows.Media.Color color, double thickness)
		{
			double posX;
			double posY;
			for(int i = 0; i < route.NrNodes - 1; i++)
			{
				NetworkNode fromNode;
				NetworkNode toNode;
				int indexNode1 = route.NodeIndexes[i];
				int indexNode2 = route.NodeIndexes[i + 1];

				if(indexNode1 == 0)
				{
					fromNode = startNode;
				}
				else
				{
					fromNode = areaList[indexNode1 - 1].Node;
				}

				if(indexNode2 == 0)
				{
					toNode = startNode;
				}
				else
				{
					toNode = areaList[indexNode2 - 1].Node;
				}

				posX = fromNode.X;
				posY = fromNode.Y;
				converter.ConvertToBitmapCoordinates(ref posX, ref posY);
				var screenpos1 = new PointD(posX, posY);

				posX = toNode.X;
				posY = toNode.Y;
				converter.ConvertToBitmapCoordinates(ref posX, ref posY);
				var screenpos2 = new PointD(posX, posY);

				var line = new System.Windows.Shapes.Line();
				line.X1 = screenpos1.X;
				line.Y1 = screenpos1.Y;
				line.X2 = screenpos2.X;
				line.Y2 = screenpos2.Y;

				line.Stroke = new SolidColorBrush(color);
				line.StrokeThickness = thickness;
				line.StrokeEndLineCap = PenLineCap.Round;
				line.StrokeStartLineCap = PenLineCap.Round;
				line.IsHitTestVisible = false;

				CanvasMap.Children.Add(line);
			}
		}

		/// <summary>
		/// Route i gets colour i modulo 12, so the thirteenth route reuses Crimson. Each route is
		/// drawn completely, outline then colour, before the next one. Where routes overlap, a
		/// later black outline therefore covers an earlier coloured line.
		/// </summary>
		public static void DrawRoutes(RoadGraph cityMap, RouteChain[] routes, NetworkNode startpoint, List<RouteStop> areaList, ImageViewport converter, Canvas CanvasMap, System.Windows.Media.Imaging.BitmapImage imagesource)
		{
			//draw Route outline
			if(routes != null)
			{
				System.Windows.Media.Color[] routeColors = new System.Windows.Media.Color[]
				{
					System.Windows.Media.Colors.Crimson, System.Windows.Media.Colors.LightSeaGreen,
					System.Windows.Media.Colors.Coral,  System.Windows.Media.Colors.CornflowerBlue,
					System.Windows.Media.Colors.Orchid, System.Windows.Media.Colors.MediumSlateBlue,
					System.Windows.Media.Colors.Goldenrod, System.Windows.Media.Colors.Orange,
					System.Windows.Media.Colors.RosyBrown, System.Windows.Media.Colors.Khaki,
					System.Windows.Media.Colors.HotPink,  System.Windows.Media.Colors.PaleVioletRed,
				};
				for(int i = 0; i < routes.Length; i++)
				{
					DrawRouteWithMarkers(cityMap, converter, routes[i], CanvasMap, routeColors[i % routeColors.Length], imagesource);
				}
			}
		}

		/// <summary>
		/// All black outlines are drawn before any coloured line, so unlike DrawRoutes no outline
		/// ever covers another route's colour.
		/// </summary>
		public static void DrawFleetResult(RoadGraph cityMap, FleetResult result, NetworkNode startpoint, List<RouteStop> areaList, ImageViewport converter, Canvas CanvasMap)
		{
			//draw Route outline
			if(result != null)
			{
				System.Windows.Media.Color[] routeColors = new System.Windows.Media.Color[]
				{
					System.Windows.Media.Colors.Crimson, System.Windows.Media.Colors.LightSeaGreen,
					System.Windows.Media.Colors.Coral,  System.Windows.Media.Colors.CornflowerBlue,
					System.Windows.Media.Colors.Orchid, System.Windows.Media.Colors.MediumSlateBlue,
					System.Windows.Media.Colors.Goldenrod, System.Windows.Media.Colors.Orange,
					System.Windows.Media.Colors.RosyBrown, System.Windows.Media.Colors.Khaki,
					System.Windows.Media.Colors.HotPink,  System.Windows.Media.Colors.PaleVioletRed,
				};
				for(int i = 0; i < result.NrRoutes; i++)
				{
					DrawFleetNodeLines(result.Routes[i], startpoint, areaList, converter, CanvasMap, System.Windows.Media.Colors.Black, 5);
				}
				for(int i = 0; i < result.NrRoutes; i++)
				{
					DrawFleetNodeLines(result.Routes[i], startpoint, areaList, converter, CanvasMap, routeColors[i % routeColors.Length], 3);
				}
			}
		}
		#endregion

		#region Heatmap
		/// <summary>
		/// The frequency must be declared before StepDelayTime, because static field initializers
		/// run in textual order. 50 gives a step time of 1000 / 50 = 20 ms.
		/// </summary>
		private static double StepDelayFrequency = 50;
		private static double StepDelayTime = 1000 / StepDelayFrequency;
		/// <summary>
		/// Empty action. Invoking it synchronously at Render priority makes the caller wait until
		/// the dispatcher has reached that priority, so already queued render-priority or higher
		/// work runs between animation steps.
		/// </summary>
		private static Action UpdateUI = () => { };
		/// <summary>
		/// Pixel buffer from the last pixel-heatmap render, written into the colour image.
		/// </summary>
		private static byte[] pixelData = null;

		/// <summary>
		/// Animates the heatmap by scaling the style's range from 1/steps up to the full value.
		/// With steps 4 and MaxValue 60 the renders use 15, 30, 45 and 60. Only the last step's
		/// result is returned, and steps of 0 or less render nothing and return 0. The style object
		/// is changed in place.
		/// </summary>
		public static int RunSteps(IsochroneCalculator calculator, bool createnew, int timestamp, int steps,
			RenroRo.Shared.DrawColor style, double opacity,
			System.Windows.Controls.Image imageColor, System.Windows.Controls.Image imageContour, Canvas CanvasMap,
			ImageViewport converter, bool[] visible,
			ContourLevel contourmap)
		{
			double tempMax = style.MaxValue;
			double tempMin = style.MinValue;
			int result = 0;
			for(int step = 1; step <= steps; ++step)
			{
				style.MaxValue = step * tempMax / steps;
				style.MinValue = step * tempMin / steps;
				var watch = new Watch();
				int tempresult = RenderResult(calculator, createnew, timestamp, style, opacity,
					imageColor, imageContour, CanvasMap, converter, visible, contourmap);
				if(step == steps)
				{
					result = tempresult;
				}
				imageColor.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Render, UpdateUI);

				// Pads each step to at least 20 ms. A step whose watch reads 12 ms sleeps 8 ms;
				// one reading 25 ms gives a negative difference and does not sleep.
				int diff = (int)Math.Round(StepDelayTime - watch.MilliSeconds);

				if(diff > 0)
				{
					System.Threading.Thread.Sleep(diff);
				}
			}
			return result;
		}

		/// <summary>
		/// Acts only on WriteableBitmap sources. The GDI+ bitmap shares the back buffer with the
		/// same stride, and Format32bppPArgb has the same premultiplied byte layout as Pbgra32, so
		/// Clear writes straight into WPF's pixels. Lock, AddDirtyRect and Unlock must surround the
		/// drawing for WPF to show the change.
		/// </summary>
		public static void ClearImage(System.Windows.Controls.Image imageColor)
		{
			if(imageColor.Source != null && imageColor.Source is System.Windows.Media.Imaging.WriteableBitmap)
			{
				System.Windows.Media.Imaging.WriteableBitmap heatmapImage = (System.Windows.Media.Imaging.WriteableBitmap)imageColor.Source;
				heatmapImage.Lock();
				var g = System.Drawing.Graphics.FromImage(
					 new System.Drawing.Bitmap(heatmapImage.PixelWidth, heatmapImage.PixelHeight, heatmapImage.BackBufferStride,
					 System.Drawing.Imaging.PixelFormat.Format32bppPArgb, heatmapImage.BackBuffer));
				g.Clear(System.Drawing.Color.Transparent);
				heatmapImage.AddDirtyRect(new Int32Rect(0, 0, heatmapImage.PixelWidth, heatmapImage.PixelHeight));
				heatmapImage.Unlock();
			}
		}

		/// <summary>
		/// Returns 0 and draws nothing without a calculator or source nodes. Otherwise the first
		/// matching mode wins: PreserveLayout, then StepWise, then the pixel heatmap. The result is
		/// the contour collection's TotalSize in the first two modes and the calculator's
		/// PixelCount in the third.
		/// </summary>
		public static int RenderResult(IsochroneCalculator calculator, bool createnew, int timestamp,
			RenroRo.Shared.DrawColor style, double opacity,
			System.Windows.Controls.Image imageColor, System.Windows.Controls.Image imageContour, Canvas CanvasMap,
			ImageViewport converter, bool[] visible,
			ContourLevel contourmap)
		{
			if(calculator != null && calculator.SourceNodes != null && calculator.SourceNodes.Length != 0)
			{
				// Contour-only mode: the colour image is removed and one contour set up to
				// style.MaxValue is drawn with continuous colours. FineSteps is timestamp * 5 + 1,
				// so timestamp 2 gives 11.
				if(calculator.PreserveLayout)
				{
					// remove current color snapshot
					if(imageColor.Source != null)
					{
						imageColor.Source = null;
					}

					// prepare image source if not existing
					if(imageContour.Source == null || !(imageContour.Source is System.Windows.Media.Imaging.WriteableBitmap) || (int)imageContour.ActualWidth != converter.ImageWidth || (int)imageContour.ActualHeight != converter.ImageHeight)
					{
						imageContour.Source = new System.Windows.Media.Imaging.WriteableBitmap(converter.ImageWidth, converter.ImageHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32, null);
					}

					calculator.Smoothing = timestamp;
					calculator.FineSteps = timestamp * 5 + 1;
					SetTracks(calculator.ShapesForStoredIndices(style.MaxValue));

					DrawShapes(GetTracks(), style, true, createnew, imageContour, converter, true, visible, contourmap);

					return GetTracks().TotalSize;
				}
				// Levels split the span MaxValue - MinValue into NrSteps equal parts counted from
				// zero. MinValue 0, MaxValue 30 and NrSteps 3 give 10, 20, 30; MinValue 10 and
				// MaxValue 40 give the same levels.
				if(style.StepWise)
				{
					// remove current color snapshot
					if(imageColor.Source != null)
					{
						imageColor.Source = null;
					}

					// prepare image source if not existing
					if(imageContour.Source == null || !(imageContour.Source is System.Windows.Media.Imaging.WriteableBitmap) || (int)imageContour.ActualWidth != converter.ImageWidth || (int)imageContour.ActualHeight != converter.ImageHeight)
					{
						imageContour.Source = new System.Windows.Media.Imaging.WriteableBitmap(converter.ImageWidth, converter.ImageHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32, null);
					}

					double[] areas = new double[style.NrSteps];
					for(int i = 0; i < style.NrSteps; i++)
					{
						areas[i] = (style.MaxValue - style.MinValue) * (i + 1) / style.NrSteps;
					}

					calculator.Smoothing = timestamp;
					calculator.FineSteps = timestamp * 5;
					SetTracks(calculator.ShapesForLevels(areas));

					// With ContinuousColor false, DrawShapes colours each level by the midpoint of
					// its own min and max value.
					DrawShapes(GetTracks(), style, false, createnew, imageContour, converter, true, visible, contourmap);

					return GetTracks().TotalSize;
				}
				else
				{
					// Pixel heatmap mode with no smoothing and pixel-sized contour spacing. A
					// ContourLevel is passed in for the calculator to fill only when a new map is
					// requested.
					calculator.Smoothing = 0;
					calculator.ContourInterval = IsochroneCalculator.ContourInterval2.Pixel;
					ContourLevel colormap;
					// create contour map for pixel based heatmaps
					if(createnew && !style.StepWise)
					{
						colormap = new ContourLevel();
					}
					else
					{
						colormap = null;
					}
					// The returned buffer is written with a stride of 4 * ImageWidth, so it must
					// hold at least 4 * ImageWidth * ImageHeight bytes.
					pixelData = calculator.RenderAreaOverlay(style, converter, false, colormap);

					SetHighlight(colormap);
					System.Windows.Media.Imaging.WriteableBitmap colorHeatmap;
					//draw result to image color
					if(imageColor.Source != null && imageColor.Source is System.Windows.Media.Imaging.WriteableBitmap && (int)imageColor.ActualWidth == converter.ImageWidth && (int)imageColor.ActualHeight == converter.ImageHeight)
					{
						colorHeatmap = (System.Windows.Media.Imaging.WriteableBitmap)imageColor.Source;
						colorHeatmap.WritePixels(new Int32Rect(0, 0, converter.ImageWidth, converter.ImageHeight), pixelData, 4 * converter.ImageWidth, 0, 0);
					}
					else
					{
						colorHeatmap = new System.Windows.Media.Imaging.WriteableBitmap(converter.ImageWidth, converter.ImageHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32, null);
						colorHeatmap.WritePixels(new Int32Rect(0, 0, converter.ImageWidth, converter.ImageHeight), pixelData, 4 * converter.ImageWidth, 0, 0);
						imageColor.Source = colorHeatmap;
					}

					// A new map gets its contour lines drawn thin on the contour image. Otherwise
					// the contour image is detached so old lines do not stay over the new colours.
					if(createnew && !style.StepWise)
					{
						// prepare image source if not existing
						if(imageContour.Source == null || !(imageContour.Source is System.Windows.Media.Imaging.WriteableBitmap) || (int)imageContour.ActualWidth != converter.ImageWidth || (int)imageContour.ActualHeight != converter.ImageHeight)
						{
							imageContour.Source = new System.Windows.Media.Imaging.WriteableBitmap(converter.ImageWidth, converter.ImageHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32, null);
						}
						//draw contourmap
						DrawTrackLines(colormap, imageContour, converter, false);
					}
					else if(!createnew && !style.StepWise)
					{
						// remove current contour map snapshot
						if(imageContour.Source != null)
						{
							imageContour.Source = null;
						}
					}

					// Opacity applies to the colour image only; the contour image keeps its own.
					imageColor.Opacity = opacity;
					return calculator.PixelCount;
				}
			}
			return 0;
		}
		#endregion

		#region Filled rectangles
		/// <summary>
		/// Draws a rectangle to the given image using the given colors.
		/// </summary>
		/// <param name="frameColor">Color of the border.</param>
		/// <param name="backgroundColor">Fill color of the rectangle</param>
		public static void DrawRectangleOutline(Image imageMap, ImageViewport converter,
			System.Drawing.Color frameColor, System.Drawing.Color backgroundColor,
			double mapPosStartX, double mapPosStartY, double mapPosEndX, double mapPosEndY,
			bool resetCanvas)
		{
			// Both corners are converted and then swapped as needed, so start is the top-left
			// pixel whatever order the caller or the conversion produces.
			converter.ConvertToBitmapCoordinates(ref mapPosStartX, ref mapPosStartY);
			converter.ConvertToBitmapCoordinates(ref mapPosEndX, ref mapPosEndY);
			if(mapPosStartX > mapPosEndX)
			{
				var temp = mapPosStartX;
				mapPosStartX = mapPosEndX;
				mapPosEndX = temp;
			}

			if(mapPosStartY > mapPosEndY)
			{
				var temp = mapPosStartY;
				mapPosStartY = mapPosEndY;
				mapPosEndY = temp;
			}
			System.Windows.Media.Imaging.WriteableBitmap heatmapImage;

			// get regular image from control if existing otherwise create new image
			if(imageMap.Source != null && imageMap.Source is System.Windows.Media.Imaging.WriteableBitmap)
			{
				heatmapImage = (System.Windows.Media.Imaging.WriteableBitmap)imageMap.Source;
			}
			else
			{
				heatmapImage = new System.Windows.Media.Imaging.WriteableBitmap(converter.ImageWidth, converter.ImageHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32, null);
				imageMap.Source = heatmapImage;
			}

			heatmapImage.Lock();
			var g = System.Drawing.Graphics.FromImage(
				 new System.Drawing.Bitmap(heatmapImage.PixelWidth, heatmapImage.PixelHeight, heatmapImage.BackBufferStride,
				 System.Drawing.Imaging.PixelFormat.Format32bppPArgb, heatmapImage.BackBuffer));
			// SourceCopy replaces pixels, alpha included, so a semi-transparent fill overwrites
			// what was there instead of blending with it.
			g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
			g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
			g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;

			//clear image
			if(resetCanvas)
			{
				g.Clear(System.Drawing.Color.Transparent);
			}

			// fill lightview
			System.Drawing.Brush backgroundBrush = new System.Drawing.SolidBrush(backgroundColor);
			// The fill is inset one pixel on each side inside the frame. For corners (10,20) and
			// (50,40) the fill covers 11,21 with size 38×18 and the frame is drawn at 10,20 with
			// size 40×20.
			g.FillRectangle(backgroundBrush,
				(float)mapPosStartX + 1,
				(float)mapPosStartY + 1,
				(float)Math.Abs(mapPosStartX - mapPosEndX) - 2,
				(float)Math.Abs(mapPosStartY - mapPosEndY) - 2);

			g.DrawRectangle(new System.Drawing.Pen(frameColor),
				 (float)mapPosStartX,
				 (float)mapPosStartY,
				 (float)Math.Abs(mapPosStartX - mapPosEndX),
				 (float)Math.Abs(mapPosStartY - mapPosEndY));

			heatmapImage.AddDirtyRect(new Int32Rect(0, 0, heatmapImage.PixelWidth, heatmapImage.PixelHeight));
			heatmapImage.Unlock();
		}
		#endregion

		#region Filled map

		/// <summary>
		/// Clears the whole bitmap to the background colour, then draws road links in the frame
		/// colour, blending over it with SourceOver. Links too short to matter at the current scale
		/// are skipped.
		/// </summary>
		public static void FillGradientOverlay(RoadGraph cityMap, Image imageMap, ImageViewport converter, System.Windows.Media.Color backgroundColor, System.Windows.Media.Color frameColor)
		{
			System.Windows.Media.Imaging.WriteableBitmap heatmapImage;

			// get regular image from control if existing otherwise create new image
			if(imageMap.Source != null && imageMap.Source is System.Windows.Media.Imaging.WriteableBitmap)
			{
				heatmapImage = (System.Windows.Media.Imaging.WriteableBitmap)imageMap.Source;
			}
			else
			{
				heatmapImage = new System.Windows.Media.Imaging.WriteableBitmap(converter.ImageWidth, converter.ImageHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32, null);
				imageMap.Source = heatmapImage;
			}

			heatmapImage.Lock();
			System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(
				 new System.Drawing.Bitmap(heatmapImage.PixelWidth, heatmapImage.PixelHeight, heatmapImage.BackBufferStride,
				 System.Drawing.Imaging.PixelFormat.Format32bppPArgb, heatmapImage.BackBuffer));
			g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;
			g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
			g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;

			//clear image
			g.Clear(System.Drawing.Color.FromArgb(backgroundColor.A, backgroundColor.R, backgroundColor.G, backgroundColor.B));

			System.Drawing.Pen boundaryPen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(frameColor.A, frameColor.R, frameColor.G, frameColor.B), 1);

			// Large networks are sampled: 1,200,000 links give jumps 2, so only every second link
			// is considered. Counts below 1,000,000 give 1 and every link is checked.
			int jumps = cityMap.LinkCount2 / 500000;
			if(jumps < 1)
			{
				jumps = 1;
			}

			//calculate the vertical line length from middle of display
			double permittedLength = 0.5 * cityMap.DistanceGrid.GetPlanarDistance(converter.RasterTopLeftX, (converter.RasterTopLeftY + converter.RasterBottomLeftY) / 2d, converter.RasterBottomLeftX, (converter.RasterTopLeftY + converter.RasterBottomLeftY) / 2d) / converter.ImageWidth;

			for(int i = 0; i < cityMap.LinkCount2; i += jumps)
			{
				if(cityMap.GetLinkLength(i) > permittedLength)
				{
					// get position of vertices and convert to position in image
					PointD[] mapPoints = cityMap.GetLinkPoints(i);
					System.Drawing.PointF[] posScreen = new System.Drawing.PointF[mapPoints.Length];
					for(int k = 0; k < posScreen.Length; ++k)
					{
						double x = mapPoints[k].X;
						double y = mapPoints[k].Y;
						converter.ConvertToBitmapCoordinates(ref x, ref y);
						posScreen[k].X = (float)x;
						posScreen[k].Y = (float)y;
					}

					g.DrawLines(boundaryPen, posScreen);
				}
			}

			heatmapImage.AddDirtyRect(new Int32Rect(0, 0, heatmapImage.PixelWidth, heatmapImage.PixelHeight));
			heatmapImage.Unlock();
		}

		/// <summary>
		/// Clears the bitmap and draws each point group as an open polyline with the shared 1-pixel
		/// black pen. GDI+ DrawLines needs at least two points in every group.
		/// </summary>
		public static void DrawPolylineGroups(PointD[][] boardersPoints, Image imageMap, ImageViewport converter)
		{
			System.Windows.Media.Imaging.WriteableBitmap heatmapImage;

			// get regular image from control if existing otherwise create new image
			if(imageMap.Source != null && imageMap.Source is System.Windows.Media.Imaging.WriteableBitmap)
			{
				heatmapImage = (System.Windows.Media.Imaging.WriteableBitmap)imageMap.Source;
			}
			else
			{
				heatmapImage = new System.Windows.Media.Imaging.WriteableBitmap(converter.ImageWidth, converter.ImageHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32, null);
				imageMap.Source = heatmapImage;
			}

			heatmapImage.Lock();
			System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(
				 new System.Drawing.Bitmap(heatmapImage.PixelWidth, heatmapImage.PixelHeight, heatmapImage.BackBufferStride,
				 System.Drawing.Imaging.PixelFormat.Format32bppPArgb, heatmapImage.BackBuffer));
			g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
			g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
			g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;

			//clear image
			g.Clear(System.Drawing.Color.Transparent);
			System.Drawing.Pen boundaryPen = thinPen;

			for(int i = 0; i < boardersPoints.Length; i++)
			{
				// get position of vertices and convert to position in image
				PointD[] mapPoints = boardersPoints[i];
				System.Drawing.PointF[] posScreen = new System.Drawing.PointF[mapPoints.Length];
				for(int k = 0; k < posScreen.Length; ++k)
				{
					double x = mapPoints[k].X;
					double y = mapPoints[k].Y;
					converter.ConvertToBitmapCoordinates(ref x, ref y);
					posScreen[k].X = (float)x;
					posScreen[k].Y = (float)y;
				}

				g.DrawLines(boundaryPen, posScreen);
			}

			heatmapImage.AddDirtyRect(new Int32Rect(0, 0, heatmapImage.PixelWidth, heatmapImage.PixelHeight));
			heatmapImage.Unlock();
		}

		#endregion

		/// <summary>
		/// Shared pens reused by every call: 1 pixel for ordinary boundaries, 3 for the highlighted
		/// level and 2 for bold contour lines.
		/// </summary>
		private static System.Drawing.Pen thinPen = new System.Drawing.Pen(System.Drawing.Color.Black, 1);
		private static System.Drawing.Pen highlightPen = new System.Drawing.Pen(System.Drawing.Color.Black, 3);
		private static System.Drawing.Pen boldPen = new System.Drawing.Pen(System.Drawing.Color.Black, 2);

		/// <summary>
		/// Draws the outer and inner lines of the given contour level on the given layer.
		/// </summary>
		public static void DrawTrackLines(ContourLevel contour, System.Windows.Controls.Image image, ImageViewport converter, bool bold)
		{
			// The cast requires the image to already hold a WriteableBitmap; RenderResult prepares
			// one before calling this.
			System.Windows.Media.Imaging.WriteableBitmap heatmapImage = (System.Windows.Media.Imaging.WriteableBitmap)image.Source;

			heatmapImage.Lock();
			var g = System.Drawing.Graphics.FromImage(
				 new System.Drawing.Bitmap(heatmapImage.PixelWidth, heatmapImage.PixelHeight, heatmapImage.BackBufferStride,
				 System.Drawing.Imaging.PixelFormat.Format32bppPArgb, heatmapImage.BackBuffer));
			g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;
			g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
			g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;

			//clear image
			g.Clear(System.Drawing.Color.Transparent);

			// Outlines and holes go through DrawContour as open polylines. A ring appears closed
			// only if its last point repeats its first.
			System.Drawing.Pen pen = bold ? boldPen : thinPen;

			for(int i = 0; i < contour.Outlines().Count; i++)
			{
				DrawContour(contour.Outlines()[i], g, pen, converter);
			}
			for(int i = 0; i < contour.Holes().Count; i++)
			{
				DrawContour(contour.Holes()[i], g, pen, converter);
			}

			heatmapImage.AddDirtyRect(new Int32Rect(0, 0, heatmapImage.PixelWidth, heatmapImage.PixelHeight));
			heatmapImage.Unlock();
		}

		/// <summary>
		/// Fills each occupied grid cell with a color per region.
		/// </summary>
		public static void DrawRegionGrid(IsochroneCalculator calculator, System.Windows.Controls.Image image, ImageViewport converter)
		{
			System.Windows.Media.Imaging.WriteableBitmap heatmapImage;

			// get regular image from control if existing otherwise create new image
			if(image.Source != null && image.Source is System.Windows.Media.Imaging.WriteableBitmap)
			{
				heatmapImage = (System.Windows.Media.Imaging.WriteableBitmap)image.Source;
			}
			else
			{
				heatmapImage = new System.Windows.Media.Imaging.WriteableBitmap(converter.ImageWidth, converter.ImageHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32, null);
				image.Source = heatmapImage;
			}

			heatmapImage.Lock();
			var g = System.Drawing.Graphics.FromImage(
				 new System.Drawing.Bitmap(heatmapImage.PixelWidth, heatmapImage.PixelHeight, heatmapImage.BackBufferStride,
				 System.Drawing.Imaging.PixelFormat.Format32bppPArgb, heatmapImage.BackBuffer));
			g.Clear(System.Drawing.Color.Transparent);

			System.Drawing.Color[] regionColors = new System.Drawing.Color[]
			{
				System.Drawing.Color.LightBlue, System.Drawing.Color.Orange, System.Drawing.Color.Green,
				System.Drawing.Color.Yellow, System.Drawing.Color.Cyan
			};
			var regionIds = new List<int>();
			var builder = calculator.ContourBuilder;

			// Colors are given in order of first appearance while scanning column by column. The
			// sixth distinct region uses LightBlue again. Cells with Group -1 stay transparent.
			for(int x = 0; x < builder.GridWidth2; x++)
			{
				for(int y = 0; y < builder.GridHeight2; y++)
				{
					int regionId = builder.GetCell(x, y).Group;
					if(regionId == -1)
					{
						continue;
					}

					int colorIndex = regionIds.IndexOf(regionId);
					if(colorIndex == -1)
					{
						regionIds.Add(regionId);
						colorIndex = regionIds.Count - 1;
					}
					System.Drawing.Color cellColor = regionColors[colorIndex % regionColors.Length];

					// A cell's rectangle spans from the value for x to the value for x + 1 in each
					// direction. After conversion the ends are swapped if needed so that width and
					// height are not negative.
					double left = builder.CellCenterX(x, false);
					double top = builder.CellCenterY(y, false);
					double right = builder.CellCenterX(x + 1, false);
					double bottom = builder.CellCenterY(y + 1, false);
					converter.ConvertToBitmapCoordinates(ref left, ref top);
					converter.ConvertToBitmapCoordinates(ref right, ref bottom);

					if(left > right)
					{
						var temp = left;
						left = right;
						right = temp;
					}
					if(top > bottom)
					{
						var temp = top;
						top = bottom;
						bottom = temp;
					}

					// A new brush is made per cell, and this loop uses the default SourceOver
					// compositing.
					g.FillRectangle(new System.Drawing.SolidBrush(cellColor), (float)left, (float)top, (float)(right - left), (float)(bottom - top));
				}
			}

			heatmapImage.AddDirtyRect(new Int32Rect(0, 0, heatmapImage.PixelWidth, heatmapImage.PixelHeight));
			heatmapImage.Unlock();
		}

		public static void DrawShapes(ContourCollection contourmap, RenroRo.Shared.DrawColor style, bool ContinuousColor, bool createnew, System.Windows.Controls.Image imageContour, ImageViewport converter, bool resetCanvas, bool[] visible, ContourLevel highlightLevel)
		{
			// Like DrawTrackLines, this needs a WriteableBitmap already set on imageContour.
			System.Windows.Media.Imaging.WriteableBitmap heatmapImage = (System.Windows.Media.Imaging.WriteableBitmap)imageContour.Source;

			heatmapImage.Lock();
			var g = System.Drawing.Graphics.FromImage(
				 new System.Drawing.Bitmap(heatmapImage.PixelWidth, heatmapImage.PixelHeight, heatmapImage.BackBufferStride,
				 System.Drawing.Imaging.PixelFormat.Format32bppPArgb, heatmapImage.BackBuffer));
			g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;
			g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
			g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;

			//clear image
			if(resetCanvas)
			{
				g.Clear(System.Drawing.Color.Transparent);
			}

			System.Drawing.Drawing2D.GraphicsPath currentPath = null;

			// Levels are painted from the highest index down, so level 0 is filled last and lies
			// on top where fills overlap. Levels without outlines are skipped.
			for(int i = contourmap.Count - 1; i >= 0; --i)
			{
				ContourLevel c = contourmap[i];

				if(c.Outlines().Count <= 0)
				{
					continue;
				}

				// create geometry object
				var gPath = new System.Drawing.Drawing2D.GraphicsPath(System.Drawing.Drawing2D.FillMode.Winding);
				SimpleColor areacolor;
				if(ContinuousColor)
				{
					// Continuous colour spreads the levels evenly up to MaxValue. With 5 levels
					// and MaxValue 60, level 2 gets the colour for 60 * 2 / 4 = 30.
					areacolor = style.GetColor(style.MaxValue * i / (contourmap.Count - 1));
				}
				else
				{
					double value = (c.MinValue() + c.MaxValue()) / 2;
					areacolor = style.GetColor(value);
				}

				// outer lines first, then inner lines
				for(int p = 0; p < c.Outlines().Count + c.Holes().Count; p++)
				{
					Polyline2 polygon = c.Outlines().Count <= p ? c.Holes()[p - c.Outlines().Count] : c.Outlines()[p];

					// Rings with three or fewer points are left out of the path.
					if(polygon.Count > 3)
					{
						// get position of vertices and convert to position in image
						System.Drawing.PointF[] posScreen = new System.Drawing.PointF[polygon.Count];
						for(int k = 0; k < polygon.Count; ++k)
						{
							double x = polygon[k].X;
							double y = polygon[k].Y;
							converter.ConvertToBitmapCoordinates(ref x, ref y);
							posScreen[k].X = (float)x;
							posScreen[k].Y = (float)y;
						}
						gPath.AddPolygon(posScreen);
					}
				}

				// The visible flags apply only in stepwise mode; continuous colour draws every
				// level. When not null, the array needs an entry for every level index.
				if((visible == null || visible[i]) || ContinuousColor)
				{
					// draw 
					var polyBrush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(areacolor.A, areacolor.R, areacolor.G, areacolor.B));
					g.FillPath(polyBrush, gPath);
					// The highlight level is found by reference, not by value. Its path is kept so
					// that the 3-pixel outline and the grey wash (alpha 100) are drawn after all
					// levels and stay on top. Other levels get a thin boundary only when createnew
					// is set.
					if(highlightLevel != null && ReferenceEquals(c, highlightLevel))
					{
						currentPath = gPath;
					}
					else if(createnew)
					{
						// area bounding
						g.DrawPath(thinPen, gPath);
					}
				}
			}
			if(currentPath != null)
			{
				g.DrawPath(highlightPen, currentPath);
				System.Drawing.SolidBrush polyBrush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(100, System.Drawing.Color.Gray));
				g.FillPath(polyBrush, currentPath);
			}
			heatmapImage.AddDirtyRect(new Int32Rect(0, 0, heatmapImage.PixelWidth, heatmapImage.PixelHeight));
			heatmapImage.Unlock();
		}

		private static void DrawContour(Polyline2 area, System.Drawing.Graphics g, System.Drawing.Pen pen, ImageViewport converter)
		{
			// An empty ring is skipped; other rings are converted point by point and drawn as
			// connected segments.
			if(area.Count > 0)
			{
				// get position of vertices and convert to position in image
				System.Drawing.PointF[] posScreen = new System.Drawing.PointF[area.Count];
				{
					for(int k = 0; k < area.Count; ++k)
					{
						double x = area[k].X;
						double y = area[k].Y;
						converter.ConvertToBitmapCoordinates(ref x, ref y);
						posScreen[k].X = (float)x;
						posScreen[k].Y = (float)y;
					}
					g.DrawLines(pen, posScreen);
				}
			}
		}

		#endregion

		/// <summary>
		/// Adds one permanent marker per stop at its node position.
		/// </summary>
		public static void DrawMarkersFromEntries(BitmapImage bitmap, List<RouteStop> stops, ImageViewport converter, Canvas canvas)
		{
			foreach(RouteStop stop in stops)
			{
				DrawMarkerAt(bitmap, stop.Node, false, converter, canvas);
			}
		}

		public static void DrawMarkersFromEntries(BitmapImage bitmap, List<NetworkNode> nodes, ImageViewport converter, Canvas canvas)
		{
			foreach(NetworkNode node in nodes)
			{
				DrawMarkerAt(bitmap, node, false, converter, canvas);
			}
		}

		public static System.Windows.Controls.Image DrawMarkerAt(BitmapImage bitmap, NetworkNode node, bool temporary, ImageViewport converter, Canvas canvas)
		{
			return DrawMarkerAtPoint(bitmap, node.X, node.Y, temporary, converter, canvas);
		}

		/// <summary>
		/// Centers the marker image on the converted point by setting its Margin. For images whose
		/// URI ends with a StringTable suffix, the marker is moved 5 pixels right and 5 up: a 32×32
		/// image at (100,100) lands at (89,79) instead of (84,84). The bitmap must have a UriSource
		/// for this check.
		/// </summary>
		public static System.Windows.Controls.Image DrawMarkerAtPoint(BitmapImage bitmap, double x, double y, bool temporary, ImageViewport converter, Canvas canvas)
		{
			converter.ConvertToBitmapCoordinates(ref x, ref y);

			if(bitmap.UriSource.OriginalString.EndsWith(StringTable.CachedString360()))
			{
				x = x - (bitmap.Width / 2 - 5);
				y = y - (bitmap.Height / 2 + 5);
			}
			else
			{
				x = x - (bitmap.Width / 2);
				y = y - (bitmap.Height / 2);
			}

			// A temporary request moves the first Image child that shows this same BitmapImage
			// instance, including one added earlier as a permanent marker, instead of adding a new
			// one.
			if(temporary)
			{
				//reuse an existing image marker with the same source
				foreach(FrameworkElement temp in canvas.Children)
				{
					if(temp is System.Windows.Controls.Image && ((System.Windows.Controls.Image)temp).Source == bitmap)
					{
						temp.Margin = new Thickness(x, y, 0, 0);
						return (System.Windows.Controls.Image)temp;
					}
				}
			}

			var img = new System.Windows.Controls.Image();
			img.Source = bitmap;
			img.Stretch = System.Windows.Media.Stretch.None;
			img.Width = bitmap.Width;
			img.Height = bitmap.Height;
			img.Margin = new Thickness(x, y, 0, 0);
			// New markers let mouse events pass through, and z-index 10 puts them above route
			// lines but below break markers.
			img.IsHitTestVisible = false;
			canvas.Children.Add(img);
			Panel.SetZIndex(img, 10);

			return img;
		}

		/// <summary>
		/// Redraws the frame into a width by height rectangle with the given scaling mode and
		/// renders the result at 96 DPI.
		/// </summary>
		public static System.Windows.Media.Imaging.BitmapFrame ScaleBitmapFrame(
			System.Windows.Media.Imaging.BitmapFrame source, int width, int height, BitmapScalingMode scalingMode)
		{
			// Create a DrawingGroup
			var viewGroup = new DrawingGroup();
			RenderOptions.SetBitmapScalingMode(viewGroup, scalingMode);
			viewGroup.Children.Add(new ImageDrawing(source, new Rect(0, 0, width, height)));

			// Create a DrawingVisual
			var drawingVisual = new DrawingVisual();

			// Draw 
			DrawingContext dc = drawingVisual.RenderOpen();
			dc.DrawDrawing(viewGroup);

			var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(
				 width, height, 96.0, 96.0, // xDpi, yDpi,
				 System.Windows.Media.PixelFormats.Default);
			// The drawing context must be closed before Render, because the visual's content is
			// only committed on Close.
			dc.Close();
			bitmap.Render(drawingVisual);

			return System.Windows.Media.Imaging.BitmapFrame.Create(bitmap);
		}
		#endregion



		/// <summary>
		/// Width or height of zero or less falls back to the element's rendered size. The render
		/// target has rendered size × DPI / 96 pixels: a 400-wide element at DPI 192 gives 800
		/// pixels tagged 192 DPI. If the requested size differs from the rendered size, the frame
		/// is rescaled to exactly width × height pixels at 96 DPI.
		/// </summary>
		public static void SaveElementAsJpeg(UIElement e, string path, double height, double width, int JPGQuality, bool metadata, double DPI)
		{

			double renderedHeight = e.RenderSize.Height;
			double renderedWidth = e.RenderSize.Width;
			if(height <= 0)
			{
				height = renderedHeight;
			}
			if(width <= 0)
			{
				width = renderedWidth;
			}

			var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap((int)(renderedWidth * DPI / 96), (int)(renderedHeight * DPI / 96), DPI, DPI, System.Windows.Media.PixelFormats.Pbgra32);
			var sourceBrush = new VisualBrush(e);

			var dv = new DrawingVisual();
			using(var ctx = dv.RenderOpen())
			{
				ctx.DrawRectangle(sourceBrush, null, new Rect(new System.Windows.Point(0, 0), new System.Windows.Point(renderedWidth, renderedHeight)));
			}
			rtb.Render(dv);

			var encoder = new System.Windows.Media.Imaging.JpegBitmapEncoder();
			// JpegBitmapEncoder accepts quality levels from 1 to 100 and throws outside that
			// range.
			encoder.QualityLevel = JPGQuality;

			System.Windows.Media.Imaging.BitmapFrame frame;

			if(metadata)
			{
				// The metadata fields come from StringTable entries. DateTaken joins the current
				// short date and short time with a StringTable separator.
				var mData = new System.Windows.Media.Imaging.BitmapMetadata(StringTable.CachedString361());
				mData.ApplicationName = StringTable.CachedString362();
				var author = new System.Collections.ObjectModel.ReadOnlyCollection<string>(new System.Collections.Generic.List<string>(){
					 StringTable.CachedString363()
					 });// meta Data Author
				mData.Author = author;
				mData.Comment = StringTable.CachedString364();
				mData.Copyright = StringTable.CachedString365();
				mData.DateTaken = System.DateTime.Now.ToShortDateString() + StringTable.GetString121() + System.DateTime.Now.ToShortTimeString();
				mData.Subject = StringTable.CachedString366();
				mData.Title = StringTable.CachedString367();

				frame = System.Windows.Media.Imaging.BitmapFrame.Create(
					rtb, null, mData, null);

			}
			else
			{
				frame = System.Windows.Media.Imaging.BitmapFrame.Create(rtb);
			}

			if(height != renderedHeight || width != renderedWidth)
			{
				frame = ScaleBitmapFrame(
					 frame, (int)width, (int)height, BitmapScalingMode.HighQuality);
			}

			encoder.Frames.Add(frame);
			// FileMode.Create replaces an existing file at path.
			using(var fs = new FileStream(path, FileMode.Create, FileAccess.ReadWrite))
			{
				encoder.Save(fs);
			}
		}

		/// <summary>
		/// Holds the clip geometry from the latest ClipToSize call; each call overwrites it.
		/// </summary>
		private static RectangleGeometry clipGeometry = null;
	}
}
