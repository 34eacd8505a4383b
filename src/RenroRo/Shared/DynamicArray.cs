using System;

namespace RenroRo.Shared
{
    /// <summary>
    /// A dynamic array that does <b>not</b> re-allocate memory blocks.
    ///
    /// The array allocates partitions (sub arrays) that are used until the memory
    /// in that particular partition is full. When the partition is full a new array
    /// is allocated. Because of this the memory is not continuous as in a traditional
    /// array.
    /// </summary>
    public class DynamicArray<T> where T : new()
    {
        // how many bits shift to calculate outer index
        const int Shift = 12;

        // 2^12 = 4096
        const int PartitionCount = 1 << Shift;

        // number to AND with the original index to get the inner (first) index.
        // for Shift 5 (32 partitions) this is 0x1F = 31 = b11111
        const int IndexInnerMask = PartitionCount - 1;

        // all partitions
        private T[][] parts;

        // value to use as a default. This is set to null until the DefaultValue is assigned
        // and the hasDefaultValue flag is set.
        private T defaultValue;

        // how many partitions are currently allocated (within the array)
        private int nrParts;

        // actiual length of the array. The caller sets this value.
        private int len;

        // number of accesses to the indexer
        private int cntAccess;

        // number of allocated partitions
        private int allocatedParts;

        // does the user want to place a default value instead of null
        private bool hasDefaultValue;

        /// <summary>
        /// The outer array stays null here; the first write through the indexer creates it on the
        /// resize path, because nrParts - 1 is -1.
        /// </summary>
        public DynamicArray()
        {
            nrParts = 0;
            parts = null;
            len = 0;
        }


        /// <summary>
        ///     Create a DynamicArray with a given initial size
        /// </summary>
        public DynamicArray(int initialSize)
        {
            // Reserves two outer slots more than needed, e.g. 10000 elements gives 2 + 2 = 4
            // slots. No partition is allocated yet, so every index reads as the default value
            // until it is written.
            nrParts = 2 + initialSize / PartitionCount;
            parts = new T[nrParts][];
            len = initialSize;
        }

        /// <summary>
        ///     Initialize a DynamicArray from an array of T's
        /// </summary>
        public DynamicArray(T[] arr)
        {
            len = arr == null ? 0 : arr.Length;
            // Keeps 1000 spare outer slots so that appending after construction does not resize
            // right away, e.g. 5000 elements gives 1001 slots.
            nrParts = 1000 + len / PartitionCount;
            parts = new T[nrParts][];
            if (arr != null)
            {
                for (var i = 0; i < arr.Length; i++)
                {
                    // Goes through the indexer, which allocates partitions on demand. No
                    // default-value fill happens, because DefaultValue cannot have been assigned
                    // yet.
                    this[i] = arr[i];
                }
            }
        }

        /// <summary>
        ///     Create a deep clone (all arrays are copied element by element
        /// </summary>
        public DynamicArray(DynamicArray<T> dynArray)
        {
            nrParts = dynArray.nrParts;
            len = dynArray.len;
            cntAccess = dynArray.cntAccess;
            allocatedParts = dynArray.allocatedParts;
            defaultValue = dynArray.defaultValue;
            hasDefaultValue = dynArray.hasDefaultValue;
            parts = new T[nrParts][];
            for (var i = 0; i < nrParts; i++)
            {
                if (dynArray.parts[i] != null)
                {
                    // Each element is assigned across, so for a reference type T both arrays point
                    // to the same objects.
                    var p = parts[i] = new T[PartitionCount];
                    var p2 = dynArray.parts[i];
                    for (var k = 0; k < PartitionCount; k++) p[k] = p2[k];
                }
            }
        }

        /// <summary>
        ///     Perform a deep clone of the array
        /// </summary>
        public DynamicArray<T> Clone()
        {
            return new DynamicArray<T>(this);
        }

        /// <summary>
        /// Get or set the logical length of the array
        /// </summary>
        public int Length
        {
            get { return len; }
            set { len = value; }
        }

        /// <summary>
        /// Get the number of subarrays in use
        /// </summary>
        public int PartsUsed
        {
            get { return allocatedParts; }
        }

        /// <summary>
        /// Get the subarray size
        /// </summary>
        public int PartSize
        {
            get { return PartitionCount; }
        }

        /// <summary>
        /// Provide a default value in case a non-allocated index is accessed
        /// </summary>
        public T DefaultValue
        {
            get { return defaultValue; }
            set
            {
                defaultValue = value;
                hasDefaultValue = true;
            }
        }

        public bool HasValue(int index)
        {
            // Reports only whether the partition holding the index exists, not whether that
            // element was ever written. For example, index 5000 lies in partition 1.
            var outerIndex = index >> Shift;
            return parts != null && parts.Length > outerIndex && parts[outerIndex] != null;
        }

        /// <summary>
        /// Indexer for obtaining the values
        /// </summary>
        public T this[int index]
        {
            get
            {
                // default the index is the outer index.
                //for 5 bits shift this means: 0..31
                var outerIndex = index >> Shift;
                // Reading past the allocated partitions returns the default value and allocates
                // nothing. Length is not checked here.
                if (parts == null || parts.Length <= outerIndex || parts[outerIndex] == null)
                    return defaultValue;
                // Example: index 5000 gives outer 5000 >> 12 = 1 and inner 5000 & 4095 = 904.
                return parts[outerIndex][index & IndexInnerMask];
            }
            set
            {
                // outmost index is the index block we need. So take the upper bits
                var outerIndex = index >> Shift;
                // Grows once the index reaches the last outer slot. Array.Resize copies only the
                // partition references, so existing partitions and anything holding them stay
                // valid.
                if (outerIndex >= nrParts - 1)
                {
                    // resize to add 1000 more blocks
                    nrParts = outerIndex + 1000;
                    Array.Resize(ref parts, nrParts);
                }

                // A new partition is pre-filled with the default value only if DefaultValue was
                // assigned; otherwise it holds default(T). The fill happens before the write
                // below, so the written element is not overwritten.
                if (parts[outerIndex] == null)
                {
                    // allocate room for one part
                    T[] part = new T[PartitionCount];

                    // default the array to a default value (like -1 or double.NaN)
                    if (hasDefaultValue)
                        for (int i = 0; i < PartitionCount; i++)
                            part[i] = defaultValue;
                    parts[outerIndex] = part;
                    allocatedParts++;
                }

                parts[outerIndex][index & IndexInnerMask] = value;
                // A write past the end extends Length to index + 1, and a write below it never
                // shrinks it. Skipped indices read as the default value.
                if (index >= len)
                    len = index + 1;

                cntAccess++;
            }
        }

       
        /// <summary>
        /// Get a the data in one subarray
        /// </summary>
        /// <param name="subArrayIndex">index of the subarray</param>
        /// <returns>the content</returns>
        public T[] GetSubArray(int subArrayIndex)
        {
            // Returns the live partition rather than a copy. Writes into it bypass Length and the
            // access count. It returns null for an unallocated or out-of-range partition.
            if (parts == null || parts.Length <= subArrayIndex)
                return null;
            return parts[subArrayIndex];
        }

        /// <summary>
        /// Number of subarrays currently allocated
        /// </summary>
        public int NrSubArrays
        {
            get
            {
                // Counts outer slots whether or not a partition is allocated in them, unlike
                // ToString, which counts only the allocated ones.
                if (parts != null)
                    return parts.Length;
                return 0;
            }
        }

        /// <summary>
        ///     Convert the Dynamic Array to a simple array
        /// </summary>
        public T[] ToArray()
        {
            T[] arr = new T[len];
            for (int i = 0; i < len; i++)
                arr[i] = this[i];
            return arr;
        }

        /// <summary>
        /// Describe the length, memory use and number of accesses of the array
        /// </summary>
        public override string ToString()
        {
            // provide some statistics
            int allocated = 0;
            for (int i = 0; parts != null && i < parts.Length; i++)
            {
                if (parts[i] != null)
                    allocated++;
            }

            // The memory figure is in elements, not bytes; e.g. 3 allocated partitions report 3 *
            // 4096 = 12288.
            return Resources.StringTable.GetString302() + len + Resources.StringTable.GetString303() + (PartitionCount*allocated) + Resources.StringTable.GetString304() + cntAccess;
        }

        /// <summary>
        /// Set all allocated memory to the provided value
        /// </summary>
        /// <param name="value">Value to fill all allocated elements with.</param>
        public void SetAllAllocated(T value)
        {
            // Only allocated partitions are filled, so unallocated indices still read the default
            // value. Each filled element counts as one access.
            if (parts == null)
                return;
            for (int i = 0; i < parts.Length; i++)
            {
                if (parts[i] == null)
                    continue;

                T[] a = parts[i];
                for (int k = 0; k < PartitionCount; k++)
                {
                    a[k] = value;
                    cntAccess++;
                }
                    
            }
        }

        /// <summary>
        /// Clear the array by de-referencing all subarrays and resetting to 0 length.
        /// Alloccated subarrays can be garbage collected.
        /// </summary>
        public void Clear()
        {
            // assign sub arrays to null so they can be garbage collected
            if (parts != null)
            {
                for (int i = 0; i < parts.Length; i++)
                {
                    if (parts[i] != null)
                        parts[i] = null;
                }
            }

            // After this the next write rebuilds the outer array on the resize path. Because the
            // default value is reset and its flag cleared, new partitions are not pre-filled until
            // DefaultValue is assigned again.
            parts = null;
            len = 0;
            nrParts = 0;
            allocatedParts = 0;
            cntAccess = 0;
            defaultValue = new T();
            hasDefaultValue = false;
        }

        /// <summary>
        /// Add one element to the end of the array
        /// </summary>
        public void Add(T value)
        {
            // len is incremented before the setter runs, so the setter sees index < len and does
            // not extend Length a second time.
            this[len++] = value;
            cntAccess ++;
        }

        /// <summary>
        /// Add a range of elements to the end of the array
        /// </summary>
        public void AddRange(T[] arr)
        {
            // we cannot use Array.Copy because the DynamicArray has not all elements stored in one array.
            for (int i = 0; i < arr.Length; i++)
                this[len++] = arr[i];

            // A null arr throws when arr.Length is read in the loop above.
            cntAccess += arr.Length;
        }

    }
}
