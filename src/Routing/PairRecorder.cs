/*
 * Records pairs of shorts into two parallel fixed-size arrays, with Count marking the next free
 * slot.
 */
namespace Routing
{
	internal struct PairRecorder
	{
		public short Tag;

		public short Count;

		public short[] FirstValues;

		public short[] SecondValues;

		public PairRecorder(int capacity)
		{
			this.FirstValues = new short[capacity];
			this.SecondValues = new short[capacity];
			this.Tag = -1;
			this.Count = 0;
		}

		public void Reset()
		{
			this.Count = 0;
		}

		/// <summary>
		/// Tag keeps only the last value passed, and adding past capacity throws.
		/// </summary>
		public void Add(short tag, short first, short second)
		{
			this.Tag = tag;
			this.FirstValues[this.Count] = first;
			this.SecondValues[this.Count] = second;
			this.Count += 1;
		}
	}
}
