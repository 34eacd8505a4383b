/*
 * Maps a value in 0..1 to a color by linear interpolation between color stops at sorted positions.
 * GetColor clamps the value, guesses the segment from value times the stop count, walks to the
 * segment that holds it, and InternalGetColor blends that segment's two end colors channel by
 * channel. The reciprocal of the last segment's span is cached in the ratio fields and recomputed
 * only when the segment changes.
 */
using System;

namespace RenroRo.Shared
{
    public class DrawGradient
    {
        SimpleColor[] colors;
        double[] positions;

        /// <summary>
        /// Cache for InternalGetColor: ratio_Difference holds 1/(ratio_start - ratio_end) for the
        /// last segment used.
        /// </summary>
        double ratio_Difference;
        double ratio_end;
        double ratio_start;
        int gradientLength;

        public DrawGradient()
        {
            colors = null;
            positions = null;
            gradientLength = 0;
        }

        public DrawGradient(SimpleColor[] colors, double[] positions)
        {
            if (colors == null || positions == null || colors.Length == 0 || colors.Length != positions.Length)
                throw new InvalidArgumentRouteException(Resources.StringTable.GetString281());

            // Sorts positions and reorders colors to match, in place on the caller's arrays; the
            // loop below then rejects duplicate positions.
            Array.Sort(positions, colors);

            for (int t = 0; t < positions.Length - 1; t++)
            {
                if (positions[t] >= positions[t + 1])
                    throw new InvalidArgumentRouteException(Resources.StringTable.GetString282());
            }

            // Stops must start at exactly 0 and end at exactly 1 so every clamped value falls
            // inside a segment.
            if (positions[0] != 0)
                throw new InvalidArgumentRouteException(Resources.StringTable.GetString283());

            if (positions[positions.Length - 1] != 1)
                throw new InvalidArgumentRouteException(Resources.StringTable.GetString284());

            this.colors = colors;
            this.positions = positions;
            this.gradientLength = positions.Length;
        }

        /// <summary>
        /// The Colors and Positions setters skip the constructor's checks; setting Colors also
        /// updates Length.
        /// </summary>
        public SimpleColor[] Colors
        {
            get { return colors; }
            set
            {
                colors = value;
                gradientLength = value == null ? 0 : value.Length;
            }
        }

        public double[] Positions
        {
            get { return positions; }
            set
            {
                positions = value;
            }
        }

        public int Length
        {
            get { return gradientLength; }
        }

        SimpleColor InternalGetColor(double value, SimpleColor color_start, SimpleColor color_end, double pos_start, double pos_end)
        {
            if (value <= pos_start)
                return color_start;

            if (value >= pos_end)
                return color_end;

            // ratio_Difference is negative because pos_start < pos_end; X and Y below are the
            // weights of the start and end colors and sum to 1.
            if (ratio_start != pos_start || ratio_end != pos_end)
            {
                ratio_start = pos_start;
                ratio_end = pos_end;
                ratio_Difference = 1 / (pos_start - pos_end);
            }

            // e.g. stops 0 and 0.5 at value 0.25: ratio_Difference = -2, X = (0.25-0.5)*-2 = 0.5
            // and Y = 0.25*2 = 0.5, an even blend.
            double X = ((value - pos_end) * (ratio_Difference));
            double Y = ((value - pos_start) * -(ratio_Difference));

            double A = (color_start.A * X + color_end.A * Y);
            double R = (color_start.R * X + color_end.R * Y);
            double G = (color_start.G * X + color_end.G * Y);
            double B = (color_start.B * X + color_end.B * Y);

            // Casting to byte truncates, so a blended 127.9 becomes 127.
            return SimpleColor.FromArgb((byte)A, (byte)R, (byte)G, (byte)B);
        }

        void InternalGetColor(double value, SimpleColor color_start, SimpleColor color_end, double pos_start, double pos_end, out byte A, out byte R, out byte G, out byte B)
        {
            if (value <= pos_start)
            {
                A = color_start.A;
                R = color_start.R;
                G = color_start.G;
                B = color_start.B;
                return;
            }

            if (value >= pos_end)
            {
                A = color_end.A;
                R = color_end.R;
                G = color_end.G;
                B = color_end.B;
                return;
            }

            if (ratio_start != pos_start || ratio_end != pos_end)
            {
                ratio_start = pos_start;
                ratio_end = pos_end;
                ratio_Difference = 1 / (pos_start - pos_end);
            }

            double X = ((value - pos_end) * (ratio_Difference));
            double Y = ((value - pos_start) * -(ratio_Difference));

            // Same blend as the SimpleColor overload, but written straight into the out bytes
            // without building a color.
            A = (byte)(color_start.A * X + color_end.A * Y);
            R = (byte)(color_start.R * X + color_end.R * Y);
            G = (byte)(color_start.G * X + color_end.G * Y);
            B = (byte)(color_start.B * X + color_end.B * Y);
        }

        public SimpleColor GetColor(double value)
        {
            int index;

            if (colors == null || positions == null)
                throw new ArgumentNullRouteException(Resources.StringTable.GetString285());

            // Values at or past either end return the first or last color directly, which also
            // keeps index+1 inside the arrays below.
            if (value <= 0)
                return colors[0];

            if (value >= 1)
                return colors[gradientLength - 1];

            // Starting guess, then a walk: forward while the next stop is below value, or back
            // while this stop is above it. e.g. stops 0, 0.5, 1 and value 0.9: guess 2, stop 1 >
            // 0.9 so step back to 1, giving segment 0.5..1.
            index = (int)(gradientLength * value);

            if (positions[index] < value)
            {
                while (positions[index + 1] < value)
                    index++;
            }
            else
            {
                while (positions[index] > value)
                    index--;
            }

            return InternalGetColor(value, colors[index], colors[index + 1], positions[index], positions[index + 1]);
        }

        // Outs:  The Red, Green, Blue, and Alpha components of the color at 'value.'
        public void GetColor(double value, out byte A, out byte R, out byte G, out byte B)
        {
            int index;

            if (colors == null || positions == null)
                throw new ArgumentNullRouteException(Resources.StringTable.GetString285());

            if (value <= 0)
            {
                A = colors[0].A;
                R = colors[0].R;
                G = colors[0].G;
                B = colors[0].B;
                return;
            }

            if (value >= 1)
            {
                A = colors[gradientLength - 1].A;
                R = colors[gradientLength - 1].R;
                G = colors[gradientLength - 1].G;
                B = colors[gradientLength - 1].B;
                return;
            }

            // The search matches the other GetColor and ends with positions[index] <= value <=
            // positions[index+1].
            index = (int)(gradientLength * value);

            if (positions[index] < value)
            {
                while (positions[index + 1] < value)
                    index++;
            }
            else
            {
                while (positions[index] > value)
                    index--;
            }

            InternalGetColor(value, colors[index], colors[index + 1], positions[index], positions[index + 1], out A, out R, out G, out B);
        }
    }
}
