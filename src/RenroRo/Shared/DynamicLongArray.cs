namespace RenroRo.Shared
{
    /// <summary>
    /// Specialized implementation of a DynamicArray, providing sorting
    /// </summary>
    public class DynamicLongArray : DynamicArray<long>
    {
        /// <summary>
        ///     Create an empty DynamicArray
        /// </summary>
        public DynamicLongArray() { }

        /// <summary>
        ///     Create a DynamicArray with a given initial size
        /// </summary>
        public DynamicLongArray(int initialSize)
          : base(initialSize) { }

        /// <summary>
        ///     Initialize a DynamicArray from an array
        /// </summary>
        public DynamicLongArray(long[] arr)
          : base(arr) { }

        /// <summary>
        /// Sort the DynamicArray in ascending order
        /// </summary>
        public void QuickSort()
        {
            // An empty array gives the range 0..-1, which returns at once without sorting.
            QuickSortRange(0, Length - 1);
        }

        /// <summary>
        /// Implementation of quicksort using the Hoare partitioning scheme.
        /// Called recursively by QuickSort() to sort the DynamicArray.
        /// </summary>
        /// <param name="left">Left index of the array</param>
        /// <param name="right">Right index of the array</param>
        private void QuickSortRange(int left, int right)
        {
            // Ranges of at most 10 elements are insertion sorted. This also guarantees that the
            // partitioning below always works on at least 11 elements.
            if (right + 1 - left <= 10)
            {
                if (right > left)
                    InsertionSort(left, right);

                return;
            }

            int i = left - 1, j = right;

            // use median-of-3 pivot-selection, order the indicated elements
            int medianIndex = Median(left, right);
            // The pivot is swapped to the right end so the scan covers left..right-1. It is
            // swapped back into its final place after the loop.
            var pivot = this[medianIndex];
            long swap = this[medianIndex];
            this[medianIndex] = this[right];
            this[right] = swap;

            for (; ; )
            {
                // This scan always stops by index right, because the pivot stored there is not
                // less than itself. The j scan has no such stop, hence its explicit check at left.
                while (this[++i] < pivot)
                    ;         // move indices until wrongly positioned elements detected
                while (pivot < this[--j])
                    if (j == left) break;

                if (i >= j) break;

                swap = this[i];
                this[i] = this[j];
                this[j] = swap;
            }

            // i is the pivot's final position: everything left of it is <= pivot and everything
            // right of it is >= pivot.
            swap = this[i];
            this[i] = this[right];
            this[right] = swap;        // restore pivot

            QuickSortRange(left, i - 1);     // call recursively
            QuickSortRange(i + 1, right);
        }

        /// <summary>
        /// Public method to be officially supported.
        /// Sort elements between left and right by insertion sort
        /// </summary>
        /// <param name="left">Left index in the array.</param>
        /// <param name="right">Right index in the array.</param>
        public void InsertionSort(int left, int right)
        {
            for (int i = left + 1; i <= right; i++)
            {
                long temp = this[i];
                int j = i;

                while (j > left && this[j - 1] >= temp)
                {
                    this[j] = this[j - 1];
                    j--;
                }

                this[j] = temp;
            }
        }

        /// <summary>
        /// Median-of-3 pivot selection.
        /// </summary>
        /// <param name="left">Cell of lefthand element.</param>
        /// <param name="right">Cell of righthand element.</param>
        private int Median(int left, int right)
        {
            if (right - left < 10)
                return (right + left) / 2;

            // The three candidates are the quarter, middle and three-quarter points; e.g. left 0
            // and right 100 give 25, 50 and 75. The index holding the middle value of the three is
            // returned.
            int quarter = (int)((right - left) * 0.25) + left;
            int middle = (int)((left + right) * 0.5);
            int threeQuarter = (int)((right - left) * 0.75) + left;

            if (this[quarter] < this[middle])
            {
                if (this[middle] <= this[threeQuarter])
                    return middle;
                else if (this[quarter] < this[threeQuarter])
                    return threeQuarter;
                else
                    return quarter;
            }
            else if (this[quarter] <= this[threeQuarter])
                return quarter;
            else if (this[middle] < this[threeQuarter])
                return threeQuarter;
            else
                return middle;
        }

        /// <summary>
        /// Binary search the array for the given key.
        /// </summary>
        /// <param name="key">The key to find in this array.</param>
        /// <returns>List index of the first key found.</returns>
        public int BinarySearch(long key)
        {
            // The array must already be sorted ascending, e.g. by QuickSort. With duplicate keys,
            // any one of the matching indices may be returned.
            int min = 0;
            int max = Length - 1;

            while (min <= max)
            {
                int mid = (min + max) / 2;
                long value = this[mid];

                if (key == value)
                    return mid;

                if (key < value)
                    max = mid - 1;
                else
                    min = mid + 1;
            }
            // When the key is absent, the result is the bitwise complement of its insertion point
            // and is always negative; e.g. an insertion point of 3 returns -4, and ~result
            // recovers 3.
            return ~min;
        }
    }
}
