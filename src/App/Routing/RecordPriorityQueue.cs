/*
 * Keeps RecordNode structs in a binary min-heap ordered by Priority, with one record held outside
 * the heap in the pending fields whose priority stays at or below the heap root. Each node also
 * carries a Tag and a Weight, which Enqueue fills from obstaclesPenalty and distanceToEnd. Dequeue
 * returns the Id with the Weight and Tag through its out parameters, not the Priority. CostOf and
 * Find flush the pending record into the heap before reading by index, and Execute resets for
 * reuse.
 */
using Routing;
using System;

namespace App.Routing
{
	internal class RecordPriorityQueue : IRoutePlanner
	{
		private struct RecordNode
		{
			public int Id;

			public int Tag;

			public double Priority;

			public double Weight;
		}

		private const int DefaultCapacity = 1024;

		private RecordNode[] nodes = new RecordNode[DefaultCapacity];

		private int count;

		private int capacity = DefaultCapacity;

		/// <summary>
		/// -1 means there is no pending record; the other pending fields are read only while
		/// pendingId is non-negative.
		/// </summary>
		private int pendingId = -1;

		private int pendingTag;

		private double pendingPriority;

		private double pendingWeight;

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
			// Arrays grown past 100000 nodes go back to 1024 entries; otherwise the grown array is
			// kept and only the counters reset.
			if (capacity > 100000)
			{
				capacity = DefaultCapacity;
				nodes = new RecordNode[DefaultCapacity];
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
				nodes[count].Weight = pendingWeight;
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
				nodes[count].Weight = pendingWeight;
				SiftUp(count);
				count++;
				pendingId = -1;
			}
			return nodes[index].Id;
		}

		/// <summary>
		/// newItemValue is the ordering priority. When the heap is empty or it is at most the root
		/// priority, the record waits in the pending fields; otherwise the root's four fields move
		/// to pending and the new record takes the root and sinks.
		/// </summary>
		public void Enqueue(int newItemIndex, int obstaclesPenalty, double newItemValue, double distanceToEnd)
		{
			if (pendingId == -1)
			{
				if (count == 0 || newItemValue <= nodes[0].Priority)
				{
					pendingId = newItemIndex;
					pendingPriority = newItemValue;
					pendingWeight = distanceToEnd;
					pendingTag = obstaclesPenalty;
					return;
				}
				pendingId = nodes[0].Id;
				pendingPriority = nodes[0].Priority;
				pendingWeight = nodes[0].Weight;
				pendingTag = nodes[0].Tag;
				nodes[0].Id = newItemIndex;
				nodes[0].Tag = obstaclesPenalty;
				nodes[0].Priority = newItemValue;
				nodes[0].Weight = distanceToEnd;
				SiftDown(0);
			}
			else
			{
				// This branch writes nodes[count], so capacity is doubled here when the heap
				// is full.
				if (count == capacity)
				{
					Capacity = Capacity * 2;
				}
				// e.g. pending 3 and new 1: the new record becomes pending and the old one,
				// priority 3, is appended and sifted up; with new 4 the new record is appended
				// instead.
				if (newItemValue < pendingPriority)
				{
					nodes[count].Id = pendingId;
					nodes[count].Tag = pendingTag;
					nodes[count].Priority = pendingPriority;
					nodes[count].Weight = pendingWeight;
					pendingId = newItemIndex;
					pendingPriority = newItemValue;
					pendingWeight = distanceToEnd;
					pendingTag = obstaclesPenalty;
				}
				else
				{
					nodes[count].Id = newItemIndex;
					nodes[count].Tag = obstaclesPenalty;
					nodes[count].Priority = newItemValue;
					nodes[count].Weight = distanceToEnd;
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

		public int Dequeue(out double nextItemValue, out int nextItemObstaclesPenalty)
		{
			if (pendingId >= 0)
			{
				int result = pendingId;
				pendingId = -1;
				// nextItemValue receives the stored Weight, which came from distanceToEnd, not the
				// priority used for ordering.
				nextItemValue = pendingWeight;
				nextItemObstaclesPenalty = pendingTag;
				return result;
			}
			if (count == 0)
			{
				throw new InvalidOperationException(Resources.StringTable.GetEntry949());
			}
			int id = nodes[0].Id;
			nextItemValue = nodes[0].Weight;
			nextItemObstaclesPenalty = nodes[0].Tag;
			// Decrementing first makes nodes[count] the last heap node, which is copied to the
			// root and sunk.
			count--;
			nodes[0].Id = nodes[count].Id;
			nodes[0].Tag = nodes[count].Tag;
			nodes[0].Priority = nodes[count].Priority;
			nodes[0].Weight = nodes[count].Weight;
			SiftDown(0);
			return id;
		}

		private void SiftUp(int index)
		{
			double priority = nodes[index].Priority;
			double weight = nodes[index].Weight;
			int id = nodes[index].Id;
			int tag = nodes[index].Tag;
			// The parent index (i-1)>>1 turns -1 at the root through the arithmetic shift, ending
			// the climb; ties stay below.
			int parent = index - 1 >> 1;
			while (parent > -1 && priority < nodes[parent].Priority)
			{
				nodes[index].Id = nodes[parent].Id;
				nodes[index].Tag = nodes[parent].Tag;
				nodes[index].Priority = nodes[parent].Priority;
				nodes[index].Weight = nodes[parent].Weight;
				index = parent;
				parent = index - 1 >> 1;
			}
			nodes[index].Id = id;
			nodes[index].Tag = tag;
			nodes[index].Priority = priority;
			nodes[index].Weight = weight;
		}

		private void SiftDown(int index)
		{
			double priority = nodes[index].Priority;
			double weight = nodes[index].Weight;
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
				// The right child wins ties, and the record moves down only while strictly greater
				// than that child.
				int smallest = (right >= count) ? left : (nodes[left].Priority < nodes[right].Priority ? left : right);
				if (!(priority > nodes[smallest].Priority))
				{
					break;
				}
				nodes[index].Id = nodes[smallest].Id;
				nodes[index].Tag = nodes[smallest].Tag;
				nodes[index].Priority = nodes[smallest].Priority;
				nodes[index].Weight = nodes[smallest].Weight;
				index = smallest;
			}
			nodes[index].Id = id;
			nodes[index].Tag = tag;
			nodes[index].Priority = priority;
			nodes[index].Weight = weight;
		}
	}
}
