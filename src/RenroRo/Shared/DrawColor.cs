using System;

namespace RenroRo.Shared
{
    /// <summary>
    /// Colours values between MinValue and MaxValue with a gradient: MinValue takes the colour
    /// at position 0 and MaxValue the one at position 1. StepWise bands the values into NrSteps
    /// colours instead of a smooth ramp.
    /// </summary>
    internal class DrawColor
    {
        DrawGradient gradient;
        double minValue;
        double maxValue;
        bool stepWise;
        int nrSteps;

        /// <summary>
        /// NrSteps starts at the gradient's number of stops, so evenly spaced stops give their
        /// own colours as the bands.
        /// </summary>
        public DrawColor(DrawGradient gradient, double minValue, double maxValue)
        {
            this.gradient = gradient;
            this.minValue = minValue;
            this.maxValue = maxValue;
            nrSteps = gradient != null ? gradient.Length : 0;
        }

        public DrawGradient Gradient
        {
            get { return gradient; }
            set { gradient = value; }
        }

        public double MinValue
        {
            get { return minValue; }
            set { minValue = value; }
        }

        public double MaxValue
        {
            get { return maxValue; }
            set { maxValue = value; }
        }

        public bool StepWise
        {
            get { return stepWise; }
            set { stepWise = value; }
        }

        public int NrSteps
        {
            get { return nrSteps; }
            set { nrSteps = value; }
        }

        /// <summary>
        /// The same mapping ContourGrid uses for its raster: with 4 steps over 0 to 100, the value
        /// 60 takes the gradient colour at 2/3.
        /// </summary>
        public SimpleColor GetColor(double value)
        {
            double fraction = maxValue > minValue ? (value - minValue) / (maxValue - minValue) : 0.0;
            if (stepWise)
                fraction = nrSteps <= 1 ? 0.0 : (double)(int)(fraction * nrSteps) / (nrSteps - 1);
            return gradient.GetColor(fraction);
        }
    }
}
