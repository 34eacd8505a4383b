/*
 * Keeps and edits the polyline geometry of road-graph links. Interior shape points live in
 * LinkShapes, apart from the node coordinates in NodeX/NodeY, and readers rebuild a full point
 * list by adding the two end nodes around the stored shape. On top of this sit operations that
 * work by fraction of length: finding a point on a polyline, splitting geometry, and splitting or
 * merging links under the write lock. All of these go through GetLinkPoints, so shape and
 * endpoints form one sequence. The rest builds a storage summary, divides the extent into loader
 * cells and finds the cell for a coordinate, and copies nodes and links into another RoadGraph.
 * That copy can clip links to a rectangle, using a node map in which -1 marks a source node not
 * yet copied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenroRo.Network;
using RenroRo.Shared;
using Routing;
using Resources;
namespace App.Routing
{
    internal sealed partial class RoadGraph : RenroRo.Shared.IProgressProducer, 
    RenroRo.Shared.IReadWriteLocker
    {
        
        /// <summary>
        /// Stores points[start] onward, count points, as the link's interior shape. Leading points
        /// equal to the from node and trailing points equal to the to node are dropped, so
        /// LinkShapes holds only the vertices between the two ends.
        /// </summary>
        public void SetLinkGeometryFromPoints(int link, RenroRo.Shared.PointD[] points, int start, int count)
        {
            this.CheckLinkIndex(link);
            // Two points that exactly match the from and to node coordinates add nothing to a
            // straight link, so the call returns before LinkShapes or the change log is touched.
            // Count 0 also returns here, so the clearing branch further down is reached only when
            // points is null.
            if ((count == 0) || ((((count == 2) && (this.NodeX != null) && (points[start].X == this.NodeX[this.Links[link].FromNode])) && (points[(start + 1)].X == this.NodeX[this.Links[link].ToNode])) && ((points[start].Y == this.NodeY[this.Links[link].FromNode]) && (points[(start + 1)].Y == this.NodeY[this.Links[link].ToNode]))))
            {
                return;
            }

            // The jagged shape array is created lazily, sized to LinkCapacity, the first time any
            // link gets geometry. Readers treat a null LinkShapes as every link being straight.
            if (this.LinkShapes == null)
            {
                this.LinkShapes = new RenroRo.Shared.PointD[this.LinkCapacity][];
            }
            // Logging happens before the assignment below, so the second argument set captures the
            // link's previous shape array together with the link index, alongside the new call's
            // own arguments.
            if (this.isLogging)
            {
                       this.RecordChange(System.Reflection.MethodBase.GetCurrentMethod().Name, 
                        new object[] {link, points, start, count}, System.Reflection.MethodBase.GetCurrentMethod().Name, 
                        new object[] {link, this.LinkShapes[link]});
            }
            if (((points == null) || (count == 0)))
            {
                this.LinkShapes[link] = null;
                return;
            }

            // Endpoint copies can only be recognised when node coordinates exist. Without them the
            // requested range is copied unchanged.
            if (((this.NodeX != null) && (this.NodeY != null)))
            {
                int skipStart = 0;
                int skipEnd = 0;
                // Counts consecutive leading points equal to the from node. Example: input [A, A,
                // P, B], where A is the from node and B the to node, ends with skipStart 2.
                for (
                ; (start + skipStart) < points.Length; 
                skipStart = (skipStart + 1))
                {
                    if (((points[(start + skipStart)].X != this.NodeX[this.Links[link].FromNode]) || 
                    (points[(start + skipStart)].Y != this.NodeY[this.Links[link].FromNode])))
                    {
                        break;
                    }
                }

                // Counts trailing points equal to the to node, walking backwards from the last
                // point of the range. For [A, A, P, B], skipEnd is 1, so remaining is 4 - 2 - 1 =
                // 1 and the stored shape is just [P].
                for (
                ; (((start + count) - 1) - skipEnd) >= 0; 
                skipEnd = (skipEnd + 1))
                {
                    if (((points[(((start + count) - 1) - skipEnd)].X != this.NodeX[this.Links[link].ToNode]) || 
                    (points[(((start + count) - 1) - skipEnd)].Y != this.NodeY[this.Links[link].ToNode])))
                    {
                        break;
                    }
                }

                // Zero or less means nothing lies between the two ends. The shape is then cleared,
                // and the link reads as straight.
                int remaining = ((count - skipStart) - skipEnd);
                if ((remaining > 0))
                {
                    this.LinkShapes[link] = new PointD[remaining];
                    for (int k = 0; (k < remaining); k = (k + 1))
                    {
                        this.LinkShapes[link][k] = points[(k + (start + skipStart))];
                    }
                }
                else
                {
                    this.LinkShapes[link] = null;
                }
            }
            else
            {
                // With no node coordinates, every point in the range is stored, endpoints
                // included.
                this.LinkShapes[link] = new PointD[count];
                for (int k = 0; (k < count); k = (k + 1))
                {
                    this.LinkShapes[link][k] = points[(k + start)];
                }
            }
        }
        
        /// <summary>
        /// Whole-array form. The count is taken from xs.Length, so ys is read for the same number
        /// of entries.
        /// </summary>
        public void SetLinkGeometry(int link, double[] xs, double[] ys)
        {
            this.SetLinkGeometryRange(link, xs, ys, 0, xs.Length);
        }
        
        /// <summary>
        /// Applies the same trimming rules as SetLinkGeometryFromPoints, but reads parallel x and y
        /// arrays. Shape point k takes xs and ys at the same index.
        /// </summary>
        public void SetLinkGeometryRange(int link, double[] xs, double[] ys, int start, int count)
        {
            this.CheckLinkIndex(link);
            // As in the point-array form, an exact two-point copy of the link's ends leaves
            // everything untouched. Count 0 returns here too, so the clearing branch below is
            // reached only when xs or ys is null.
            if (((count == 0) || 
            (((((count == 2) && (this.NodeX != null) && (xs[start] == this.NodeX[this.Links[link].FromNode])) && 
            (xs[(start + 1)] == this.NodeX[this.Links[link].ToNode])) && (ys[start] == this.NodeY[this.Links[link].FromNode])) && 
            (ys[(start + 1)] == this.NodeY[this.Links[link].ToNode]))))
            {
                return;
            }

            if (this.LinkShapes == null)
            {
                this.LinkShapes = new RenroRo.Shared.PointD[this.LinkCapacity][];
            }
            // Logged before the shape is replaced, so the recorded second argument set still holds
            // the old shape array.
            if (this.isLogging)
            {
this.RecordChange(System.Reflection.MethodBase.GetCurrentMethod().Name,
                        new object[] {link, xs, ys, start, count}, 
                        System.Reflection.MethodBase.GetCurrentMethod().Name, 
                        new object[] {link, this.LinkShapes[link]});
            }
            if ((((xs == null) || (ys == null)) || (count == 0)))
            {
                this.LinkShapes[link] = null;
                return;
            }

            if (((this.NodeX != null) && (this.NodeY != null)))
            {
                // skipStart and skipEnd count endpoint copies at the front and back. A point
                // counts only when both its x and y match the node.
                int skipStart = 0;
                int skipEnd = 0;
                for (
                ; ((start + skipStart) < xs.Length); 
                skipStart = (skipStart + 1))
                {
                    if (((xs[(start + skipStart)] != this.NodeX[this.Links[link].FromNode]) || 
                    (ys[(start + skipStart)] != this.NodeY[this.Links[link].FromNode])))
                    {
                        break;
                    }
                }
                for (
                ; ((((start + count) - 1) - skipEnd) >= 0); 
                skipEnd = (skipEnd + 1))
                {
                    if (((xs[(((start + count) - 1) - skipEnd)] != this.NodeX[this.Links[link].ToNode]) || 
                    (ys[(((start + count) - 1) - skipEnd)] != this.NodeY[this.Links[link].ToNode])))
                    {
                        break;
                    }
                }

                // Example: xs [0, 3, 10] and ys [0, 4, 0] with from node (0,0) and to node (10,0)
                // give skipStart 1 and skipEnd 1. The stored shape is the single point (3,4).
                int remaining = ((count - skipStart) - skipEnd);
                if ((remaining > 0))
                {
                    this.LinkShapes[link] = new RenroRo.Shared.PointD[remaining];
                    for (int k = 0; (k < remaining); k = (k + 1))
                    {
                        this.LinkShapes[link][k].X = xs[(k + (start + skipStart))];
                        this.LinkShapes[link][k].Y = ys[(k + (start + skipStart))];
                    }
                }
                else
                {
                    this.LinkShapes[link] = null;
                }
            }
            else
            {
                this.LinkShapes[link] = new RenroRo.Shared.PointD[count];
                for (int k = 0; (k < count); k = (k + 1))
                {
                    this.LinkShapes[link][k].X = xs[(k + start)];
                    this.LinkShapes[link][k].Y = ys[(k + start)];
                }
            }
        }
        
        /// <summary>
        /// Starts from the box spanned by the two end nodes, so the MaxValue/MinValue seeds are
        /// always replaced, then widens it with every shape point. Example: from (0,0), to (10,5)
        /// and shape point (4,8) give xMin 0, yMin 0, xMax 10, yMax 8.
        /// </summary>
        public void GetLinkBounds(int link, out double xMin, out double yMin, out double xMax, out double yMax)
        {
            this.CheckLinkIndex(link);
            xMin = double.MaxValue;
            yMin = double.MaxValue;
            xMax = double.MinValue;
            yMax = double.MinValue;
            double fromX = this.NodeX[this.Links[link].FromNode];
            double fromY = this.NodeY[this.Links[link].FromNode];
            double toX = this.NodeX[this.Links[link].ToNode];
            double toY = this.NodeY[this.Links[link].ToNode];
            if ((fromX < toX))
            {
                xMin = fromX;
                xMax = toX;
            }
            else
            {
                xMin = toX;
                xMax = fromX;
            }

            if ((fromY < toY))
            {
                yMin = fromY;
                yMax = toY;
            }
            else
            {
                yMin = toY;
                yMax = fromY;
            }

            // A straight link's box is just the box of its endpoints.
            if (((this.LinkShapes == null) || (this.LinkShapes[link] == null)))
            {
                return;
            }

            RenroRo.Shared.PointD[] shape = this.LinkShapes[link];
            for (int k = 0; (k < shape.Length); k = (k + 1))
            {
                if ((xMin > shape[k].X))
                {
                    xMin = shape[k].X;
                }
                if ((yMin > shape[k].Y))
                {
                    yMin = shape[k].Y;
                }
                if ((xMax < shape[k].X))
                {
                    xMax = shape[k].X;
                }
                if ((yMax < shape[k].Y))
                {
                    yMax = shape[k].Y;
                }
            }
        }
        
        /// <summary>
        /// Returns the stored interior-only array itself, or null for a straight link. Endpoints
        /// are not included, and writing into the returned array changes the graph's stored shape.
        /// </summary>
        public RenroRo.Shared.PointD[] GetLinkGeometry(int link)
        {
            this.CheckLinkIndex(link);
            if ((this.LinkShapes != null))
            {
                return this.LinkShapes[link];
            }
            return null;
        }
        
        /// <summary>
        /// Builds the full vertex list: from node, interior shape points, to node. Every path
        /// returns a newly allocated array or a clone, which lets GetOrientedGeometry reverse the
        /// result in place without touching LinkShapes.
        /// </summary>
        public RenroRo.Shared.PointD[] GetLinkPoints(int link)
        {
            this.CheckLinkIndex(link);
            if (((this.LinkShapes == null) || (this.LinkShapes[link] == null)))
            {
                // Straight link: only the two endpoint coordinates are returned.
                RenroRo.Shared.PointD[] ends = new RenroRo.Shared.PointD[2];
                ends[0].X = NodeX[Links[link].FromNode];
                ends[0].Y = NodeY[Links[link].FromNode];
                ends[1].X = NodeX[Links[link].ToNode];
                ends[1].Y = NodeY[Links[link].ToNode];
                return ends;
            }
            if (((this.NodeX != null) && (this.NodeY != null)))
            {
                // The length is the shape length plus two. For example, a three-point shape yields
                // five points, with the from node first and the to node last.
                RenroRo.Shared.PointD[] result = new RenroRo.Shared.PointD[this.LinkShapes[link].Length + 2];
                result[0].X = this.NodeX[this.Links[link].FromNode];
                result[0].Y = this.NodeY[this.Links[link].FromNode];
                for (int k = 0; (k < this.LinkShapes[link].Length); k = (k + 1))
                {
                    result[k + 1].X = this.LinkShapes[link][k].X;
                    result[k + 1].Y = this.LinkShapes[link][k].Y;
                }
                result[(result.Length - 1)].X = this.NodeX[this.Links[link].ToNode];
                result[(result.Length - 1)].Y = this.NodeY[this.Links[link].ToNode];
                return result;
            }
            // Without node coordinates, only the stored shape can be returned. Clone gives a new
            // array, so a reversal by a caller leaves the stored one unchanged.
            return ((RenroRo.Shared.PointD[])(this.LinkShapes[link].Clone()));
        }
       
        /// <summary>
        /// Writes the same sequence as GetLinkPoints into caller-owned x and y buffers. Each buffer
        /// is replaced only when it is null or too short, so repeated calls can reuse them. The
        /// return value is the number of valid entries. Buffers may be longer than that, so callers
        /// must loop to the returned count, not to Length.
        /// </summary>
        public int CopyLinkCoordinates(int link, ref double[] xs, ref double[] ys)
        {
            CheckLinkIndex(link);
            if (((LinkShapes == null) || (LinkShapes[link] == null)))
            {
                if (((xs == null) || (xs.Length < 2)))
                {
                    xs = new double[2];
                }
                if (((ys == null) || (ys.Length < 2)))
                {
                    ys = new double[2];
                }
                xs[0] = NodeX[Links[link].FromNode];
                ys[0] = NodeY[Links[link].FromNode];
                xs[1] = NodeX[Links[link].ToNode];
                ys[1] = NodeY[Links[link].ToNode];
                return 2;
            }
            // k is declared once and serves whichever of the two copy loops below runs.
            int length, k = 0;
            if (((this.NodeX != null) && (this.NodeY != null)))
            {
                // Same layout as GetLinkPoints: index 0 is the from node, 1 to length-2 hold the
                // shape, and length-1 is the to node.
                length = this.LinkShapes[link].Length + 2;
                if (((xs == null) || (xs.Length < length)))
                {
                    xs = new double[length];
                }
                if (((ys == null) || (ys.Length < length)))
                {
                    ys = new double[length];
                }
                xs[0] = this.NodeX[this.Links[link].FromNode];
                ys[0] = this.NodeY[this.Links[link].FromNode];
                for (
                ; (k < this.LinkShapes[link].Length); 
                k = (k + 1))
                {
                    xs[k + 1] = this.LinkShapes[link][k].X;
                    ys[k + 1] = this.LinkShapes[link][k].Y;
                }
                xs[(length - 1)] = this.NodeX[this.Links[link].ToNode];
                ys[(length - 1)] = this.NodeY[this.Links[link].ToNode];
                return length;
            }
            // No node coordinates, so only the stored shape points are copied.
            length = this.LinkShapes[link].Length;
            if (((xs == null) || (xs.Length < length)))
            {
                xs = new double[length];
            }
            if (((ys == null) || (ys.Length < length)))
            {
                ys = new double[length];
            }
            for (
            ; (k < length); 
            k = (k + 1))
            {
                xs[k] = this.LinkShapes[link][k].X;
                ys[k] = this.LinkShapes[link][k].Y;
            }
            return length;
        }
        
        /// <summary>
        /// Finds the link joining the two nodes and returns its points ordered from fromNode to
        /// toNode. The list is reversed when the link is stored in the other direction. The
        /// in-place reversal acts on the fresh array from GetLinkPoints, never on LinkShapes.
        /// </summary>
        public RenroRo.Shared.PointD[] GetOrientedGeometry(int fromNode, int toNode)
        {
            this.CheckNodeIndexes(fromNode, toNode);
            int link = this.FindLinkBetween(fromNode, toNode);

            RenroRo.Shared.PointD[] points = this.GetLinkPoints(link);

            // Stored direction already matches the request, so the points are returned in order.
            if (this.Links[link].FromNode == fromNode)
            {
                return points;
            }
            else
            {
                if (points != null)
                {
                    Array.Reverse(points);
                }
                return points;
            }
        }
        
        /// <summary>
        /// Makes a link straight by dropping its stored shape. The old shape is logged first when
        /// logging is on.
        /// </summary>
        public void ClearLinkGeometry(int link)
        {
            this.CheckLinkIndex(link);
            // No shapes have ever been stored, so there is nothing to clear and nothing is logged.
            if ((this.LinkShapes == null))
            {
                return;
            }

            if (this.isLogging)
            {
                      this.RecordChange(System.Reflection.MethodBase.GetCurrentMethod().Name, 
                        new object[]
                        {
                            link
                        }, 
                        System.Reflection.MethodBase.GetCurrentMethod().Name, 
                        new object[]
                        {
                            link, 
                            this.LinkShapes[link]
                        });

            }
            this.LinkShapes[link] = null;
        }

        /// <summary>
        /// Returns the share of the link's planar length that lies before (x, y), where the point
        /// lies on segment number segment, between points[segment] and points[segment + 1]. before
        /// adds the distance back to the segment's start vertex and all earlier segments. after
        /// adds the distance to the next vertex and all later segments. Example: points (0,0),
        /// (10,0), (20,0), segment 1 and point (15,0) give before 15 and after 5, so the result is
        /// 0.75. If both sums are 0, the division yields NaN.
        /// </summary>
        public double ComputeShareAtNode(int link, int segment, double x, double y)
        {
            RenroRo.Shared.PointD[] points = this.GetLinkPoints(link);
            double before = 0;
            double after = 0;

            before = before + this.calculator.GetPlanarDistance(x, y, points[segment].X, points[segment].Y);
            after = after + this.calculator.GetPlanarDistance(x, y, points[segment + 1].X, points[segment + 1].Y);

            // Adds the lengths of segments 0 to segment - 1, walking back toward the first vertex.
            for (int k = segment; k > 0; k--)
            {
                before = before + this.calculator.GetPlanarDistance(points[k].X, points[k].Y, points[k - 1].X, points[k - 1].Y);
            }
            // Adds the lengths of segments after the given one, up to the last vertex.
            for (int k = segment + 1; k < (points.Length - 1); k++)
            {
                after = after + this.calculator.GetPlanarDistance(points[k].X, points[k].Y, points[k + 1].X, points[k + 1].Y);
            }
            return before / (before + after);
        }
        /// <summary>
        /// Finds the point lying at the given fraction of the polyline's total length, as measured
        /// by calculator.GetPathLength, and reports the index of the segment holding it. Returns
        /// true only when a point was interpolated. Fractions near the ends snap to the first
        /// vertex (segment 0) or the last vertex (segment points.Length - 1) and return false. The
        /// split methods use that segment value to decide which side receives the whole line.
        /// </summary>
        public bool FindPointAtFraction(RenroRo.Shared.PointD[] points, double fraction, out int segment, out double x,
    out double y)
        {
            if ((points == null))
            {
                throw new RenroRo.Shared.InvalidArgumentRouteException(StringTable.CachedString704());
            }
            // Fractions below Tolerance are treated as the start of the line.
            if ((fraction < Tolerance))
            {
                segment = 0;
                x = points[segment].X;
                y = points[segment].Y;
                return false;
            }
            // Fractions above 0.999 are treated as the end of the line.
            if ((fraction > 0.999))
            {
                segment = (points.Length - 1);
                x = points[segment].X;
                y = points[segment].Y;
                return false;
            }

            double walked = 0;
            double total = this.calculator.GetPathLength(points);
            double previous = 0;
            int k = 0;
            for (
            ; (k < (points.Length - 1)); 
            k = (k + 1))
            {
                // next is the cumulative length through the end of segment k. The first segment
                // whose end reaches the target total * fraction holds the point.
                double next = (
                    walked + this.calculator.GetPlanarDistance(points[k].X, points[k].Y, points[k + 1].X, points[
                        k + 1].Y));
                if ((next >= (total * fraction)))
                {
                    // ratio is how far along segment k the target lies, measured from previous,
                    // the cumulative length at the segment's start. Example: segments of 4 and 6
                    // with fraction 0.5 give a target of 5. Segment 0 ends at 4, short of 5, so
                    // segment 1 is used with ratio (5 - 4) / (10 - 4) = 1/6.
                    double ratio = (((total * fraction) - previous) / (next - previous));
                    x = (((points[k + 1].X - points[k].X) * ratio) + points[k].X);
                    y = (((points[k + 1].Y - points[k].Y) * ratio) + points[k].Y);
                    segment = k;
                    return true;
                }
                walked = next;
                previous = next;
            }

            // Reached only if the summed segment lengths never reach the target. The last vertex
            // is returned, with false.
            segment = (points.Length - 1);
            x = points[segment].X;
            y = points[segment].Y;

            return false;
        }

        /// <summary>
        /// Link form of FindPointAtFraction. It uses the full point list including the endpoints,
        /// so segment indexes count from the from node.
        /// </summary>
        public bool FindPointOnLink(int link, double fraction, out int segment, out double x, out double y)
        {
            this.CheckLinkIndex(link);
            return this.FindPointAtFraction(this.GetLinkPoints(link), fraction, out segment, out x, out y);
        }
        
        /// <summary>
        /// Splits a polyline into two that share the interpolated point. first holds points[0] to
        /// points[segment] followed by the split point. second holds the split point followed by
        /// points[segment + 1] onward. When no interior point is found, the whole line goes to
        /// first (start side) or second (end side), the other is null, and false is returned; the
        /// input array itself is handed back in that case. Example: P0, P1, P2 split on segment 1
        /// at S gives first P0, P1, S and second S, P2.
        /// </summary>
        public bool SplitPolylineAtFraction(RenroRo.Shared.PointD[] points, double fraction, out RenroRo.Shared.PointD[] first,
    out RenroRo.Shared.PointD[] second)
        {
            if ((points == null))
            {
                throw new RenroRo.Shared.InvalidOperationRouteException(StringTable.GetEntry705());
            }
            // Near the start, first receives the whole line and second is null. Near the end it is
            // the other way round.
            if ((fraction < Tolerance))
            {
                first = points;
                second = null;
                return false;
            }
            if ((fraction > 0.999))
            {
                first = null;
                second = points;
                return false;
            }

            double x;
            double y;
            int segment;
            // The interpolation itself can also fail. It then reports segment 0 or the last index,
            // which picks the side that receives the whole line.
            if ((!this.FindPointAtFraction(points, fraction, out segment, out x, out y)))
            {
                if ((segment == 0))
                {
                    first = points;
                    second = null;
                }
                else
                {
                    first = null;
                    second = points;
                }
                return false;
            }

            // first has room for segment + 1 original vertices plus the split point.
            first = new RenroRo.Shared.PointD[segment + 2];
            for (int k = 0; (k <= segment); k = (k + 1))
            {
                first[k] = points[k];
            }
            first[segment + 1] = new PointD(x, y);

            // second has room for the split point plus the points.Length - segment - 1 vertices
            // after the split segment.
            second = new RenroRo.Shared.PointD[points.Length - segment];
            second[0].X = x;
            second[0].Y = y;
            for (int k = 1; (k < (points.Length - segment)); k = (k + 1))
            {
                second[k] = points[k + segment];
            }

            return true;
        }

        
        /// <summary>
        /// Same split as SplitPolylineAtFraction, applied to the link's full point list, so both
        /// halves include the original endpoint coordinates. The interpolation goes through
        /// FindPointOnLink, which rebuilds the point list rather than reusing the local array.
        /// </summary>
        public bool SplitLinkGeometry(int link, double fraction, out RenroRo.Shared.PointD[] first,
    out RenroRo.Shared.PointD[] second)
        {
            this.CheckLinkIndex(link);
            RenroRo.Shared.PointD[] points = this.GetLinkPoints(link);
            if ((points == null))
            {
                throw new RenroRo.Shared.InvalidOperationRouteException(StringTable.GetEntry705());
            }
            if ((fraction < Tolerance))
            {
                first = points;
                second = null;
                return false;
            }
            if ((fraction > 0.999))
            {
                first = null;
                second = points;
                return false;
            }

            double x;
            double y;
            int segment;
            if ((!this.FindPointOnLink(link, fraction, out segment, out x, out y)))
            {
                if ((segment == 0))
                {
                    first = points;
                    second = null;
                }
                else
                {
                    first = null;
                    second = points;
                }
                return false;
            }

            first = new RenroRo.Shared.PointD[segment + 2];
            for (int k = 0; (k <= segment); k = (k + 1))
            {
                first[k] = points[k];
            }
            first[segment + 1] = new PointD(x, y);

            second = new RenroRo.Shared.PointD[points.Length - segment];
            second[0].X = x;
            second[0].Y = y;
            for (int k = 1; (k < (points.Length - segment)); k = (k + 1))
            {
                second[k] = points[k + segment];
            }

            return true;
        }

        
        /// <summary>
        /// Inserts a new node at the given fraction along a link and replaces the link with two
        /// links through it, returning the new node. Fractions at or near either end return the
        /// existing from or to node and leave the graph unchanged. Everything runs inside the write
        /// lock, released in finally, even when an exception is thrown.
        /// </summary>
        public int SplitLink(int link, double fraction)
        {

            this.rwLock.EnterWriteLock(false);
            try
            {

                this.CheckLinkIndex(link);
                // cacheValid is set back to this saved value just before returning, whatever the
                // calls in between leave it as.
                bool wasValid = this.cacheValid;

                // The new node needs a position, so a graph without coordinates cannot be split.
                if (!this.HasCoordinates)
                {
                    throw new RenroRo.Shared.InvalidOperationRouteException(StringTable.GetEntry706());
                }

                if ((fraction < Tolerance))
                {
                    return this.Links[link].FromNode;
                }
                if ((fraction > 0.999))
                {
                    return this.Links[link].ToNode;
                }
                
                double startX;
                double startY;
                double endX;
                double endY;

                int startNode = this.GetStartNode(link);
                int endNode = this.GetEndNode(link);

                this.GetNodeCoordinates(startNode, out startX, out startY);
                this.GetNodeCoordinates(endNode, out endX, out endY);

                // The stored length is divided in proportion to the fraction. Example: length 100
                // with fraction 0.3 gives 30 and 70.
                double firstLength = (this.Links[link].Length * fraction);
                double secondLength = (this.Links[link].Length * (1 - fraction));
                // The old link's attributes are captured now, before any new nodes or links exist.
                // Speed and name are read only when the graph carries them.
                LinkState state = this.Links[link].LinkStatus;
                ushort speed = this.HasWeights ? this.GetSpeedLimit(link) : ((ushort)(0));
                string name = this.HasLinkNames ? this.GetName(link) : null;
                int lanes = this.Links[link].Lanes;
                RenroRo.Network.BaseRoadType roadType = ((this.LinkRoadTypes == null) ? RenroRo.Network.BaseRoadType.Unknown : this.LinkRoadTypes[link]);
                int segment;
                double splitX;
                double splitY;
                // The split point and geometry halves are computed from the original link, before
                // anything is added or opened.
                this.FindPointOnLink(link, fraction, out segment, out splitX, out splitY);
                PointD[] firstShape = null;
                PointD[] secondShape = null;
                if ((this.GetLinkPoints(link) != null))
                {
                    this.SplitLinkGeometry(link, fraction, out firstShape, out secondShape);
                }

                // The new node and both new links are created before the original link is passed
                // to OpenLink. Only after that are coordinates and attributes applied.
                int newNode = this.AddNode();
                int firstLink = this.CreateLink(startNode, newNode, firstLength);
                int secondLink = this.CreateLink(newNode, endNode, secondLength);

                this.OpenLink(link);

                this.SetNodeCoordinates(newNode, splitX, splitY);
                this.SetLinkState(firstLink, state);
                if (this.HasWeights)
                {
                    this.SetSpeedLimit(firstLink, speed);
                    this.SetSpeedLimit(secondLink, speed);
                }
                this.SetLinkState(secondLink, state);
                if (this.HasLinkIndices)
                {
                    // The subnet value is read from the original link after OpenLink has been
                    // called on it.
                    this.SetLinkSubnet(firstLink, this.GetLinkSubnet(link));
                    this.SetLinkSubnet(secondLink, this.GetLinkSubnet(link));
                }
                // The new node takes the node flags only when both end nodes share the same flags.
                if ((this.HasNodeTypes && (this.GetNodeFlags(startNode) == this.GetNodeFlags(endNode))))
                {
                    this.SetNodeFlags(newNode, this.GetNodeFlags(startNode));
                }
                // The name is copied only when it is present and differs from a particular table
                // string.
                if ((((this.HasLinkNames && (name != null)) && 
                    (name != StringTable.GetString113()))))
                {
                    this.SetName(firstLink, name);
                    this.SetName(secondLink, name);
                }
                if (this.HasBaseRoadTypes)
                {
                    this.SetRoadType(firstLink, roadType);
                    this.SetRoadType(secondLink, roadType);
                }

                // Lane counts are copied unconditionally to both new links.
                this.Links[firstLink].Lanes = lanes;
                this.Links[secondLink].Lanes = lanes;

                // Each half is a full point list from SplitLinkGeometry, so it includes the
                // coordinates of its end nodes.
                if ((firstShape != null))
                {
                    this.SetLinkShape(firstLink, firstShape);
                }
                if ((secondShape != null))
                {
                    this.SetLinkShape(secondLink, secondShape);
                }
                this.cacheValid = wasValid;
                return newNode;
            }
            finally
            {
                this.rwLock.ExitWriteLock();
            }

        }

        /// <summary>
        /// Reports, without throwing, whether MergeLinks would accept the pair. It checks the same
        /// conditions in the same order: equal flags, names, link bits and road types; both links
        /// active; exactly two active links at the shared node; and no existing link between the
        /// outer ends.
        /// </summary>
        public bool CanMergeLinks(int first, int second)
        {
            this.CheckLinkIndexes(first, second);
            if ((this.Links[first].Flags != this.Links[second].Flags))
            {
                return false;
            }
            // Names are stored as char arrays and are compared as strings built from them.
            if (((this.LinkNames != null) && (new string(this.LinkNames[first]) != new string(this.LinkNames[second]))))
            {
                return false;
            }
            if (((this.LinkBits != null) && (this.LinkBits[first] != this.LinkBits[second])))
            {
                return false;
            }
            if (((this.LinkRoadTypes != null) && (this.LinkRoadTypes[first] != this.LinkRoadTypes[second])))
            {
                return false;
            }
            if ((!(this.IsLinkActive(first) && this.IsLinkActive(second))))
            {
                return false;
            }

            int outerStart;
            int middle;
            int outerEnd;
            // Yields the far node of first, the node the two links share, and the far node of
            // second.
            this.GetAdjacentLinkEnds(first, second, out outerStart, out middle, out outerEnd);
            if ((this.CountActiveLinks(middle) != 2))
            {
                return false;
            }
            // FindLinkBetween returns -1 when no link joins the nodes. Any other value means a
            // merge would duplicate an existing connection.
            if ((this.FindLinkBetween(outerStart, outerEnd) != -1))
            {
                return false;
            }
            return true;
        }

        
        /// <summary>
        /// Replaces two links meeting at a node of degree two with one link from outerStart to
        /// outerEnd, and removes the middle node. Each failed precondition throws, using the same
        /// tests as CanMergeLinks. The new link's length is the sum of the two lengths. Its
        /// attributes come from first, and its direction is first's direction re-expressed for a
        /// link running from outerStart.
        /// </summary>
        public int MergeLinks(int first, int second)
        {
            
            this.rwLock.EnterWriteLock(false);
            try
            {

                this.CheckLinkIndexes(first, second);

                if ((this.Links[first].Flags != this.Links[second].Flags))
                {
                    throw new InvalidOperationRouteException(StringTable.GetEntry707());
                }
                if (((this.LinkNames != null) && (new string(this.LinkNames[first]) != new string(this.LinkNames[second]))))
                {
                    throw new InvalidOperationRouteException(StringTable.GetEntry708());
                }
                if (((this.LinkBits != null) && (this.LinkBits[first] != this.LinkBits[second])))
                {
                    throw new InvalidOperationRouteException(StringTable.GetEntry709());
                }
                if (((this.LinkRoadTypes != null) && (this.LinkRoadTypes[first] != this.LinkRoadTypes[second])))
                {
                    throw new InvalidOperationRouteException(StringTable.GetEntry710());
                }
                if ((!(this.IsLinkActive(first) && this.IsLinkActive(second))))
                {
                    throw new InvalidOperationRouteException(StringTable.GetEntry711());
                }

                int outerStart;
                int middle;
                int outerEnd;
                this.GetAdjacentLinkEnds(first, second, out outerStart, out middle, out outerEnd);

                if ((this.CountActiveLinks(middle) != 2))
                {
                    throw new InvalidOperationRouteException(StringTable.GetEntry712());
                }
                if ((this.FindLinkBetween(outerStart, outerEnd) != -1))
                {
                    throw new InvalidOperationRouteException(StringTable.GetEntry713());
                }

                // If first already runs from outerStart, its state is kept. Otherwise it is stored
                // toward outerStart, so its one-way states are swapped. Example: first stored
                // middle to outerStart as OneWayFromTo becomes OneWayToFrom.
                LinkState state = RenroRo.Network.LinkState.TwoWay;
                if ((this.Links[first].FromNode == outerStart))
                {
                    state = this.Links[first].LinkStatus;
                }
                else if ((this.Links[first].LinkStatus == RenroRo.Network.LinkState.TwoWay))
                {
                    state = RenroRo.Network.LinkState.TwoWay;
                }
                else if ((this.Links[first].LinkStatus == RenroRo.Network.LinkState.OneWayFromTo))
                {
                    state = RenroRo.Network.LinkState.OneWayToFrom;
                }
                else
                {
                    state = RenroRo.Network.LinkState.OneWayFromTo;
                }

                // Both halves are oriented to run outerStart, middle, outerEnd before they are
                // joined.
                RenroRo.Shared.PointD[] firstPoints = this.GetOrientedGeometry(outerStart, middle);
                RenroRo.Shared.PointD[] secondPoints = this.GetOrientedGeometry(middle, outerEnd);
                List<RenroRo.Shared.PointD> merged = new List<RenroRo.Shared.PointD>(firstPoints);
                // If first's last point is not exactly the middle node, the middle coordinate is
                // added so the merged line still passes through it.
                if ((this.NodeX != null) && (this.NodeY != null))
                {
                    double middleX = this.NodeX[middle];
                    double middleY = this.NodeY[middle];
                    if ((((firstPoints[firstPoints.Length - 1].X != middleX) || 
                        (firstPoints[firstPoints.Length - 1].Y != middleY))))
                    {
                        merged.Add(new PointD(middleX, middleY));
                    }
                }

                // A point of the second half equal to the current last merged point is skipped,
                // which drops the repeated middle vertex. Only consecutive duplicates are removed.
                for (int k = 0; (k < secondPoints.Length); k++)
                {
                    if ((((secondPoints[k].X != merged[merged.Count - 1].X) || 
                        (secondPoints[k].Y != merged[merged.Count - 1].Y))))
                    {
                        merged.Add(secondPoints[k]);
                    }
                }

                // All values for the new link are captured here, before OpenLink and RemoveNode
                // change the two old links and the middle node.
                double length = (this.Links[first].Length + this.Links[second].Length);
                int bits = (this.LinkBits == null) ? 0 : this.LinkBits[first];
                int lanes = this.Links[first].Lanes;
                ushort flags = this.Links[first].Flags;
                // When the graph has no names, a table string is used as the name.
                string name = (this.LinkNames == null) ? StringTable.GetString113() : new string(this.LinkNames[first]);
                RenroRo.Network.BaseRoadType roadType = ((this.LinkRoadTypes == null) ? RenroRo.Network.BaseRoadType.Unknown : this.LinkRoadTypes[first]);

                this.OpenLink(first);
                this.OpenLink(second);
                this.RemoveNode(middle);

                // AddRoadNamed creates the link with the captured direction. Bits, flags, lanes,
                // road type and shape are applied to it afterwards.
                int newLink = this.AddRoadNamed(outerStart, outerEnd, name, length, state);

                if (this.LinkBits != null)
                {
                    this.LinkBits[newLink] = bits;
                }
                this.Links[newLink].Flags = flags;
                this.Links[newLink].Lanes = lanes;
                if (this.LinkRoadTypes != null)
                {
                    this.LinkRoadTypes[newLink] = roadType;
                }

                // The merged list includes both outer endpoint coordinates as well as every
                // interior point.
                this.SetLinkShape(newLink, merged.ToArray());

                return newLink;
            }
            finally
            {
                this.rwLock.ExitWriteLock();
            }


        }

        /// <summary>
        /// Refreshes one cached StorageInfo instance on every read, under the read lock, and
        /// returns that same object. Every caller therefore shares it, and a later read overwrites
        /// values an earlier caller still holds.
        /// </summary>
        public RenroRo.Network.StorageInfo Storage
        {
            get
            {
                this.rwLock.EnterReadLock();
                try
                {

                    if ((this.storageInfo == null))
                    {
                        this.storageInfo = new StorageInfo();
                    }

                    this.storageInfo.NrNodes = this.NodeCount2;
                    this.storageInfo.NrLinks = this.LinkCount2;
                    this.storageInfo.DistanceUnit = this.calculator.GetDistanceUnit();
                    this.storageInfo.CoordinateUnit = this.calculator.GetCoordinateUnit();
                    this.storageInfo.SpeedUnit = this.calculator.GetSpeedUnit();
                    this.storageInfo.Version = new StorageFileVersion();
                    this.storageInfo.CompactNetworkFile = this.HasExternalData;

                    // Without bounds, the extent fields are set to -1 and the distance scales to
                    // 0.
                    if ((this.Bounds != null))
                    {
                        this.storageInfo.MapWidth = this.Bounds.MapWidth;
                        this.storageInfo.MapHeight = this.Bounds.MapHeight;
                        this.storageInfo.XMin = this.Bounds.MinX;
                        this.storageInfo.YMin = this.Bounds.MinY;
                        this.storageInfo.XMax = this.Bounds.MaxX;
                        this.storageInfo.YMax = this.Bounds.MaxY;

                        double xScale;
                        double yScale;
                        // Distance units per coordinate unit come from DistanceGrid for the
                        // current bounds.
                        this.DistanceGrid.GetScalesFor(this.Bounds, out xScale, out yScale);
                        this.storageInfo.DistanceUnitsPerXCoord = xScale;
                        this.storageInfo.DistanceUnitsPerYCoord = yScale;
                    }
                    else
                    {
                        this.storageInfo.MapWidth = -1;
                        this.storageInfo.MapHeight = -1;
                        this.storageInfo.XMin = -1;
                        this.storageInfo.YMin = -1;
                        this.storageInfo.XMax = -1;
                        this.storageInfo.YMax = -1;

                        this.storageInfo.DistanceUnitsPerXCoord = 0;
                        this.storageInfo.DistanceUnitsPerYCoord = 0;
                    }

                    this.storageInfo.NodesHasCoord = this.HasCoordinates;
                    this.storageInfo.NodesHasCost = this.HasLengths;
                    this.storageInfo.NodesHasFlag = this.HasNodeTypes;
                    this.storageInfo.NodesHasExtraData = this.HasExtraNodeData;
                    this.storageInfo.LinksHasFlag = this.HasLinkIndices;
                    this.storageInfo.LinksHasExtraData = this.HasExtraLinkData;
                    this.storageInfo.LinksHasGeometry = this.HasLinkShapes;
                    this.storageInfo.LinksHasName = this.HasLinkNames;
                    this.storageInfo.LinksHasSpeed = this.HasWeights;
                    this.storageInfo.LinksHasRoadTypes = this.HasBaseRoadTypes;
                    this.storageInfo.LinksHasTurnRestrictions = this.HasExtraFlags;
                    this.storageInfo.LinksHasSubnetId = this.HasFlags;
                    this.storageInfo.HasRoadTypeList = this.HasRoadClasses;
                    this.storageInfo.XIsReversed = this.DistanceGrid.HasNegativeX;
                    this.storageInfo.YIsReversed = this.DistanceGrid.HasNegativeY;
                    this.storageInfo.DynamicLoader = this.loaderSettings;

                    return this.storageInfo;
                }
                finally
                {
                    this.rwLock.ExitReadLock();
                }
            }
        }

        /// <summary>
        /// Divides Extent() into GridWidth by GridHeight cells, indexed [column, row], all
        /// unloaded. Each cell's minimum edge is copied from its left or lower neighbour's maximum
        /// edge, so adjacent cells share identical boundaries. Maximum edges are computed from the
        /// extent. Example: XMin 0, width 100 and GridWidth 4 give column edges 0, 25, 50, 75, 100.
        /// The column loop runs outside the row loop, so both neighbours are filled before they are
        /// read.
        /// </summary>
        RenroRo.Network.DynamicLoaderCell[,] BuildLoaderCells()
        {
            RenroRo.Network.DynamicLoaderCell[,] cells = new RenroRo.Network.DynamicLoaderCell[this.loaderSettings.GridWidth, this.loaderSettings.GridHeight];
            for (int column = 0; (column < this.loaderSettings.GridWidth); column = (column + 1))
            {
                for (int row = 0; (row < this.loaderSettings.GridHeight); row = (row + 1))
                {
                    // The cell name joins two table strings with the column and row numbers.
                    cells[column, row].Name = (StringTable.GetEntry713() + (column + (StringTable.GetEntry714() + row)));
                    if ((column == 0))
                    {
                        cells[column, row].XMin = this.Extent().XMin;
                    }
                    else
                    {
                        cells[column, row].XMin = cells[(column - 1), row].XMax;
                    }
                    if ((row == 0))
                    {
                        cells[column, row].YMin = this.Extent().YMin;
                    }
                    else
                    {
                        cells[column, row].YMin = cells[column, (row - 1)].YMax;
                    }

                    cells[column, row].XMax = (((this.Extent().Width * (column + 1)) / this.loaderSettings.GridWidth) + this.Extent().XMin);
                    cells[column, row].YMax = (((this.Extent().Height * (row + 1)) / this.loaderSettings.GridHeight) + this.Extent().YMin);
                    cells[column, row].IsLoaded = false;
                }
            }

            return cells;
        }
        
        /// <summary>
        /// Lists the loaded cells in column-major order: all rows of column 0, then column 1, and
        /// so on. Throws unless the graph uses the divided loader.
        /// </summary>
        public System.Collections.Generic.List<RenroRo.Network.DynamicLoaderCell> GetLoadedCells()
        {
            if ((this.HasDividedLoader == false))
            {
                throw new InvalidOperationRouteException(StringTable.GetEntry715());
            }

            List<RenroRo.Network.DynamicLoaderCell> loaded = new List<RenroRo.Network.DynamicLoaderCell>();
            for (int column = 0; (column < this.loaderSettings.GridWidth); column = (column + 1))
            {
                for (int row = 0; (row < this.loaderSettings.GridHeight); row = (row + 1))
                {
                    if (this.loaderCells[column, row].IsLoaded)
                    {
                        loaded.Add(this.loaderCells[column, row]);
                    }
                }
            }
            return loaded;
        }
        
        /// <summary>
        /// Returns the cell at the given indexes. Indexes outside the grid throw from the array
        /// access.
        /// </summary>
        public RenroRo.Network.DynamicLoaderCell GetLoaderCell(int column, int row)
        {
            if ((this.loaderCells == null))
            {
                throw new InvalidOperationRouteException(StringTable.GetEntry716());
            }
            return this.loaderCells[column, row];
        }
        
        /// <summary>
        /// Checks the point against this.bounds, edges included, before resolving its cell with
        /// FindCellIndex. Points outside throw.
        /// </summary>
        public RenroRo.Network.DynamicLoaderCell GetLoaderCellAt(double x, double y)
        {
            if ((((x >= this.bounds.MinX) && (x <= this.bounds.MaxX)) && 
            ((y >= this.bounds.MinY) && (y <= this.bounds.MaxY))))
            {
                int column;
                int row;
                this.FindCellIndex(x, y, out column, out row);
                return this.loaderCells[column, row];
            }
            else
            {
                throw new InvalidArgumentRouteException(StringTable.GetEntry717());
            }
        }

        /// <summary>
        /// Replaces one table string with another in the name and appends a third.
        /// </summary>
        public string FormatCellFileName(string name)
        {
            return name.Replace(StringTable.GetString121(), StringTable.GetEntry714()) + StringTable.GetEntry718();
        }
                
        /// <summary>
        /// Computes the cell from the point's proportional position in this.bounds, then corrects
        /// the result by at most one step against the stored cell edges. Example: MinX 0, width
        /// 100, GridWidth 4 and x 60 give column (int)(4 * 60 / 100) = 2.
        /// </summary>
        public void FindCellIndex(double x, double y, out int column, out int row)
        {
            if (((this.loaderSettings == null) || (this.loaderCells == null)))
            {
                throw new InvalidOperationRouteException(StringTable.GetEntry719());
            }
            column = (int)(this.loaderSettings.GridWidth *
                            (x - this.bounds.MinX) /
                            this.bounds.Width);
            row = (int)(this.loaderSettings.GridHeight *
                            (y - this.bounds.MinY) /
                            this.bounds.Height);

            // A point exactly on the maximum edge computes index GridWidth (or GridHeight), one
            // past the grid, so it is moved back into the last cell. Example: x 100 gives 4, which
            // becomes 3.
            if ((x == this.bounds.MaxX))
            {
                column--;
            }
            if ((y == this.bounds.MaxY))
            {
                row--;
            }

            // Anything still outside the grid after that adjustment throws.
            if (((column < 0) || (column >= this.loaderSettings.GridWidth)) || 
            ((row < 0) || (row >= this.loaderSettings.GridHeight)))
            {
                throw new InvalidOperationRouteException(StringTable.GetEntry720());
            }

            // The proportional index can land one cell off from the stored edges, which come from
            // a different calculation. Each step is guarded so the index stays inside the grid.
            if (((this.loaderCells[column, row].XMax < x) && 
            (column < (this.loaderSettings.GridWidth - 1))))
            {
                column++;
            }
            if (((this.loaderCells[column, row].XMin > x) && (column > 0)))
            {
                column--;
            }
            if (((this.loaderCells[column, row].YMax < y) && 
            (row < (this.loaderSettings.GridHeight - 1))))
            {
                row++;
            }
            if (((this.loaderCells[column, row].YMin > y) && (row > 0)))
            {
                row--;
            }
        }
        
        /// <summary>
        /// Returns the target node for a source node, creating it on first request. On creation it
        /// copies whatever coordinates, weight, tag and flags the source graph carries, plus the
        /// node status. nodeMap is indexed by source node, with -1 meaning not yet copied. The map
        /// is updated here, so with one map each source node is copied into target at most once.
        /// </summary>
        private int EnsureNodeCopied(RoadGraph target, int node, int[] nodeMap)
        {
            if ((nodeMap[node] == - 1))
            {
                int newNode = target.AddNode();
                nodeMap[node] = newNode;
                if (this.HasCoordinates)
                {
                    target.SetNodeCoordinates(newNode, this.NodeX[node], this.NodeY[node]);
                }
                if (this.HasLengths)
                {
                    target.SetNodeWeight(newNode, this.NodeCosts[node]);
                }
                if (this.HasExtraNodeData)
                {
                    target.SetNodeTag(newNode, this.ExtraNodeData[node]);
                }
                if (this.HasNodeTypes)
                {
                    target.SetNodeFlags(newNode, this.NodeFlags[node]);
                }

                target.Nodes[newNode].NodeStatus = this.Nodes[node].NodeStatus;

                return newNode;
            }
            else
            {
                return nodeMap[node];
            }
        }

        /// <summary>
        /// Copies the attributes of link source in this graph onto an existing link in target.
        /// Lanes are set to -1 instead of being copied. The shape is copied only when withShape is
        /// set, so clipped pieces can supply their own shape.
        /// </summary>
        private void CopyLinkTo(RoadGraph target, int source, int link, bool withShape)
        {
            target.Links[link].Flags = this.Links[source].Flags;
            target.Links[link].LinkStatus = this.Links[source].LinkStatus;
            target.Links[link].Lanes = -1;
            target.Links[link].Priority = this.Links[source].Priority;

            if (this.HasExtraLinkData)
            {
                target.SetValue(link, this.ExtraLinkData[source]);
            }
            if (this.HasLinkIndices)
            {
                target.SetLinkSubnet(link, this.LinkBits[source]);
            }
            if ((this.HasLinkShapes & withShape))
            {
                target.SetLinkShape(link, this.LinkShapes[source]);
            }
            if (this.HasLinkNames)
            {
                target.SetNameChars(link, this.LinkNames[source]);
            }
            if (this.HasBaseRoadTypes)
            {
                target.SetRoadType(link, this.LinkRoadTypes[source]);
            }
        }
               
        /// <summary>
        /// Copies a link into target, clipped to the rectangle clip. When every vertex is either
        /// inside clip or outside this.bounds, the whole link is copied with its shape. Otherwise
        /// each vertex is labelled inside, on edge or outside, and the points where segments cross
        /// the clip boundary are inserted as on-edge points. Each run of at least two non-outside
        /// points becomes a new link. A run that does not start at the first vertex or end at the
        /// last gets a new node there, marked Edge when markEdges is set.
        /// </summary>
        private void ClipLinkToBounds(RoadGraph target, RenroRo.Shared.RectangleD clip, int link, int[] nodeMap, bool markEdges)
        {

            int fromNode = this.Links[link].FromNode;
            int toNode = this.Links[link].ToNode;
            int newFrom;
            int newTo;
            int newLink;
            // points is a new array, so the epsilon nudges applied below alter this copy and not
            // the stored shape.
            PointD[] points = this.GetOrientedGeometry(fromNode, toNode);

            bool inVicinity = true;
            for (int k = 0; k < points.Length; k++)
            {
                // Only a vertex outside clip but inside this.bounds forces clipping. Vertices
                // beyond the graph's own bounds are ignored here.
                if (!clip.IsInside(points[k]) && this.bounds.Contains(points[k]))
                {
                    inVicinity = false;
                    break;
                }
            }

            if (inVicinity)
            {
                if (nodeMap[fromNode] == -1)
                {
                    newFrom = this.EnsureNodeCopied(target, fromNode, nodeMap);
                }
                else
                {
                    newFrom = nodeMap[fromNode];
                }
                if (nodeMap[toNode] == -1)
                {
                    newTo = this.EnsureNodeCopied(target, toNode, nodeMap);
                }
                else
                {
                    newTo = nodeMap[toNode];
                }

                newLink = target.CreateLink(newFrom, newTo, this.Links[link].Length);
                this.CopyLinkTo(target, link, newLink, true);
                return;
            }

            List<ClipPoint> clipPoints = new List<ClipPoint>();
            ClipPoint vertex = default(ClipPoint);
            ClipPoint crossing = default(ClipPoint);
            double x1, y1, x2, y2;
            int onEdgeCount = 0;
            int insideCount = 0;
            // Builds clipPoints in path order: each vertex with its zone and whether it lies in
            // this.bounds, followed by any crossings on the segment to the next vertex.
            for (int k = 0; k < points.Length; k++)
            {
                vertex.X = points[k].X;
                vertex.Y = points[k].Y;
                vertex.IsValid = this.bounds.Contains(points[k].X, points[k].Y);
                // The edge test comes first, so a vertex on the boundary counts as on edge rather
                // than inside.
                if (clip.OnEdge(points[k]))
                {
                    vertex.Zone = Mode.OnEdge;
                    onEdgeCount++;
                }
                else if (clip.IsInside(points[k]))
                {
                    vertex.Zone = Mode.Inside;
                    insideCount++;
                }
                else
                {
                    vertex.Zone = Mode.Outside;
                }
                clipPoints.Add(vertex);

                if (k < points.Length - 1)
                {
                    // When both ends of a horizontal or vertical segment lie on the clip edge, no
                    // crossings are computed for that segment. If the next vertex sits on a
                    // vertical side with the same X, its X is nudged by MyMath.GetSmallEpsilon. If
                    // it sits on a horizontal side with the same Y, its Y is nudged instead. The
                    // nudged value is what the next iteration classifies.
                    if (vertex.Zone == Mode.OnEdge && clip.OnEdge(points[k + 1]))
                    {
                        if (points[k].X == points[k + 1].X || points[k].Y == points[k + 1].Y)
                        {
                            if (points[k + 1].X == clip.XMin || points[k + 1].X == clip.XMax)
                            {
                                if (points[k + 1].X == points[k].X)
                                {
                                    points[k + 1].X = points[k + 1].X + MyMath.GetSmallEpsilon(points[k + 1].X * 1000);
                                    continue;
                                }
                            }

                            if ((points[k + 1].Y == clip.YMin || points[k + 1].Y == clip.YMax) && points[k + 1].Y == points[k].Y)
                            {
                                points[k + 1].Y = points[k + 1].Y + MyMath.GetSmallEpsilon(points[k + 1].Y * 1000);
                            }
                            continue;
                        }
                    }
                    // ClipSegment gives the part of the segment inside clip as (x1,y1) to (x2,y2).
                    // Either end that differs from both original vertices is a boundary crossing
                    // and is added between them in path order.
                    if (clip.ClipSegment(points[k].X, points[k].Y, points[k + 1].X, points[k + 1].Y, out x1, out y1, out x2, out y2))
                    {
                        if (x1 != points[k].X || y1 != points[k].Y)
                        {
                            if (x1 != points[k + 1].X || y1 != points[k + 1].Y)
                            {
                                crossing.X = x1;
                                crossing.Y = y1;
                                crossing.IsValid = this.bounds.Contains(x1, y1);
                                crossing.Zone = Mode.OnEdge;
                                clipPoints.Add(crossing);
                                onEdgeCount++;
                            }
                        }

                        if (x2 != points[k].X || y2 != points[k].Y)
                        {
                            if (x2 != points[k + 1].X || y2 != points[k + 1].Y)
                            {
                                crossing.X = x2;
                                crossing.Y = y2;
                                crossing.IsValid = this.bounds.Contains(x2, y2);
                                crossing.Zone = Mode.OnEdge;
                                clipPoints.Add(crossing);
                                onEdgeCount++;
                            }
                        }
                    }
                }
            }

            // A link with no inside vertex and fewer than two edge points produces nothing in
            // target.
            if (insideCount > 0 || onEdgeCount >= 2)
            {
                int index = 0;
                int first = -1;
                int last = -1;
                // First pass over clipPoints. A run that starts at an on-edge point, continues
                // only through outside points that also lie outside this.bounds, and ends at
                // another on-edge point is relabelled inside. Such stretches therefore stay in the
                // same piece. Scanning resumes at the closing edge point, so consecutive runs can
                // chain.
                while (index < clipPoints.Count)
                {
                    while (index < clipPoints.Count && clipPoints[index].Zone != Mode.OnEdge)
                    {
                        index++;
                    }
                    first = index++;
                    while (index < clipPoints.Count && clipPoints[index].Zone == Mode.Outside && !clipPoints[index].IsValid)
                    {
                        index++;
                    }
                    last = index;

                    if ((last > first + 1) && (index < clipPoints.Count && clipPoints[index].Zone == Mode.OnEdge))
                    {
                        for (int k = first; k <= last; k++)
                        {
                            ClipPoint point = clipPoints[k];
                            point.Zone = Mode.Inside;
                            clipPoints[k] = point;
                        }
                    }
                }

                index = 0;
                // scale is the stored link length divided by the geodesic length of the whole
                // polyline, which converts piece lengths into the link's own units. Example: a
                // stored length of 500 over a geodesic length of 1000 gives 0.5, so a 200 piece
                // gets length 100.
                double scale = this.Links[link].Length / this.calculator.GetPathLengthWithMethod(DistanceCalculator.DistanceMethod.Geodesic, points, points.Length);
                // Second pass: each maximal run of points that are not outside becomes a candidate
                // piece.
                while (index < clipPoints.Count)
                {
                    while (index < clipPoints.Count && clipPoints[index].Zone == Mode.Outside)
                    {
                        index++;
                    }
                    first = index;
                    while (index < clipPoints.Count && clipPoints[index].Zone != Mode.Outside)
                    {
                        index++;
                    }
                    last = index;

                    // Runs shorter than two points cannot form a segment and are skipped.
                    if (last - first >= 2)
                    {
                        PointD[] piece = new PointD[last - first];
                        for (int k = first; k < last; k++)
                        {
                            piece[k - first] = new PointD(clipPoints[k].X, clipPoints[k].Y);
                        }

                        // A piece that begins at the first vertex reuses the link's from node
                        // through the node map. Otherwise a new node is placed at the piece's
                        // first point.
                        if (first == 0)
                        {
                            newFrom = this.EnsureNodeCopied(target, fromNode, nodeMap);
                        }
                        else
                        {
                            newFrom = target.AddNodeAtPoint(piece[0].X, piece[0].Y);
                            if (markEdges)
                            {
                                target.Nodes[newFrom].NodeStatus = NodeState.Edge;
                            }
                        }

                        // Likewise, a piece that reaches the last entry reuses the to node, and
                        // any other piece ends at a new node.
                        if (last == clipPoints.Count)
                        {
                            newTo = this.EnsureNodeCopied(target, toNode, nodeMap);
                        }
                        else
                        {
                            newTo = target.AddNodeAtPoint(piece[piece.Length - 1].X, piece[piece.Length - 1].Y);
                            if (markEdges)
                            {
                                target.Nodes[newTo].NodeStatus = NodeState.Edge;
                            }
                        }

                        double length = this.calculator.GetPathLengthWithMethod(DistanceCalculator.DistanceMethod.Geodesic, piece, piece.Length);
                        // A two-point piece with distinct points but a computed length of zero or
                        // less is given a tiny positive length, so the new link is not created
                        // with length zero.
                        if (length <= 0 && piece.Length == 2 && piece[0] != piece[1])
                        {
                            length = 0.00000000000001;
                        }

                        newLink = target.CreateLink(newFrom, newTo, length * scale);

                        // Attributes are copied without the source shape, and the piece, which
                        // includes its end points, becomes the new link's shape.
                        this.CopyLinkTo(target, link, newLink, false);
                        target.SetLinkShape(newLink, piece);
                    }
                }
            }
        }
    }
}
