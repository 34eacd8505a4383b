/*
 * Holds three short arrays and one double array, sized together or separately, for callers to
 * fill.
 */
namespace Routing
{
	internal class SampleBuffer
	{
		public short[] PrimaryShorts;

		public short[] SecondaryShorts;

		public short[] TertiaryShorts;

		public double[] DoubleValues;

		public SampleBuffer(int capacity)
		{
			// With zero or negative capacity, all four arrays stay null.
			if (capacity > 0)
			{
				this.PrimaryShorts = new short[capacity];
				this.SecondaryShorts = new short[capacity];
				this.TertiaryShorts = new short[capacity];
				this.DoubleValues = new double[capacity];
			}
		}

		public SampleBuffer(int primaryLength, int secondaryLength, int tertiaryLength, int doubleLength)
		{
			// Each array is allocated only for a positive length, so the others may be null.
			if (primaryLength > 0)
			{
				this.PrimaryShorts = new short[primaryLength];
			}
			if (secondaryLength > 0)
			{
				this.SecondaryShorts = new short[secondaryLength];
			}
			if (tertiaryLength > 0)
			{
				this.TertiaryShorts = new short[tertiaryLength];
			}
			if (doubleLength > 0)
			{
				this.DoubleValues = new double[doubleLength];
			}
		}
	}
}
