/*
 * A fixed-size bit set packed into uint words that also tracks how many bits are set and the
 * lowest and highest index set since construction or the last Clear. Setting a bit updates all
 * three; clearing a bit lowers the count but leaves the first and last indices where they were.
 */
namespace RenroRo.Shared
{
    public class Bits
    {
        private int length;
        private int setCount;
        private int firstBitSet;
        private int lastBitSet;
        private uint[] array;

        public Bits(int length)
        {
            // One word holds 32 bits; length/32+1 always leaves a spare word, e.g. length 64 gets
            // 3 words.
            array = new uint[1 + length / 32];
            this.length = length;
            setCount = 0;
            firstBitSet = lastBitSet = -1;
        }

        public int Length
        {
            get { return length; }
        }

        public int NrBitsSet
        {
            get { return setCount; }
        }

        public int FirstBitSet
        {
            get { return firstBitSet; }
        }

        public int LastBitSet
        {
            get { return lastBitSet; }
        }

        public bool this[int index]
        {
            // index>>5 picks the word and index&31 the bit; 1<<31 casts to 0x80000000, which still
            // compares above zero.
            get { return (array[index >> 5] & (uint)(1 << (index & 31))) > 0; }

            set
            {
                if (value)
                {
                    if (firstBitSet == -1 || firstBitSet > index)
                        firstBitSet = index;

                    if (lastBitSet == -1 || lastBitSet < index)
                        lastBitSet = index;
                
                    // The count rises only when the bit was clear, so setting a bit twice counts
                    // it once.
                    if (!this[index]) setCount++;
                    array[index >> 5] |= (uint)(1 << (index & 31));
                }
                else if (this[index]) { array[index >> 5] &= ~(uint)(1 << (index & 31)); setCount--; }
            }
        }

        public void Resize(int newSize)
        {
            // Keeps the words that fit the new size and leaves the set count and the first and
            // last indices as they were.
            var newBits = new uint[1 + newSize / 32];
            int min = newBits.Length > array.Length ? array.Length : newBits.Length;
        
            for (int t = 0; t < min; t++)
                newBits[t] = array[t];

            length = newSize;
            array = newBits;
        }

        public void Clear()
        {
            for (int t = 0; t < array.Length; t++)
                array[t] = 0;

            setCount = 0;
            firstBitSet = lastBitSet = -1;
        }

        /// <summary>
        /// Copies every word into dest, whose array must be at least as long; dest's length field
        /// is not changed.
        /// </summary>
        public void Copy(Bits dest)
        {
            for (int t = 0; t < array.Length; t++)
                dest.array[t] = array[t];

            dest.setCount = setCount;
            dest.firstBitSet = firstBitSet;
            dest.lastBitSet = lastBitSet;
        }
    }

}
