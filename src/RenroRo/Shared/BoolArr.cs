/*
 * A bit array packed into ulong words, with its length rounded up to a whole word.
 */
namespace RenroRo.Shared
{
    public class BoolArr
    {
        int size;
        int sizeInQuanta;
        ulong[] array;

        public BoolArr(int length)
        {
            size = length;

            // Rounds up to a multiple of 64, e.g. 100 becomes 128 in 2 words; Length then reports
            // 128, not 100.
            if ((size % 64) != 0)
                size += 64 - (size % 64);

            sizeInQuanta = size / 64;
            array = new ulong[sizeInQuanta];
        }

        public int Length
        {
            get { return size; }
        }

        public void Clear(bool freeMemory)
        {
            // true drops the array and sets the size to zero; false zeroes every word and keeps
            // the storage.
            if (freeMemory)
            {
                size = 0;
                sizeInQuanta = 0;
                array = null;
            }
            else
            {
                for (int t = 0; t < sizeInQuanta; t++)
                    array[t] = 0;
            }
        }

        public void SetAll(bool value)
        {
            if (value)
            {
                for (int t = 0; t < sizeInQuanta; t++)
                    array[t] = ulong.MaxValue;
            }
            else
            {
                for (int t = 0; t < sizeInQuanta; t++)
                    array[t] = 0;
            }
        }

        public bool this[int index]
        {
            // index&63 picks the bit within the word; 1UL keeps the shift 64-bit so bits 32 to 63
            // are reachable.
            get { return (array[index >> 6] & (1UL << (index & 63))) != 0; }

            set
            {
                // Finds the correct bucket by right binary shifting by 2^6 (64)
                if (value)
                    array[index >> 6] |= 1UL << (index & 63);
                else array[index >> 6] &= ~(1UL << (index & 63));
            }
        }
    }

}
