namespace RenroRo.Shared
{
    /// <summary>
    /// Boolean grid packed into ulong words column by column. Each x owns a run of height / 64
    /// words, and y selects the word and the bit within that run.
    /// </summary>
    public class BoolGrid
    {
        int residualWidth, residualHeight;
        int residualQuantaWidth, residualQuantaHeight;
        int sizeInQuanta;
        int firstBitSetIndex, lastBitSetindex;
        ulong[] array;

        public BoolGrid(int width, int height)
        {
            residualWidth = residualQuantaWidth = width;
            residualHeight = residualQuantaHeight = height;

            // Both sides are rounded up to a multiple of 64, so a 100 × 70 grid is stored as 128 ×
            // 128 in 256 words. Width and Height still report the requested sizes.
            if ((residualWidth % 64) != 0)
                residualWidth += 64 - (residualWidth % 64);

            if ((residualHeight % 64) != 0)
                residualHeight += 64 - (residualHeight % 64);

            sizeInQuanta = (residualWidth * residualHeight) / 64;
            array = new ulong[sizeInQuanta];
            firstBitSetIndex = -1;
            lastBitSetindex = -1;
        }

        public int Width
        {
            get { return residualQuantaWidth; }
        }

        public int Height
        {
            get { return residualQuantaHeight; }
        }

        /// <summary>
        /// freeMemory drops the array, leaving no storage for later Set or Get calls.
        /// </summary>
        public void Clear(bool freeMemory)
        {
            if (freeMemory)
            {
                residualWidth = residualHeight = sizeInQuanta = 0;
                array = null;
            }
            else
            {
                // Only the words between the first and last ever set are cleared; this relies on
                // Set keeping that range.
                if (firstBitSetIndex != -1 && lastBitSetindex != -1)
                {
                    for (int t = firstBitSetIndex; t <= lastBitSetindex; t++)
                        array[t] = 0;
                }
            }

            firstBitSetIndex = lastBitSetindex = -1;
        }

        public void SetAll(bool value)
        {
            if (value)
            {
                firstBitSetIndex = 0;
                lastBitSetindex = sizeInQuanta - 1;

                for (int t = 0; t < sizeInQuanta; t++)
                    array[t] = ulong.MaxValue;
            }
            else
            {
                if (firstBitSetIndex != -1 && lastBitSetindex != -1)
                {
                    for (int t = firstBitSetIndex; t <= lastBitSetindex; t++)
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
            int vectorToCheck = ((xIndex * residualHeight) >> 6) + (yIndex >> 6);

            // Mask the lower 6 bits to get the bit position within the bucket...
            int powerShift = yIndex & 63;
        
            if (value)
            {
                // Combine the bit to be set with the unsigned long value to flip that bit to 1 and then store back into the unsigned long....
                array[vectorToCheck] |= 1UL << powerShift;

                if (vectorToCheck < firstBitSetIndex || firstBitSetIndex == -1)
                    firstBitSetIndex = vectorToCheck;

                // lastBitSetindex starts at -1, so the first set always updates it.
                if (vectorToCheck > lastBitSetindex)
                    lastBitSetindex = vectorToCheck;
            
            }
            else array[vectorToCheck] &= ~(1UL << powerShift);
        }

        public bool Get(int xIndex, int yIndex)
        {
            // Coordinates inside the padding are stored like any other cell.
            return (array[((xIndex * residualHeight) >> 6) + (yIndex >> 6)] & (1UL << (yIndex & 63))) != 0;
        }

        public bool this[int xIndex, int yIndex]
        {
            get { return (array[((xIndex * residualHeight) >> 6) + (yIndex >> 6)] & (1UL << (yIndex & 63))) != 0; }
            set { Set(xIndex, yIndex, value); }
        }
    }

}
