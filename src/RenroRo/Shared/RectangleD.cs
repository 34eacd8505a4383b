/*
 * Holds a box by its four bounds and answers point tests, segment clipping and union. IsInside
 * counts points on the border as inside, and OnEdge needs exact equality with a bound. ClipSegment
 * runs the four edges through ClipEdge, which narrows the kept range [t0, t1] of the segment's
 * parameter, where 0 is the first end and 1 the second.
 */
using System;
using Routing;

namespace RenroRo.Shared
{
    /// <summary>
    /// An axis-aligned box of doubles.
    /// </summary>
    internal class RectangleD
    {
        public double XMin;
        public double YMin;
        public double XMax;
        public double YMax;

        public RectangleD(double minX, double minY, double maxX, double maxY)
        {
            XMin = minX;
            YMin = minY;
            XMax = maxX;
            YMax = maxY;
        }

        public double Width
        {
            get { return XMax - XMin; }
        }

        public double Height
        {
            get { return YMax - YMin; }
        }

        public bool IsInside(PointD p)
        {
            return p.X >= XMin && p.X <= XMax && p.Y >= YMin && p.Y <= YMax;
        }

        public bool OnEdge(PointD p)
        {
            return IsInside(p) && (p.X == XMin || p.X == XMax || p.Y == YMin || p.Y == YMax);
        }

        /// <summary>
        /// Clips the segment (x1, y1)-(x2, y2) to the box (Liang-Barsky). False when no part of it
        /// lies in the box; otherwise the ends of the part inside.
        /// </summary>
        public bool ClipSegment(double x1, double y1, double x2, double y2, out double x3, out double y3, out double x4, out double y4)
        {
            double dx = x2 - x1;
            double dy = y2 - y1;
            double t0 = 0.0;
            double t1 = 1.0;
            x3 = y3 = x4 = y4 = 0.0;
            if (!ClipEdge(-dx, x1 - XMin, ref t0, ref t1) || !ClipEdge(dx, XMax - x1, ref t0, ref t1)
                || !ClipEdge(-dy, y1 - YMin, ref t0, ref t1) || !ClipEdge(dy, YMax - y1, ref t0, ref t1))
                return false;
            // Ends that were never cut are copied as given, so they pick up no rounding. Example:
            // in the box 0..10, the segment (-5, 5)-(5, 5) has dx = 10, and the left edge gives t0
            // = 0.5, so the result is (0, 5)-(5, 5).
            x3 = t0 == 0.0 ? x1 : x1 + t0 * dx;
            y3 = t0 == 0.0 ? y1 : y1 + t0 * dy;
            x4 = t1 == 1.0 ? x2 : x1 + t1 * dx;
            y4 = t1 == 1.0 ? y2 : y1 + t1 * dy;
            return true;
        }

        /// <summary>
        /// p is how far the segment moves across the edge toward the outside, and q is how far
        /// inside that edge the start lies. When p is zero the segment runs parallel to the edge
        /// and is kept only if the start is on the inner side. A negative p enters the box, so t =
        /// q / p can raise t0. A positive p leaves it and can lower t1. The segment is rejected
        /// once t0 would pass t1.
        /// </summary>
        private static bool ClipEdge(double p, double q, ref double t0, ref double t1)
        {
            if (p == 0.0)
                return q >= 0.0;
            double t = q / p;
            if (p < 0.0)
            {
                if (t > t1)
                    return false;
                if (t > t0)
                    t0 = t;
            }
            else
            {
                if (t < t0)
                    return false;
                if (t < t1)
                    t1 = t;
            }
            return true;
        }

        /// <summary>
        /// The smallest box that holds this box and other; other may be null.
        /// </summary>
        public RectangleD Union(RectangleD other)
        {
            // A null other gives a copy of this box.
            if (other == null)
                return new RectangleD(XMin, YMin, XMax, YMax);
            return new RectangleD(Math.Min(XMin, other.XMin), Math.Min(YMin, other.YMin), Math.Max(XMax, other.XMax), Math.Max(YMax, other.YMax));
        }
    }
}
