/*
 * Keeps ints in last-in first-out order in an array that starts at 16 slots and doubles whenever
 * it is full, so the 17th push grows it to 32.
 */
namespace App.Routing
{
    /// <summary>
    /// A growable stack of ints.
    /// </summary>
    internal class StackInt
    {
        private int[] items = new int[16];
        private int count;

        public int Count
        {
            get { return count; }
        }

        public void Push(int value)
        {
            if (count == items.Length)
                System.Array.Resize(ref items, count * 2);
            items[count++] = value;
        }

        /// <summary>
        /// Pop and Peek expect Count above zero. Clear only resets the count and keeps the array at
        /// its size.
        /// </summary>
        public int Pop()
        {
            return items[--count];
        }

        public int Peek()
        {
            return items[count - 1];
        }

        public void Clear()
        {
            count = 0;
        }
    }
}
