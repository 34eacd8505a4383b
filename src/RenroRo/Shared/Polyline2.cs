using System;
using System.Collections.Generic;
using Routing;

namespace RenroRo.Shared
{
    /// <summary>
    /// Closed ring of map points around a contour area; the last point joins back to the first.
    /// Group is the path group the ring belongs to, -1 for none.
    /// </summary>
    internal class Polyline2
    {
        PointD[] points;
        int group = -1;

        /// <summary>
        /// Copies the first count points, so the caller may reuse its buffer.
        /// </summary>
        public Polyline2(PointD[] source, int count)
        {
            points = new PointD[count];
            Array.Copy(source, points, count);
        }

        public int Count
        {
            get { return points.Length; }
        }

        public PointD this[int index]
        {
            get { return points[index]; }
            set { points[index] = value; }
        }

        public int Group()
        {
            return group;
        }

        public void SetGroup(int value)
        {
            group = value;
        }

        public Polyline2 Clone()
        {
            Polyline2 copy = new Polyline2(points, points.Length);
            copy.group = group;
            return copy;
        }

        /// <summary>
        /// Turns the ring the other way round, which makes an outline into a hole and back.
        /// </summary>
        public void Reverse()
        {
            Array.Reverse(points);
        }

        /// <summary>
        /// Each pass moves every point to a quarter of each neighbour plus half of itself, round
        /// the ring. With keepFixed, points flagged IsFixed (corners where path groups meet) stay
        /// put, so neighbouring group outlines keep touching. buffer is scratch space and grows
        /// when too small.
        /// </summary>
        public void Smooth(int passes, ref PointD[] buffer, bool keepFixed)
        {
            int count = points.Length;
            if (count < 3)
                return;
            if (buffer == null || buffer.Length < count)
                buffer = new PointD[count];
            for (int pass = 0; pass < passes; pass++)
            {
                for (int i = 0; i < count; i++)
                {
                    PointD point = points[i];
                    if (!(keepFixed && point.IsFixed))
                    {
                        PointD previous = points[i == 0 ? count - 1 : i - 1];
                        PointD next = points[i == count - 1 ? 0 : i + 1];
                        point.X = (previous.X + 2 * point.X + next.X) / 4;
                        point.Y = (previous.Y + 2 * point.Y + next.Y) / 4;
                    }
                    buffer[i] = point;
                }
                Array.Copy(buffer, points, count);
            }
        }

        /// <summary>
        /// Douglas-Peucker: drops the points that lie within tolerance (a distance in the
        /// calculator's unit) of the line kept around them. The first and last points stay.
        /// </summary>
        public void Simplify(DistanceCalculator calculator, double tolerance)
        {
            int count = points.Length;
            if (count < 3)
                return;
            bool[] keep = new bool[count];
            keep[0] = true;
            keep[count - 1] = true;
            Stack<int> ranges = new Stack<int>();
            ranges.Push(0);
            ranges.Push(count - 1);
            while (ranges.Count > 0)
            {
                int last = ranges.Pop();
                int first = ranges.Pop();
                int farthest = -1;
                double farthestDistance = tolerance;
                for (int i = first + 1; i < last; i++)
                {
                    double distance = DistanceToSegment(calculator, points[i], points[first], points[last]);
                    if (distance > farthestDistance)
                    {
                        farthestDistance = distance;
                        farthest = i;
                    }
                }
                if (farthest >= 0)
                {
                    keep[farthest] = true;
                    ranges.Push(first);
                    ranges.Push(farthest);
                    ranges.Push(farthest);
                    ranges.Push(last);
                }
            }
            List<PointD> kept = new List<PointD>();
            for (int i = 0; i < count; i++)
            {
                if (keep[i])
                    kept.Add(points[i]);
            }
            points = kept.ToArray();
        }

        static double DistanceToSegment(DistanceCalculator calculator, PointD point, PointD start, PointD end)
        {
            double dx = end.X - start.X;
            double dy = end.Y - start.Y;
            double length = dx * dx + dy * dy;
            double t = length > 0 ? ((point.X - start.X) * dx + (point.Y - start.Y) * dy) / length : 0.0;
            t = Math.Max(0.0, Math.Min(1.0, t));
            return calculator.GetPlanarDistance(point.X, point.Y, start.X + t * dx, start.Y + t * dy);
        }
    }
}
