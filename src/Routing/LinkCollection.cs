/*
 * Keeps a list of link records with at most one record per link id, paired with a bit set indexed
 * by link id so membership checks skip the list. Adding, setting or inserting marks the list
 * unsorted. Lookup and removal by id sort the list by link id on demand, then binary search with a
 * probe record that holds only the id. Clear leaves the list empty and marked sorted.
 */
using System;
using System.Collections.Generic;
using App.Routing;

namespace Routing
{
	#region LinkCollection
	internal class LinkCollection : IList<LinkRecord>
	{
		private List<LinkRecord> records;
		/// <summary>
		/// One bit per link id, sized from graph.LinkCount2 when the collection is made; link ids
		/// are used directly as bit positions.
		/// </summary>
		private RenroRo.Shared.Bits present;
		private RoadGraph graph;
		private bool sorted;
		private IComparer<LinkRecord> comparer;
		private Object sortLock = new Object(); // For thread-safety when using sorting on demand.

		public LinkCollection( RoadGraph graph )
		{
			this.graph = graph;
			records = new List<LinkRecord>();
			present = new RenroRo.Shared.Bits( graph.LinkCount2 );
			comparer = new LinkIndexComparer();
		}

		public LinkCollection( RoadGraph graph, LinkRecord[] items ) : this( graph )
		{
			if ( items != null )
			{
				foreach ( LinkRecord item in items )
				{
					this.Add( item );
				}
			}
		}

		public LinkRecord this[ int index ]
		{
			get
			{
				if ( index < 0 || index >= records.Count )
				{
					throw new RenroRo.Shared.ArgumentOutOfRangeRouteException( Resources.StringTable.GetString60() + index );
				}
				return records[index];
			}
			set
			{
				if ( index < 0 || index >= records.Count )
				{
					throw new RenroRo.Shared.ArgumentOutOfRangeRouteException( Resources.StringTable.GetString60() + index );
				}
				// The old record's bit is cleared before the new one is set, so replacing a record
				// with another of the same id leaves its bit set.
				present[records[index].GetLinkId()] = false;
				records[index] = value;
				present[value.GetLinkId()] = true;
				sorted = false;
			}
		}

		#region ICollection<LinkRecord> Members

		public bool IsReadOnly
		{
			get { return false; }
		}

		public int Count
		{
			get { return records.Count; }
		}

		internal bool IsSorted
		{
			get { return sorted; }
		}

		public void Add( LinkRecord record )
		{
			// A second record whose id is already present throws instead of being added, which
			// keeps each binary search on id unambiguous.
			if ( present[record.GetLinkId()] )
			{
				throw new RenroRo.Shared.InvalidOperationRouteException( Resources.StringTable.GetString61() + record.GetLinkId() + Resources.StringTable.GetString62() );
			}

			records.Add( record );
			present[record.GetLinkId()] = true;
			sorted = false;
		}

		internal void EnsureSorted()
		{
			if ( !sorted ) // Might have been sorted by another thread.
			{
				// Sort this cost table on the fly.
				records.Sort( comparer );
				sorted = true;
			}
		}

		public void Clear()
		{
			records.Clear();
			present.Clear();
			// An empty list counts as sorted, so the next lookup by id skips the sort.
			sorted = true;
		}

		public bool Contains( LinkRecord record )
		{
			return this.ContainsId( record.GetLinkId() );
		}

		public bool ContainsId( int linkId )
		{
			return present[linkId];
		}

		public bool ContainsLink( RouteLink link )
		{
			return present[link.LinkId()];
		}

		public LinkRecord FindById( int linkId )
		{
			if ( present[linkId] )
			{
				if ( !sorted ) // Might have been sorted by another thread.
				{
					lock ( sortLock )
					{
						if ( !sorted ) // Might have been sorted by another thread while we were waiting for the lock.
						{
							EnsureSorted();
						}
					}
				}

				// The probe carries only the id, which is all the comparer reads; a matching
				// record is expected because the id's bit was set.
				int position = records.BinarySearch( new LinkRecord( graph, linkId ), comparer );
				return records[position];
			}
			else
			{
				throw new RenroRo.Shared.InvalidArgumentRouteException( Resources.StringTable.GetString63() + linkId + Resources.StringTable.GetString64() );
			}
		}

		public LinkRecord FindByLink( RouteLink link )
		{
			return this.FindById( link.LinkId() );
		}

		public void CopyTo( LinkRecord[] array, int arrayIndex )
		{
			records.CopyTo( array, arrayIndex );
		}

		public IEnumerator<LinkRecord> GetEnumerator()
		{
			return records.GetEnumerator();
		}

		#endregion
		#region IList<LinkRecord> Members

		public int IndexOf( LinkRecord record )
		{
			return records.IndexOf( record );
		}

		public void Insert( int index, LinkRecord record )
		{
			if ( index < records.Count )
			{
				present[records[index].GetLinkId()] = true;
			}

			records.Insert( index, record );
			present[record.GetLinkId()] = true;
			sorted = false;
		}

		public bool Remove( LinkRecord record )
		{
			present[record.GetLinkId()] = false;
			return records.Remove( record );
		}

		public bool RemoveById( int linkId )
		{
			if ( present[linkId] )
			{
				if ( !sorted )
				{
					// Sorting must come first because BinarySearch on an unsorted list does not
					// give a reliable position.
					EnsureSorted();
				}

				int position = records.BinarySearch( new LinkRecord( graph, linkId ), comparer );
				this.RemoveAt( position );
				return true;
			}
			else
			{
				return false;
			}
		}

		public bool RemoveByLink( RouteLink link )
		{
			return this.RemoveById( link.LinkId() );
		}

		public void RemoveAt( int index )
		{
			// Removing an element keeps the rest in order, so the sort flag stays as it was.
			present[records[index].GetLinkId()] = false;
			records.RemoveAt( index );
		}

        #endregion

        #region IEnumerable Members

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return records.GetEnumerator();
        }

        #endregion

        public LinkCollection Clone()
		{
			// The copy re-adds every record through Add, building its own bit set and starting
			// unsorted.
			return new LinkCollection( graph, records.ToArray() );
		}

		#region Nested type: LinkIndexComparer

		private class LinkIndexComparer : IComparer<LinkRecord>
		{
			#region IComparer<LinkRecord> Members

			/// <summary>
			/// Orders by ascending link id; equal ids compare as 0, which lets BinarySearch match
			/// the id-only probe.
			/// </summary>
			public int Compare( LinkRecord first, LinkRecord second )
			{
				if ( first.GetLinkId() < second.GetLinkId() )
				{
					return -1;
				}
				else if ( first.GetLinkId() > second.GetLinkId() )
				{
					return 1;
				}
				else
				{
					return 0;
				}
			}

			#endregion
		}

		#endregion
	}

	#endregion
}
