using System;

namespace RenroRo.Shared
{
    /// <summary>
    /// Comparisons of doubles within a tolerance.
    /// </summary>
    internal static class MyMath
    {
        /// <summary>
        /// True when a and b differ by more than the tolerance of the larger of the two.
        /// </summary>
        public static bool Diff(double a, double b)
        {
            return !AlmostEqual(a, b);
        }

        /// <summary>
        /// True when a and b differ once both are rounded to the given number of decimals.
        /// </summary>
        public static bool Diff(double a, double b, int digits)
        {
            return Math.Round(a, digits) != Math.Round(b, digits);
        }

        public static bool AlmostEqual(double a, double b)
        {
            return Math.Abs(a - b) <= GetEpsilon(Math.Max(Math.Abs(a), Math.Abs(b)));
        }

        /// <summary>
        /// The tolerance for values of the size of value: one part in ten to the ninth, at least 1e-9.
        /// </summary>
        public static double GetEpsilon(double value)
        {
            return Math.Max(Math.Abs(value) * 1e-9, 1e-9);
        }

        /// <summary>
        /// A step just large enough to move value to another double: one part in ten to the twelfth.
        /// </summary>
        public static double GetSmallEpsilon(double value)
        {
            return Math.Max(Math.Abs(value) * 1e-12, 1e-12);
        }
    }
}
