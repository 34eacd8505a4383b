/*
 * Keeps PairNode structs in a binary min-heap ordered by Priority, with one item held outside the
 * heap in the pending fields whose priority never exceeds the heap root's. Each node carries an Id
 * and an int Tag; Dequeue returns the Id and hands back the Tag through its out parameter, not the
 * priority. CostOf and Find move the pending item into the heap before indexing, and Execute
 * clears the queue for reuse.
 */
using Routing;
using System;

namespace App.Routing
{
	internal class PairPriorityQueue : IRoutePlanner
	{
		private struct PairNode
		{
			public int Id;

			public int Tag;

			public double Priority;
		}

		private const int DefaultCapacity = 1024;

		private PairNode[] nodes = new PairNode[DefaultCapacity];

		private int count;

		private int capacity = DefaultCapacity;

		/// <summary>
		/// -1 marks the pending slot as empty; pendingTag and pendingPriority mean something only
		/// while pendingId is non-negative.
		/// </summary>
		private int pendingId = -1;

		private int pendingTag;

		private double pendingPriority;

		public int Count
		{
			get { return count + (pendingId >= 0 ? 1 : 0); }
		}

		public int Capacity
		{
			get { return capacity; }
			set
			{
				if (value != capacity)
				{
					capacity = value;
					Array.Resize(ref nodes, capacity);
				}
			}
		}

		public void Execute()
		{
			// Only arrays grown past 100000 nodes are replaced with a fresh 1024-node array;
			// otherwise the existing array is reused and only the counters reset.
			if (capacity > 100000)
			{
				capacity = DefaultCapacity;
				nodes = new PairNode[DefaultCapacity];
			}
			count = 0;
			pendingId = -1;
		}

		public double CostOf(int index)
		{
			if (pendingId >= 0)
			{
				if (count == capacity)
				{
					Capacity = Capacity * 2;
				}
				nodes[count].Id = pendingId;
				nodes[count].Tag = pendingTag;
				nodes[count].Priority = pendingPriority;
				SiftUp(count);
				count++;
				pendingId = -1;
			}
			return nodes[index].Priority;
		}

		public int Find(int index)
		{
			if (pendingId >= 0)
			{
				if (count == capacity)
				{
					Capacity = Capacity * 2;
				}
				nodes[count].Id = pendingId;
				nodes[count].Tag = pendingTag;
				nodes[count].Priority = pendingPriority;
				SiftUp(count);
				count++;
				pendingId = -1;
			}
			return nodes[index].Id;
		}

		/// <summary>
		/// newItemValue is stored as the Tag and weight as the heap Priority. If the heap is empty
		/// or weight is at most the root priority, the item just becomes pending; otherwise the old
		/// root becomes pending and the new node replaces the root and sinks.
		/// </summary>
		public void Enqueue(int newItemIndex, int newItemValue, double weight)
		{
			if (pendingId == -1)
			{
				if (count == 0 || weight <= nodes[0].Priority)
				{
					pendingId = newItemIndex;
					pendingPriority = weight;
					pendingTag = newItemValue;
					return;
				}
				pendingId = nodes[0].Id;
				pendingPriority = nodes[0].Priority;
				pendingTag = nodes[0].Tag;
				nodes[0].Id = newItemIndex;
				nodes[0].Tag = newItemValue;
				nodes[0].Priority = weight;
				SiftDown(0);
			}
			else
			{
				// This branch writes nodes[count], so capacity is doubled here when full.
				if (count == capacity)
				{
					Capacity = Capacity * 2;
				}
				// The smaller of the pending and the new node stays pending, and the other is
				// appended at count and sifted up.
				if (weight < pendingPriority)
				{
					nodes[count].Id = pendingId;
					nodes[count].Tag = pendingTag;
					nodes[count].Priority = pendingPriority;
					pendingId = newItemIndex;
					pendingPriority = weight;
					pendingTag = newItemValue;
				}
				else
				{
					nodes[count].Id = newItemIndex;
					nodes[count].Tag = newItemValue;
					nodes[count].Priority = weight;
				}
				SiftUp(count);
				count++;
			}
		}

		public int Current()
		{
			if (pendingId >= 0)
			{
				return pendingId;
			}
			return nodes[0].Id;
		}

		public double TopPriority()
		{
			if (pendingId >= 0)
			{
				return pendingPriority;
			}
			return nodes[0].Priority;
		}

		public int Dequeue(out int nextItemValue)
		{
			if (pendingId >= 0)
			{
				int result = pendingId;
				pendingId = -1;
				nextItemValue = pendingTag;
				return result;
			}
			if (count == 0)
			{
				throw new InvalidOperationException(Resources.StringTable.GetEntry949());
			}
			int id = nodes[0].Id;
			nextItemValue = nodes[0].Tag;
			// The last node, at the new count, overwrites the root field by field and sinks to
			// restore heap order.
			count--;
			nodes[0].Id = nodes[count].Id;
			nodes[0].Tag = nodes[count].Tag;
			nodes[0].Priority = nodes[count].Priority;
			SiftDown(0);
			return id;
		}

		private void SiftUp(int index)
		{
			double priority = nodes[index].Priority;
			int id = nodes[index].Id;
			int tag = nodes[index].Tag;
			// The parent index (i-1)>>1 reaches -1 from index 0, e.g. 6 -> 2 -> 0 -> -1, which
			// ends the climb; equal priorities do not move up.
			int parent = index - 1 >> 1;
			while (parent > -1 && priority < nodes[parent].Priority)
			{
				nodes[index].Id = nodes[parent].Id;
				nodes[index].Tag = nodes[parent].Tag;
				nodes[index].Priority = nodes[parent].Priority;
				index = parent;
				parent = index - 1 >> 1;
			}
			nodes[index].Id = id;
			nodes[index].Tag = tag;
			nodes[index].Priority = priority;
		}

		private void SiftDown(int index)
		{
			double priority = nodes[index].Priority;
			int id = nodes[index].Id;
			int tag = nodes[index].Tag;
			while (true)
			{
				int left = (index << 1) + 1;
				if (left >= count)
				{
					break;
				}
				int right = (index << 1) + 2;
				// When both children exist the right one wins ties; the node moves down only while
				// strictly greater than that child.
				int smallest = (right >= count) ? left : (nodes[left].Priority < nodes[right].Priority ? left : right);
				if (!(priority > nodes[smallest].Priority))
				{
					break;
				}
				nodes[index].Id = nodes[smallest].Id;
				nodes[index].Tag = nodes[smallest].Tag;
				nodes[index].Priority = nodes[smallest].Priority;
				index = smallest;
			}
			nodes[index].Id = id;
			nodes[index].Tag = tag;
			nodes[index].Priority = priority;
		}
	}
}
