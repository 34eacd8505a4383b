/*
 * Keeps int keys in a binary min-heap ordered by double priority, stored in two parallel arrays,
 * plus one item held outside the heap in the pending fields. Enqueue keeps the pending item at or
 * below every heap priority, so Dequeue, Current and TopPriority serve it first without touching
 * the heap. The index-based readers (CostOf, Find, Keys, Priorities) first push the pending item
 * into the heap, so array positions then cover every stored item. Execute empties the queue for
 * reuse.
 */
using System;
using Routing;

namespace App.Routing
{
	internal class KeyPriorityQueue : IRoutePlanner
	{
		private const int DefaultCapacity = 1024;
		private int[] keys = new int[DefaultCapacity];
		private double[] priorities = new double[DefaultCapacity];
		private int count;
		private int capacity = DefaultCapacity;
		/// <summary>
		/// -1 means there is no pending item; the readers treat any non-negative key as present.
		/// </summary>
		private int pendingKey = -1;
		private double pendingPriority;

		public int Count
		{
			get { return count + (pendingKey >= 0 ? 1 : 0); }
		}

		public double CostOf(int index)
		{
			// Flushing the pending item makes positions 0 to count-1 cover every item, with the
			// minimum at 0; the same block opens Find, Keys and Priorities.
			if (pendingKey >= 0)
			{
				if (count == capacity)
				{
					Capacity = Capacity * 2;
				}
				keys[count] = pendingKey;
				priorities[count] = pendingPriority;
				SiftUp(count);
				count++;
				pendingKey = -1;
			}
			return priorities[index];
		}

		public int Find(int index)
		{
			if (pendingKey >= 0)
			{
				if (count == capacity)
				{
					Capacity = Capacity * 2;
				}
				keys[count] = pendingKey;
				priorities[count] = pendingPriority;
				SiftUp(count);
				count++;
				pendingKey = -1;
			}
			return keys[index];
		}

		public int[] Keys
		{
			get
			{
				if (pendingKey >= 0)
				{
					if (count == capacity)
					{
						Capacity = Capacity * 2;
					}
					keys[count] = pendingKey;
					priorities[count] = pendingPriority;
					SiftUp(count);
					count++;
					pendingKey = -1;
				}
				// Returns the backing array itself, whose length is Capacity, so only the first
				// Count entries are in use.
				return keys;
			}
		}

		public int[] NullKeys
		{
			get { return null; }
		}

		public double[] Priorities
		{
			get
			{
				if (pendingKey >= 0)
				{
					if (count == capacity)
					{
						Capacity = Capacity * 2;
					}
					keys[count] = pendingKey;
					priorities[count] = pendingPriority;
					SiftUp(count);
					count++;
					pendingKey = -1;
				}
				return priorities;
			}
		}

		public int Capacity
		{
			get { return capacity; }
			set
			{
				if (value != capacity)
				{
					capacity = value;
					Array.Resize(ref keys, capacity);
					Array.Resize(ref priorities, capacity);
				}
			}
		}

		public int Current()
		{
			if (pendingKey >= 0)
			{
				return pendingKey;
			}
			return keys[0];
		}

		public double TopPriority()
		{
			if (pendingKey >= 0)
			{
				return pendingPriority;
			}
			return priorities[0];
		}

		public void Execute()
		{
			// Arrays that grew past 100000 entries are dropped back to 1024; smaller grown arrays
			// are kept and only the counters reset.
			if (capacity > 100000)
			{
				capacity = DefaultCapacity;
				keys = new int[DefaultCapacity];
				priorities = new double[DefaultCapacity];
			}
			count = 0;
			pendingKey = -1;
		}

		public void Enqueue(int newItemIndex, double newItemValue)
		{
			if (pendingKey == -1)
			{
				// A new item no larger than the root becomes pending. Otherwise the old root moves
				// to pending and the new item takes the root and sinks, e.g. root 2 and new 5:
				// pending becomes 2, and 5 sinks below the next smallest.
				if (count == 0 || newItemValue <= priorities[0])
				{
					pendingKey = newItemIndex;
					pendingPriority = newItemValue;
					return;
				}
				pendingKey = keys[0];
				pendingPriority = priorities[0];
				keys[0] = newItemIndex;
				priorities[0] = newItemValue;
				SiftDown(0);
			}
			else
			{
				// This branch stores into keys[count], so capacity is checked here and
				// doubled when full.
				if (count == capacity)
				{
					Capacity = Capacity * 2;
				}
				// Of the pending item and the new one, the smaller stays pending and the other is
				// appended and sifted up, so the pending priority stays at or below the heap root.
				if (newItemValue < pendingPriority)
				{
					keys[count] = pendingKey;
					priorities[count] = pendingPriority;
					pendingKey = newItemIndex;
					pendingPriority = newItemValue;
				}
				else
				{
					keys[count] = newItemIndex;
					priorities[count] = newItemValue;
				}
				SiftUp(count);
				count++;
			}
		}

		public int Dequeue(out double nextItemValue)
		{
			if (pendingKey >= 0)
			{
				int result = pendingKey;
				pendingKey = -1;
				nextItemValue = pendingPriority;
				return result;
			}
			if (count == 0)
			{
				throw new InvalidOperationException(Resources.StringTable.GetEntry948());
			}
			int key = keys[0];
			nextItemValue = priorities[0];
			// count is decremented first so keys[count] is the last heap entry; it fills the root
			// and sinks. With one entry left, the root copies onto itself and SiftDown stops at
			// once.
			count--;
			keys[0] = keys[count];
			priorities[0] = priorities[count];
			SiftDown(0);
			return key;
		}

		public int Dequeue()
		{
			if (pendingKey >= 0)
			{
				int result = pendingKey;
				pendingKey = -1;
				return result;
			}
			if (count == 0)
			{
				throw new InvalidOperationException(Resources.StringTable.GetEntry948());
			}
			int key = keys[0];
			count--;
			keys[0] = keys[count];
			priorities[0] = priorities[count];
			SiftDown(0);
			return key;
		}

		private void SiftUp(int index)
		{
			double priority = priorities[index];
			int key = keys[index];
			// The parent of i is (i-1)>>1; at index 0 the arithmetic shift gives -1 and ends the
			// loop, e.g. 5 -> 2 -> 0 -> -1. The strict < leaves equal priorities below their
			// parent.
			for (int parent = index - 1 >> 1; parent > -1 && priority < priorities[parent]; parent = index - 1 >> 1)
			{
				keys[index] = keys[parent];
				priorities[index] = priorities[parent];
				index = parent;
			}
			keys[index] = key;
			priorities[index] = priority;
		}

		private void SiftDown(int index)
		{
			double priority = priorities[index];
			int key = keys[index];
			while (true)
			{
				int left = (index << 1) + 1;
				if (left >= count)
				{
					break;
				}
				int right = (index << 1) + 2;
				// Children of i are 2i+1 and 2i+2, and on a tie the right child is taken. The
				// moving item is held aside and written once where it stops.
				int smallest = (right >= count) ? left : (priorities[left] < priorities[right] ? left : right);
				if (!(priority > priorities[smallest]))
				{
					break;
				}
				keys[index] = keys[smallest];
				priorities[index] = priorities[smallest];
				index = smallest;
			}
			priorities[index] = priority;
			keys[index] = key;
		}

		public bool Contains(int item)
		{
			if (item == pendingKey)
			{
				return true;
			}
			for (int i = 0; i < count; i++)
			{
				if (keys[i] == item)
				{
					return true;
				}
			}
			return false;
		}
	}
}
