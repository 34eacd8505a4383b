using System;

namespace App.Routing
{
    /// <summary>
    /// A growable list whose backing array is handed out as Items (valid up to Count).
    /// </summary>
    internal class Tracker<T>
    {
        private T[] items = new T[16];
        private int count;

        public T[] Items
        {
            get { return items; }
        }

        public int Count
        {
            get { return count; }
        }

        public T this[int index]
        {
            get { return items[index]; }
            set { items[index] = value; }
        }

        public void Add(T value)
        {
            SetCount(count + 1);
            items[count - 1] = value;
        }

        public void AddRange(Tracker<T> other)
        {
            int start = count;
            SetCount(count + other.count);
            Array.Copy(other.items, 0, items, start, other.count);
        }

        /// <summary>
        /// Sets the length, growing the array where needed; new entries hold default values.
        /// </summary>
        public void SetCount(int newCount)
        {
            if (items == null)
                items = new T[Math.Max(16, newCount)];
            else if (newCount > items.Length)
                Array.Resize(ref items, Math.Max(newCount, items.Length * 2));
            if (newCount > count)
                Array.Clear(items, count, newCount - count);
            count = newCount;
        }

        public void Clear()
        {
            count = 0;
        }

        public void Reverse()
        {
            Array.Reverse(items, 0, count);
        }

        /// <summary>
        /// Drops the backing array; the next Add makes a new one.
        /// </summary>
        public void Release()
        {
            items = null;
            count = 0;
        }
    }
}
