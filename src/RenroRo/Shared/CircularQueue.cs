/*
 * A fixed-capacity FIFO of references kept in a ring: firstInLine is the head's slot, count the
 * number of items, and positions wrap by subtracting the array length once. Enqueue throws when
 * full, while Dequeue and LastInLine return null on empty. Removing from the middle shifts later
 * items one slot toward the head, so queue order is kept.
 */
namespace RenroRo.Shared
{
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
                // Wraps with one subtraction, so index must stay below MaxLength; e.g. length 8,
                // head 6, index 3 gives slot 1.
                int arrayIndex = index + firstInLine;

                if (arrayIndex >= array.Length)
                    arrayIndex -= array.Length;

                return array[arrayIndex];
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
                if (count < 1)
                    return null;

                int arrayIndex = firstInLine + count - 1;

                if (arrayIndex >= array.Length)
                    arrayIndex -= array.Length;

                return array[arrayIndex];
            }
        }

        public void Enqueue(T item)
        {
            int arrayIndex;

            if (count >= array.Length)
                throw new InvalidOperationRouteException(Resources.StringTable.GetString279());

            // The tail slot is head plus count, wrapped; e.g. length 4, head 3, count 2 writes
            // slot 1.
            arrayIndex = count + firstInLine;

            if (arrayIndex >= array.Length)
                arrayIndex -= array.Length;

            array[arrayIndex] = item;
            count++;
        }

        public T Dequeue()
        {
            T item;

            if (count < 1)
                return null;

            count--;
            item = array[firstInLine];
            // The emptied slot is set to null so the array no longer refers to the dequeued item.
            array[firstInLine] = null;
            firstInLine++;

            if (firstInLine >= array.Length)
                firstInLine -= array.Length;

            return item;
        }

        public void Remove(T item)
        {
            int arrayIndex = firstInLine;

            for (int t = 0; t < count; t++)
            {
                if (arrayIndex >= array.Length)
                    arrayIndex -= array.Length;

                // == on a class type compares references. After a removal the next item has
                // shifted into arrayIndex, so the index stays and t is stepped back to recheck
                // that slot.
                if (array[arrayIndex] == item)
                {
                    RemoveSlot(arrayIndex);
                    count--;
                    t--;
                }
                else arrayIndex++;
            }
        }

        public void RemoveAT(int index)
        {
            int arrayIndex = index + firstInLine;

            if (arrayIndex >= array.Length)
                arrayIndex -= array.Length;

            // index < count rejects positions past the tail; arrayIndex >= 0 rejects indexes
            // negative enough to land before slot 0.
            if (arrayIndex >= 0 && index < count)
            {
                RemoveSlot(arrayIndex);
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

            // Walks from the removed slot to the tail, wrapping at the end, pulling each next item
            // back one slot; the freed tail slot is then nulled.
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
        /// Returns the live ring array, not a copy; callers read count items from startIndex and
        /// must wrap at its length themselves.
        /// </summary>
        public T[] GetArray(out int startIndex, out int count)
        {
            startIndex = firstInLine;
            count = this.count;
            return array;
        }
    }

}
