namespace RenroRo.Shared
{
    /// <summary>
    /// Fixed-capacity ring of references. firstInLine is the head slot, and item i lives at
    /// firstInLine + i, wrapped once past the end.
    /// </summary>
    public class CircularQueue<T> where T : class
    {
        T[] array;
        int count;
        int firstInLine;

        public CircularQueue(int maxLength)
        {
            array = new T[maxLength];
            count = 0;
            firstInLine = 0;
        }

        public int Count
        {
            get { return count; }
        }

        public int MaxLength
        {
            get { return array.Length; }
        }

        public T this[int index]
        {
            get
            {
                // A single subtraction wraps correctly only while index is below the capacity.
                int ArrayIndex = index + firstInLine;

                if (ArrayIndex >= array.Length)
                    ArrayIndex -= array.Length;

                return array[ArrayIndex];
            }
        }

        public T FirstInLine
        {
            get { return array[firstInLine]; }
        }

        public T LastInLine
        {
            get
            {
                // Returns null when the queue is empty instead of throwing.
                if (count < 1)
                    return null;

                int ArrayIndex = firstInLine + count - 1;

                if (ArrayIndex >= array.Length)
                    ArrayIndex -= array.Length;

                return array[ArrayIndex];
            }
        }

        public void Enqueue(T task)
        {
            int ArrayIndex;

            // A full queue throws rather than overwriting the oldest item.
            if (count >= array.Length)
                throw new InvalidOperationRouteException(Resources.StringTable.GetString279());

            ArrayIndex = count + firstInLine;

            if (ArrayIndex >= array.Length)
                ArrayIndex -= array.Length;

            array[ArrayIndex] = task;
            count++;
        }

        public T Dequeue()
        {
            T task;

            if (count < 1)
                return null;

            count--;
            task = array[firstInLine];
            // Nulling the slot drops the queue's reference to the dequeued item.
            array[firstInLine] = null;
            firstInLine++;

            if (firstInLine >= array.Length)
                firstInLine -= array.Length;

            return task;
        }

        public void Remove(T task)
        {
            int ArrayIndex = firstInLine;

            // Compares references and removes every occurrence. t is stepped back so the slot, now
            // holding the next item, is checked again.
            for (int t = 0; t < count; t++)
            {
                if (ArrayIndex >= array.Length)
                    ArrayIndex -= array.Length;

                if (array[ArrayIndex] == task)
                {
                    RemoveSlot(ArrayIndex);
                    count--;
                    t--;
                }
                else ArrayIndex++;
            }
        }

        public void RemoveAT(int index)
        {
            int ArrayIndex = index + firstInLine;

            if (ArrayIndex >= array.Length)
                ArrayIndex -= array.Length;

            if (ArrayIndex >= 0 && index < count)
            {
                RemoveSlot(ArrayIndex);
                count--;
            }
            else throw new ArgumentOutOfRangeRouteException(Resources.StringTable.GetString280());
        }

        private void RemoveSlot(int arrayIndex)
        {
            int next;
            int last = firstInLine + count - 1;

            if (last >= array.Length)
                last -= array.Length;

            while (arrayIndex != last)
            {
                next = arrayIndex + 1;
                if (next >= array.Length)
                    next = 0;
                array[arrayIndex] = array[next];
                arrayIndex = next;
            }

            array[last] = null;
        }

        public void Clear()
        {
            firstInLine = count = 0;
            System.Array.Clear(array, 0, array.Length);
        }

        /// <summary>
        /// Hands out the backing array itself; the count items start at startIndex and may wrap
        /// past the end to slot 0.
        /// </summary>
        public T[] GetArray(out int startIndex, out int count)
        {
            startIndex = firstInLine;
            count = this.count;
            return array;
        }
    }

}
