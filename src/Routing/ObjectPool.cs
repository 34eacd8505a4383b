/*
 * Keeps up to 1000 spare instances on an array-backed stack for reuse. Return pushes an item and
 * clears the caller's reference, and Take pops the most recently returned item. The public
 * counters record hits, misses, returns, drops and the peak stack depth.
 */
using Resources;
using RenroRo.Shared;

namespace Routing
{
    internal class ObjectPool<T> where T : class, new()
    {        
        private int count;
        private T[] items;
        public int MissCount;
        public int HitCount;
        public int ReturnCount;
        public int PeakCount;
        public int DroppedCount;
        public int SpareCount;
        private const int Capacity = 1000;
        public ObjectPool()
        {
            this.items = new T[Capacity];
        }
        public void Clear()
        {
            // Clear starts a fresh array but leaves the statistics counters as they were.
            this.items = new T[Capacity];
            this.count = 0;
        }
        public void Return(ref T item)
        {
            if (item == null) {
                return;
            }
            // When the stack is full the item is not kept, but the caller's reference is still
            // cleared and the drop is counted.
            if (this.count >= Capacity)
            {
                item = default(T);
                this.DroppedCount++;
            }
            else
            {
                this.ReturnCount++;
                // Take nulls every slot it pops, so the slot at count must be empty; a filled slot
                // means the stack's bookkeeping is broken.
                if (this.items[this.count] != null)
                {
                    throw new InternalErrorRouteException(StringTable.GetString191());
                }
                this.items[this.count++] = item;
                if (this.count > this.PeakCount)
                {
                    this.PeakCount = this.count;
                }
                item = default(T);
            }
        }
        public T Take()
        {
            T result;
            if (this.count == 0)
            {
                this.MissCount++;
                // An empty pool yields null instead of constructing a new T, so callers must
                // handle the miss themselves.
                result = default(T);
            }
            else
            {
                this.HitCount++;
                this.count--;
                result = this.items[this.count];
                this.items[this.count] = default(T);
            }
            return result;
        }
    }
}
