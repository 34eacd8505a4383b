namespace RenroRo.Shared
{
    /// <summary>
    /// Element-by-element array helpers built on plain loops.
    /// </summary>
    public static class ArrayMethods
    {
        public static void Fill<T>(T[] array, T value)
        {
            int index,
                length = array.Length;

            // The do-while below always runs at least once, so without this return an empty array
            // would be written to and throw.
            if (length == 0)
                return;

            index = 0;

            // The first pass writes length mod 8 items, or a full 8 when that is zero, and every
            // later pass writes 8. For length 19 the passes write 3, 8 and 8.
            int blockSize = length & 7;

            if (blockSize == 0)
                blockSize = 8;

            do
            {
                for (int t = 0; t < blockSize; t++)
                    array[index++] = value;

                blockSize = 8;
            }
            while ((length -= 8) > 0);
        }

        /// <summary>
        /// Fills only the first length elements; length must not exceed array.Length.
        /// </summary>
        public static void Fill<T>(T[] array, T value, int length)
        {
            int index;

            if (length == 0)
                return;

            index = 0;

            int blockSize = length & 7;

            if (blockSize == 0)
                blockSize = 8;

            do
            {
                for (int t = 0; t < blockSize; t++)
                    array[index++] = value;

                blockSize = 8;
            }
            while ((length -= 8) > 0);
        }

        /// <summary>
        /// destArray is replaced with a new array when it is null or a different size, so the
        /// caller's reference can change.
        /// </summary>
        public static void Copy<T>(T[] srcArray, ref T[] destArray)
        {
            if (destArray == null || destArray.Length != srcArray.Length)
                destArray = new T[srcArray.Length];

            for (int t = 0; t < destArray.Length; t++)
                destArray[t] = srcArray[t];
        }

        /// <summary>
        /// Uses the same indices in both arrays, startIndex through startIndex + length - 1.
        /// </summary>
        public static void Copy<T>(T[] srcArray, T[] destArray, int startIndex, int length)
        {
            for (int t = startIndex; t < startIndex + length; t++)
                destArray[t] = srcArray[t];
        }

        public static void Copy<T>(T[] srcArray, T[] destArray, int srcStartIndex, int destStartIndex, int length)
        {
            for (int t = 0; t < length; t++)
                destArray[t + destStartIndex] = srcArray[t + srcStartIndex];
        }

        // 	Assumes array.Length is one value larger than the number of shuffled items, with the largest value (the last array element)
        // 	being an empty spot on the far right of the array. Really only for internal use.  Just use a list if you want convenience.
        // 	Insert a new value into the array at a certain position by shuffling all its contents to the right.  The rightmost spot is 
        // 	replaced by the right element copied from its neightbor on the left (shuffling the array contents the right).
        public static void Insert<T>(T[] array, T value, int insertAtIndex)
        {
            for (int t = array.Length - 1; t > insertAtIndex; t--)
                array[t] = array[t - 1];

            array[insertAtIndex] = value;
        }

        /// <summary>
        /// arrayLength counts the spare slot, so the element at arrayLength - 1 is overwritten and
        /// anything past it is untouched.
        /// </summary>
        public static void Insert<T>(T[] array, int arrayLength, T value, int insertAtIndex)
        {
            for (int t = arrayLength - 1; t > insertAtIndex; t--)
                array[t] = array[t - 1];

            array[insertAtIndex] = value;
        }

        // Removes an array element and shuffles all the elements after it to the left.
        public static void RemoveAt<T>(T[] array, int index)
        {
            // The last slot keeps its old value; the caller tracks the shorter length.
            for (int t = index; t < array.Length - 1; t++)
                array[t] = array[t + 1];
        }

        public static void RemoveAt<T>(T[] array, int arrayLength, int index)
        {
            for (int t = index; t < arrayLength - 1; t++)
                array[t] = array[t + 1];
        }

        /// <summary>
        /// Returns a new array one element shorter; the input array is left unchanged.
        /// </summary>
        public static T[] RemoveAndResize<T>(T[] array, int index)
        {
            int count = 0;
            T[] newArray = new T[array.Length - 1];

            for (int t = 0; t < array.Length; t++)
            {
                if (t != index)
                    newArray[count++] = array[t];
            }

            return newArray;
        }

        public static T[] RemoveAndResize<T>(T[] array, int arrayLength, int index)
        {
            int count = 0;
            T[] newArray = new T[arrayLength - 1];

            for (int t = 0; t < arrayLength; t++)
            {
                if (t != index)
                    newArray[count++] = array[t];
            }

            return newArray;
        }

        /// <summary>
        /// For an odd length the middle element stays where it is.
        /// </summary>
        public static void Reverse<T>(T[] array)
        {
            for (int p = 0; p < array.Length / 2; p++)
            {
                T temp = array[p];

                array[p] = array[array.Length - p - 1];
                array[array.Length - p - 1] = temp;
            }
        }
    }
}
