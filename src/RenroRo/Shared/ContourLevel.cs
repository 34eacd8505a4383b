using System;
using System.Collections.Generic;

namespace RenroRo.Shared
{
    /// <summary>
    /// The area of one contour band, values from MinValue to MaxValue (or one path group): outer
    /// rings and the holes cut out of them.
    /// </summary>
    internal class ContourLevel
    {
        List<Polyline2> outlines = new List<Polyline2>();
        List<Polyline2> holes = new List<Polyline2>();
        double minValue;
        double maxValue;
        int group = -1;
        bool visible = true;

        public ContourLevel()
        {
        }

        public ContourLevel(Polyline2 outline)
        {
            outlines.Add(outline);
        }

        public List<Polyline2> Outlines()
        {
            return outlines;
        }

        public List<Polyline2> Holes()
        {
            return holes;
        }

        public double MinValue()
        {
            return minValue;
        }

        public void SetMinValue(double value)
        {
            minValue = value;
        }

        public double MaxValue()
        {
            return maxValue;
        }

        public void SetMaxValue(double value)
        {
            maxValue = value;
        }

        public int Group()
        {
            return group;
        }

        public void SetGroup(int value)
        {
            group = value;
        }

        public bool IsVisible()
        {
            return visible;
        }

        public void Show()
        {
            visible = true;
        }

        public void Hide()
        {
            visible = false;
        }

        /// <summary>
        /// Takes over the other level's values and copies of its rings.
        /// </summary>
        public void CopyFrom(ContourLevel other)
        {
            outlines.Clear();
            holes.Clear();
            foreach (Polyline2 line in other.outlines)
                outlines.Add(line.Clone());
            foreach (Polyline2 line in other.holes)
                holes.Add(line.Clone());
            minValue = other.minValue;
            maxValue = other.maxValue;
            group = other.group;
            visible = other.visible;
        }

        public int CountPoints()
        {
            int total = 0;
            foreach (Polyline2 line in outlines)
                total += line.Count;
            foreach (Polyline2 line in holes)
                total += line.Count;
            return total;
        }

        /// <summary>
        /// Even-odd rule over all rings: a point inside an outline but also inside one of its
        /// holes is outside the area.
        /// </summary>
        public bool Contains(double x, double y)
        {
            bool inside = false;
            foreach (Polyline2 line in outlines)
            {
                if (RingContains(line, x, y))
                    inside = !inside;
            }
            foreach (Polyline2 line in holes)
            {
                if (RingContains(line, x, y))
                    inside = !inside;
            }
            return inside;
        }

        static bool RingContains(Polyline2 line, double x, double y)
        {
            bool inside = false;
            for (int i = 0, j = line.Count - 1; i < line.Count; j = i++)
            {
                PointD a = line[i];
                PointD b = line[j];
                if ((a.Y > y) != (b.Y > y) && x < (b.X - a.X) * (y - a.Y) / (b.Y - a.Y) + a.X)
                    inside = !inside;
            }
            return inside;
        }

        /// <summary>
        /// Bounds of the outlines (holes lie inside them). A level without points gives MaxValue
        /// minimums and MinValue maximums, which leave a combined box unchanged.
        /// </summary>
        public void GetBounds(out double minX, out double minY, out double maxX, out double maxY)
        {
            minX = double.MaxValue;
            minY = double.MaxValue;
            maxX = double.MinValue;
            maxY = double.MinValue;
            foreach (Polyline2 line in outlines)
            {
                for (int i = 0; i < line.Count; i++)
                {
                    PointD point = line[i];
                    minX = Math.Min(minX, point.X);
                    minY = Math.Min(minY, point.Y);
                    maxX = Math.Max(maxX, point.X);
                    maxY = Math.Max(maxY, point.Y);
                }
            }
        }
    }
}
