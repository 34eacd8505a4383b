using System;

using App.Routing;
using Resources;
using RenroRo.Shared;

namespace Routing
{
    /// <summary>
    /// Provides methods to manipulate the shapes of a link.
    /// </summary>
    internal class RouteShape
    {
        /// <summary>
        /// Parent Link
        /// </summary>
        private RouteLink link;

        /// <summary>
        /// Parent map
        /// </summary>
        private RoadGraph network;

        /// <summary>
        /// Contains the shape information.
        /// </summary>
        private PointD[] points;

        /// <summary>
        /// Creates an instance referring to a link.
        /// </summary>
        /// <param name="parentLink">Parent link</param>
        /// <param name="values">Array containing the shape information points</param>
        public RouteShape(RouteLink parentLink, PointD[] values)
        {
            // This constructor hands values to the graph and keeps the same reference locally.
            network = parentLink.Network();
            link = parentLink;
            points = values;
            network.SetLinkShape(parentLink.LinkId(), values);
        }

        private RouteShape()
        {
        }

        /// <summary>
        /// Retrieves an instance that maps the provided parent link.
        /// </summary>
        public static RouteShape FromLink(RouteLink parentLink)
        {
            PointD[] values = parentLink.Network().GetLinkPoints(parentLink.LinkId());
            // A link with no stored points gives null, not an empty shape, so callers must check.
            if (values == null)
            {
                return null;
            }
            RouteShape shape = new RouteShape();
            shape.points = values;
            shape.link = parentLink;
            shape.network = parentLink.Network();
            return shape;
        }

        /// <summary>
        /// Removes all points of the shape
        /// </summary>
        public void Clear()
        {
            // Clears the graph's shape first, then the local copy.
            network.SetLinkShape(link.LinkId(), null);
            this.points = null;
        }

        public bool IsEmpty()
        {
            return points == null || points.Length == 0;
        }

        /// <summary>
        /// Grows the array by length and shifts everything from start upward. It walks backwards so
        /// no element is overwritten before it moves. Example: [A, B, C] with start 1 and length 2
        /// becomes [A, B, C, B, C], and the caller fills slots 1 and 2. A null array becomes a new
        /// array of length items.
        /// </summary>
        private void OpenGap(ref PointD[] points, int start, int length)
        {
            int count = (points == null) ? 0 : points.Length;
            Array.Resize<PointD>(ref points, count + length);
            for (int i = count - 1; i >= start; i--)
            {
                points[i + length] = points[i];
            }
        }

        public void GetBounds(out double x1, out double y1, out double x2, out double y2)
        {
            network.GetLinkBounds(link.LinkId(), out x1, out y1, out x2, out y2);
        }

        public double Length()
        {
            if (points == null)
            {
                return 0.0;
            }
            double total = 0.0;
            // Sums the segment distances from DistanceGrid. The result is 0 for a single point as
            // well as for no points.
            for (int i = 0; i < points.Length - 1; i++)
            {
                total += network.DistanceGrid.GetPlanarDistance(points[i].X, points[i].Y, points[i + 1].X, points[i + 1].Y);
            }
            return total;
        }

        /// <summary>
        /// Add a new point to the shape.
        /// </summary>
        /// <param name="index">Index position to insert the point</param>
        /// <param name="x">X coordinate of the point</param>
        /// <param name="y">Y coordinate of the point</param>
        public void InsertPoint(int index, double x, double y)
        {
            if (points == null)
            {
                throw new InvalidOperationRouteException(StringTable.GetString8());
            }
            // An index equal to Length is allowed and appends. A negative index is not checked
            // here.
            if (index > this.points.Length)
            {
                throw new ArgumentOutOfRangeRouteException(StringTable.GetString9());
            }
            this.OpenGap(ref points, index, 1);
            this.points[index].X = x;
            this.points[index].Y = y;
            // OpenGap made a new array, so the graph has to be given it again.
            network.SetLinkShape(link.LinkId(), points);
        }

        /// <summary>
        /// Inserts an array containing the coordinates of shape at the given index.
        /// </summary>
        /// <param name="index">Index position to insert the points</param>
        /// <param name="xArray">Double array containing the X coordinates.</param>
        /// <param name="yArray">Double array containing the Y coordinates.</param>
        public void InsertPoints(int index, double[] xArray, double[] yArray)
        {
            // Null arrays are a silent no-op.
            if (xArray == null || yArray == null)
            {
                return;
            }
            this.InsertPoints(index, xArray, yArray, xArray.Length);
        }

        /// <summary>
        /// Inserts an array containing the indexed coordinates of shape at
        /// the given index.
        /// </summary>
        /// <remarks>
        /// The X and Y array's must have at least the of count items
        /// </remarks>
        /// <param name="index">Index position to insert the points</param>
        /// <param name="xArray">Double array containing the X coordinates.</param>
        /// <param name="yArray">Double array containing the Y coordinates.</param>
        /// <param name="count">Limits the number of items read in xArray and yArray.</param>
        public void InsertPoints(int index, double[] xArray, double[] yArray, int count)
        {
            if (this.points == null)
            {
                throw new InvalidOperationRouteException(StringTable.GetString8());
            }
            if (index > this.points.Length)
            {
                throw new ArgumentOutOfRangeRouteException(StringTable.GetString9());
            }
            // A zero count or a null array does nothing, but the index checks above still apply.
            // Only xArray's length is checked; yArray must hold count items too.
            if (xArray != null && count != 0 && yArray != null)
            {
                if (count > xArray.Length)
                {
                    throw new ArgumentOutOfRangeRouteException(StringTable.GetString10());
                }
                this.OpenGap(ref points, index, count);
                for (int i = 0; i < count; i++)
                {
                    this.points[i + index].X = xArray[i];
                    this.points[i + index].Y = yArray[i];
                }
                network.SetLinkShape(link.LinkId(), this.points);
            }
        }

        /// <summary>
        /// Appends an array containing the coordinates of shape to the end of
        /// the route's shape.
        /// </summary>
        /// <param name="xArray">Double array containing the X coordinates.</param>
        /// <param name="yArray">Double array containing the Y coordinates.</param>
        public void AppendPoints(double[] xArray, double[] yArray)
        {
            if (xArray == null || yArray == null)
            {
                return;
            }
            this.AppendPoints(xArray, yArray, xArray.Length);
        }

        /// <summary>
        /// Appends an array containing the indexed coordinates of shape to
        /// the end of shape.
        /// </summary>
        /// <remarks>
        /// The X and Y array's must have at least the of count items
        /// </remarks>
        /// <param name="xArray">Double array containing the X coordinates.</param>
        /// <param name="yArray">Double array containing the Y coordinates.</param>
        /// <param name="count">Limits the number of items read in xArray and yArray.</param>
        public void AppendPoints(double[] xArray, double[] yArray, int count)
        {
            // Unlike InsertPoints, this works on a null shape and creates it.
            int offset = (this.points == null) ? 0 : points.Length;
            if (xArray != null && count != 0 && yArray != null)
            {
                this.OpenGap(ref points, offset, count);
                for (int i = 0; i < count; i++)
                {
                    this.points[i + offset].X = xArray[i];
                    this.points[i + offset].Y = yArray[i];
                }
                network.SetLinkShape(link.LinkId(), this.points);
            }
        }

        /// <summary>
        /// Adds a single point to the end of the shape.
        /// </summary>
        /// <param name="x">X coordinate.</param>
        /// <param name="y">Y coordinate.</param>
        public void AppendPoint(double x, double y)
        {
            // Allocates two one-element arrays per point; for many points, AppendPoints avoids
            // that.
            this.AppendPoints(new double[] { x }, new double[] { y });
        }

        /// <summary>
        /// Search the point from the coordinate.
        /// </summary>
        /// <param name="x">X coordinate.</param>
        /// <param name="y">Y coordinate.</param>
        /// <returns>true if found the point. Otherwise, returns false.</returns>
        public bool Contains(double x, double y)
        {
            if (this.points == null)
            {
                return false;
            }
            for (int i = 0; i < this.points.Length; i++)
            {
                // Exact floating-point comparison with no tolerance.
                if (this.points[i].X == x && this.points[i].Y == y)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Remove points of the Link
        /// </summary>
        public void RemoveRange(int index, int count)
        {
            if (points == null)
            {
                throw new InvalidOperationRouteException(StringTable.GetString11());
            }
            // A negative index or count is not checked here.
            if (index + count > points.Length)
            {
                throw new ArgumentOutOfRangeRouteException(StringTable.GetString12());
            }
            // Shifts the tail left in place. The last count slots keep their old values and are
            // left out of what is sent to the graph.
            for (int i = index; i < this.points.Length - count; i++)
            {
                this.points[i].X = this.points[i + count].X;
                this.points[i].Y = this.points[i + count].Y;
            }
            this.network.SetLinkGeometryFromPoints(this.link.LinkId(), this.points, 0, this.points.Length - count);
            // Reloaded because the local array is still count items too long. Example: 5 points
            // with RemoveRange(1, 2) leave [A, D, E, D, E]; the first 3 are stored and read back.
            this.points = this.network.GetLinkPoints(this.link.LinkId());
        }

        /// <summary>
        /// Remove a points from the shape.
        /// </summary>
        /// <remarks>Only removes the point at the first position</remarks>
        /// <param name="x">X coordinate</param>
        /// <param name="y">Y coordinate</param>
        public void RemovePoint(double x, double y)
        {
            int found = -1;
            if (this.points == null)
            {
                throw new InvalidOperationRouteException(StringTable.GetString13());
            }
            // Only the first exact match is removed; no match throws.
            for (int i = 0; i < this.points.Length; i++)
            {
                if (this.points[i].X == x && this.points[i].Y == y)
                {
                    found = i;
                    break;
                }
            }
            if (found == -1)
            {
                throw new InvalidOperationRouteException(StringTable.GetString14() + x + StringTable.GetString15() + y + StringTable.GetString16() + link.LinkId());
            }
            for (int i = found; i < this.points.Length - 1; i++)
            {
                this.points[i].X = this.points[i + 1].X;
                this.points[i].Y = this.points[i + 1].Y;
            }
            network.SetLinkGeometryFromPoints(link.LinkId(), this.points, 0, points.Length - 1);
            // Reloaded for the same reason as in RemoveRange.
            points = network.GetLinkPoints(link.LinkId());
        }

        /// <summary>
        /// Revert the positions of the shape's array of points.
        /// </summary>
        /// <returns>The reference to the modified array</returns>
        public PointD[] Reverse()
        {
            if (points == null)
            {
                return null;
            }
            // Swaps in place; the middle point of an odd count stays put. The graph is not told of
            // the change.
            for (int i = 0; i < points.Length / 2; i++)
            {
                PointD swap = points[i];
                points[i] = points[points.Length - i - 1];
                points[points.Length - i - 1] = swap;
            }
            return points;
        }

        /// <summary>
        /// Splits the shape of the Link at the given length.
        /// </summary>
        /// <param name="length">Length along the link, starting from the reference node.</param>
        public bool SplitAt(double length, out PointD[] first, out PointD[] second)
        {
            // Delegates to the graph; this instance's points are not changed.
            return network.SplitLinkGeometry(link.LinkId(), length, out first, out second);
        }

        /// <summary>
        /// Reference to the shape
        /// </summary>
        public PointD[] Points()
        {
            return points;
        }

        public void Points(PointD[] value)
        {
            // Stores the reference as given, so later writes to the caller's array change this
            // shape.
            points = value;
            network.SetLinkShape(link.LinkId(), value);
        }

        /// <summary>
        /// Number of points in Link's shape
        /// </summary>
        public int Count()
        {
            if (points != null)
            {
                return points.Length;
            }
            return 0;
        }

        /// <summary>
        /// Associated link reference
        /// </summary>
        public RouteLink Link()
        {
            return link;
        }

        /// <summary>
        /// Changes the values of a point in th Link's shape
        /// </summary>
        /// <param name="index">Segment index</param>
        /// <param name="x">X coordinate</param>
        /// <param name="y">Y coordinate</param>
        public void SetPoint(int index, double x, double y)
        {
            // Writes only to this instance's array; SetLinkShape is not called. A negative index
            // gets past this check and fails at the array access.
            if (points == null || index >= points.Length)
            {
                throw new InvalidOperationRouteException(StringTable.GetString17());
            }
            points[index].X = x;
            points[index].Y = y;
        }

        /// <summary>
        /// Retrives the X coordinates containing the shape of the link.
        /// </summary>
        public double[] Xs()
        {
            if (points == null)
            {
                return null;
            }
            // Returns a new array on each call.
            double[] xs = new double[points.Length];
            for (int i = 0; i < xs.Length; i++)
            {
                xs[i] = points[i].X;
            }
            return xs;
        }

        /// <summary>
        /// Retrives the Y coordinates containing the shape of the link.
        /// </summary>
        public double[] Ys()
        {
            if (points == null)
            {
                return null;
            }
            double[] ys = new double[points.Length];
            for (int i = 0; i < ys.Length; i++)
            {
                ys[i] = points[i].Y;
            }
            return ys;
        }

        public override bool Equals(object obj)
        {
            RouteShape other = obj as RouteShape;
            if (other == null)
            {
                return false;
            }
            // Compares points only, not the link. Two shapes with null points are equal.
            PointD[] mine = this.Points();
            PointD[] theirs = other.Points();
            if ((mine == null) != (theirs == null))
            {
                return false;
            }
            if (mine == null)
            {
                return true;
            }
            if (mine.Length != theirs.Length)
            {
                return false;
            }
            for (int i = 0; i < mine.Length; i++)
            {
                if (mine[i].X != theirs[i].X || mine[i].Y != theirs[i].Y)
                {
                    return false;
                }
            }
            return true;
        }

        public override int GetHashCode()
        {
            // Always throws, so a RouteShape cannot be used as a key in a Dictionary or HashSet.
            throw new NotImplementedRouteException(StringTable.GetString18());
        }

        public override string ToString()
        {
            if (this.Count() == 0)
            {
                return StringTable.GetString19();
            }
            return StringTable.GetString20() + this.Count() + StringTable.GetString21();
        }
    }
}
