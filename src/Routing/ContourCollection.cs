/*
 * Holds an ordered list of ContourLevel items, forwards the IList members to it, and adds queries
 * over the whole set. Point tests stop at the first item that contains the point, bounds are the
 * union of every item's bounds, and ShowAll and HideAll apply to each item. The constructors copy
 * the given items into a new list, but the items themselves are shared, and Append adds another
 * collection's items in their order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using RenroRo.Shared;
using Resources;

namespace Routing
{
	internal class ContourCollection : IList<ContourLevel>, ICollection<ContourLevel>, IEnumerable<ContourLevel>, IEnumerable
	{
		public ContourCollection()
		{
			this.items = new List<ContourLevel>();
		}

		public ContourCollection(ContourLevel[] levels)
			: this()
		{
			this.items.AddRange(levels);
		}

		public ContourCollection(List<ContourLevel> levels)
			: this()
		{
			this.items.AddRange(levels);
		}

		/// <summary>
		/// A null collection is ignored.
		/// </summary>
		public void Append(ContourCollection other)
		{
			if (other != null)
			{
				for (int i = 0; i < other.Count; i++)
				{
					this.items.Add(other[i]);
				}
			}
		}

		/// <summary>
		/// Sum of each item's point count, computed on every read; 0 when empty.
		/// </summary>
		public int TotalSize
		{
			get
			{
				int total = 0;
				for (int i = 0; i < this.Count; i++)
				{
					total += this[i].CountPoints();
				}
				return total;
			}
		}

		public bool ContainsPoint(PointD point)
		{
			return this.ContainsXY(point.X, point.Y);
		}

		public bool ContainsXY(double x, double y)
		{
			for (int i = 0; i < this.items.Count; i++)
			{
				if (this.items[i].Contains(x, y))
				{
					return true;
				}
			}
			return false;
		}

		public ContourLevel FindAt(PointD point)
		{
			return this.FindAtXY(point.X, point.Y);
		}

		/// <summary>
		/// Returns the first item that contains the point in list order, so with overlapping levels
		/// the earlier one wins; null when none does.
		/// </summary>
		public ContourLevel FindAtXY(double x, double y)
		{
			for (int i = 0; i < this.items.Count; i++)
			{
				if (this.items[i].Contains(x, y))
				{
					return this.items[i];
				}
			}
			return null;
		}

		public void GetBounds(out double minX, out double minY, out double maxX, out double maxY)
		{
			// An empty collection reports a zero box rather than the MaxValue and MinValue seeds.
			if (this.items.Count == 0)
			{
				minX = (minY = (maxX = (maxY = 0.0)));
				return;
			}
			minX = double.MaxValue;
			minY = double.MaxValue;
			maxX = double.MinValue;
			maxY = double.MinValue;
			for (int i = 0; i < this.items.Count; i++)
			{
				this.items[i].GetBounds(out double levelMinX, out double levelMinY, out double levelMaxX, out double levelMaxY);
				if (levelMinX < minX)
				{
					minX = levelMinX;
				}
				if (levelMinY < minY)
				{
					minY = levelMinY;
				}
				if (levelMaxX > maxX)
				{
					maxX = levelMaxX;
				}
				if (levelMaxY > maxY)
				{
					maxY = levelMaxY;
				}
			}
		}

		public object Tag
		{
			get
			{
				return this.tag;
			}
			set
			{
				this.tag = value;
			}
		}

		/// <summary>
		/// Rebuilt from the items on each read.
		/// </summary>
		public RectangleD Bounds
		{
			get
			{
				this.GetBounds(out double minX, out double minY, out double maxX, out double maxY);
				return new RectangleD(minX, minY, maxX, maxY);
			}
		}

		public int IndexOf(ContourLevel item)
		{
			return this.items.IndexOf(item);
		}

		public void Insert(int index, ContourLevel item)
		{
			this.items.Insert(index, item);
		}

		public void RemoveAt(int index)
		{
			this.items.RemoveAt(index);
		}

		public ContourLevel this[int index]
		{
			get
			{
				return this.items[index];
			}
			set
			{
				this.items[index] = value;
			}
		}

		public void Add(ContourLevel item)
		{
			this.items.Add(item);
		}

		public void Clear()
		{
			this.items.Clear();
		}

		public bool Contains(ContourLevel item)
		{
			return this.items.Contains(item);
		}

		public void CopyTo(ContourLevel[] array, int arrayIndex)
		{
			this.items.CopyTo(array, arrayIndex);
		}

		public int Count
		{
			get
			{
				return this.items.Count;
			}
		}

		public bool IsReadOnly
		{
			get
			{
				return false;
			}
		}

		public bool Remove(ContourLevel item)
		{
			return this.items.Remove(item);
		}

		public IEnumerator<ContourLevel> GetEnumerator()
		{
			return this.items.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return this.items.GetEnumerator();
		}

		public void ShowAll()
		{
			for (int i = 0; i < this.Count; i++)
			{
				this.items[i].Show();
			}
		}

		public void HideAll()
		{
			for (int i = 0; i < this.Count; i++)
			{
				this.items[i].Hide();
			}
		}

		public override string ToString()
		{
			return StringTable.GetString198() + this.items.Count + StringTable.GetString199();
		}

		private List<ContourLevel> items;

		private object tag;
	}
}
