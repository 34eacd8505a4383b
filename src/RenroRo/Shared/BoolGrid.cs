namespace RenroRo.Shared
{
    /// <summary>
    /// Boolean grid packed into ulong words column by column. Each x owns a run of height / 64
    /// words, and y selects the word and the bit within that run.
    /// </summary>
    public class BoolGrid
    {
        int paddedWidth, paddedHeight;
        int requestedWidth, requestedHeight;
        int sizeInQuanta;
        int firstBitSetIndex, lastBitSetIndex;
        ulong[] array;

        public BoolGrid(int width, int height)
        {
            paddedWidth = requestedWidth = width;
            paddedHeight = requestedHeight = height;

            // Both sides are rounded up to a multiple of 64, so a 100 × 70 grid is stored as 128 ×
            // 128 in 256 words. Width and Height still report the requested sizes.
            if ((paddedWidth % 64) != 0)
                paddedWidth += 64 - (paddedWidth % 64);

            if ((paddedHeight % 64) != 0)
                paddedHeight += 64 - (paddedHeight % 64);

            sizeInQuanta = (paddedWidth * paddedHeight) / 64;
            array = new ulong[sizeInQuanta];
            firstBitSetIndex = -1;
            lastBitSetIndex = -1;
        }

        public int Width
        {
            get { return requestedWidth; }
        }

        public int Height
        {
            get { return requestedHeight; }
        }

        /// <summary>
        /// freeMemory drops the array, leaving no storage for later Set or Get calls.
        /// </summary>
        public void Clear(bool freeMemory)
        {
            if (freeMemory)
            {
                paddedWidth = paddedHeight = sizeInQuanta = 0;
                array = null;
            }
            else
            {
                // Only the words between the first and last ever set are cleared; this relies on
                // Set keeping that range.
                if (firstBitSetIndex != -1 && lastBitSetIndex != -1)
                {
                    for (int t = firstBitSetIndex; t <= lastBitSetIndex; t++)
                        array[t] = 0;
                }
            }

            firstBitSetIndex = lastBitSetIndex = -1;
        }

        public void SetAll(bool value)
        {
            if (value)
            {
                firstBitSetIndex = 0;
                lastBitSetIndex = sizeInQuanta - 1;

                for (int t = 0; t < sizeInQuanta; t++)
                    array[t] = ulong.MaxValue;
            }
            else
            {
                if (firstBitSetIndex != -1 && lastBitSetIndex != -1)
                {
                    for (int t = firstBitSetIndex; t <= lastBitSetIndex; t++)
                        array[t] = 0;
                }
            }
        }

        /// <summary>
        /// Because the padded height is a multiple of 64, (x * height) &gt;&gt; 6 is x times the
        /// words per column. For a padded height of 128, x = 3 and y = 70 give word 6 + 1 = 7 and
        /// bit 6.
        /// </summary>
        public void Set(int xIndex, int yIndex, bool value)
        {
            // Finds the correct bucket by multiplying the x component by the height and then adding the y component,
            // both divided by 64 (right binary shifted by 6).
            int word = ((xIndex * paddedHeight) >> 6) + (yIndex >> 6);

            // Mask the lower 6 bits to get the bit position within the bucket...
            int bit = yIndex & 63;
        
            if (value)
            {
                // Combine the bit to be set with the unsigned long value to flip that bit to 1 and then store back into the unsigned long....
                array[word] |= 1UL << bit;

                if (word < firstBitSetIndex || firstBitSetIndex == -1)
                    firstBitSetIndex = word;

                // lastBitSetIndex starts at -1, so the first set always updates it.
                if (word > lastBitSetIndex)
                    lastBitSetIndex = word;
            
            }
            else array[word] &= ~(1UL << bit);
        }

        public bool Get(int xIndex, int yIndex)
        {
            // Coordinates inside the padding are stored like any other cell.
            return (array[((xIndex * paddedHeight) >> 6) + (yIndex >> 6)] & (1UL << (yIndex & 63))) != 0;
        }

        public bool this[int xIndex, int yIndex]
        {
            get { return (array[((xIndex * paddedHeight) >> 6) + (yIndex >> 6)] & (1UL << (yIndex & 63))) != 0; }
            set { Set(xIndex, yIndex, value); }
        }
    }

}
