namespace RenroRo.Shared
{
    /// <summary>
    /// Specialized implementation of a DynamicArray, providing sorting
    /// </summary>
    public class DynamicIntArray : DynamicArray<int>
    {
        /// <summary>
        ///     Create an empty DynamicArray
        /// </summary>
        public DynamicIntArray() { }

        /// <summary>
        ///     Create a DynamicArray with a given initial size
        /// </summary>
        public DynamicIntArray(int initialSize)
          : base(initialSize) { }

        /// <summary>
        ///     Initialize a DynamicArray from an array
        /// </summary>
        public DynamicIntArray(int[] arr)
          : base(arr) { }

        /// <summary>
        /// Sort the DynamicArray in ascending order
        /// </summary>
        public void QuickSort()
        {
            // For an empty array the range is 0..-1, which returns immediately.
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
            // Ranges of 10 or fewer elements use insertion sort, so partitioning below always sees
            // at least 11 elements.
            if (right + 1 - left <= 10)
            {
                if (right > left)
                    InsertionSort(left, right);

                return;
            }

            int i = left - 1, j = right;

            // use median-of-3 pivot-selection, order the indicated elements
            int medianIndex = Median(left, right);
            // The pivot is parked at the right end while left..right-1 is partitioned, then
            // swapped back after the loop.
            var pivot = this[medianIndex];
            int swap = this[medianIndex];
            this[medianIndex] = this[right];
            this[right] = swap;

            for (; ; )
            {
                // The i scan cannot run past right, because the pivot stored there is not less
                // than itself. The j scan needs its explicit stop at left.
                while (this[++i] < pivot)
                    ;         // move indices until wrongly positioned elements detected
                while (pivot < this[--j])
                    if (j == left) break;

                if (i >= j) break;

                swap = this[i];
                this[i] = this[j];
                this[j] = swap;
            }

            // i is where the pivot belongs. Elements before it are <= pivot and elements after it
            // are >= pivot.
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
                int temp = this[i];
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

            // Samples at the quarter, half and three-quarter points, e.g. 25, 50 and 75 for left 0
            // and right 100, and returns the index of the middle value.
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
        public int BinarySearch(int key)
        {
            // This only gives correct results on an array sorted ascending. With duplicates, the
            // index returned may be any matching one.
            int min = 0;
            int max = Length - 1;

            while (min <= max)
            {
                int mid = (min + max) / 2;
                int value = this[mid];

                if (key == value)
                    return mid;

                if (key < value)
                    max = mid - 1;
                else
                    min = mid + 1;
            }
            // A miss returns ~insertionPoint, which is always negative; e.g. an insertion point of
            // 3 yields -4, and ~result gives 3 back.
            return ~min;
        }
    }
}
