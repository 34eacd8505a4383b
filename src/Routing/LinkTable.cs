using System;
using App.Routing;
using RenroRo.Shared;

namespace Routing
{
    /// <summary>
    /// Parent table of one search side, indexed by node or by link. An entry holds Unvisited
    /// until the search reaches it, and NoNode at a root. DirectedPair keeps two entries per link,
    /// one for each direction of travel; there an entry holds the slot of the previous link at
    /// the node the link is entered from.
    /// </summary>
    internal class LinkTable
    {
        internal enum TableMode
        {
            None = 0,
            Nodes = 1,
            Links = 2,
            Pair = 3,
            DirectedPair = 4
        }

        private const int NoNode = -2147483646;
        private const int Unvisited = -2147483647;

        private RoadGraph network;
        private DynamicArray<int> parents;
        private TableMode mode;
        private int capacity;

        public LinkTable(RoadGraph network)
        {
            this.network = network;
            mode = TableMode.None;
        }

        public TableMode Mode
        {
            get { return mode; }
        }

        /// <summary>
        /// Number of nodes or links the table covers.
        /// </summary>
        public int Capacity
        {
            get { return capacity; }
        }

        /// <summary>
        /// The raw entries; node searches read and write them directly.
        /// </summary>
        public DynamicArray<int> Parents
        {
            get { return parents; }
        }

        /// <summary>
        /// Marks every entry unvisited for a new search of the given kind and size.
        /// </summary>
        public void Reset(TableMode mode, int count)
        {
            this.mode = mode;
            capacity = count;
            if (parents == null)
            {
                parents = new DynamicArray<int>(EntryCount(count));
            }
            parents.DefaultValue = Unvisited;
            parents.SetAllAllocated(Unvisited);
            parents.Length = EntryCount(count);
        }

        /// <summary>
        /// Grows the table to count entries; new entries read as unvisited. It never shrinks.
        /// </summary>
        public void Grow(int count)
        {
            if (count > capacity)
            {
                capacity = count;
                if (parents != null)
                {
                    parents.Length = EntryCount(count);
                }
            }
        }

        /// <summary>
        /// Drops the entries; the next Reset allocates them again.
        /// </summary>
        public void Release()
        {
            if (parents != null)
            {
                parents.Clear();
            }
            parents = null;
            mode = TableMode.None;
            capacity = 0;
        }

        public int GetParent(int index)
        {
            if (mode == TableMode.DirectedPair)
            {
                int along = parents[2 * index];
                return along != Unvisited ? along : parents[2 * index + 1];
            }
            return parents[index];
        }

        public void SetParent(int index, int parent)
        {
            parents[index] = parent;
        }

        /// <summary>
        /// Records parent for travel along the link (FromNode to ToNode) or against it.
        /// </summary>
        public void SetDirectedParent(int link, int parent, bool along)
        {
            parents[DirectedIndex(link, along)] = parent;
        }

        /// <summary>
        /// Records parent only on the first visit; false when the entry was already reached.
        /// </summary>
        public bool TryVisit(int index, int parent)
        {
            if (parents[index] != Unvisited)
            {
                return false;
            }
            parents[index] = parent;
            return true;
        }

        public bool TryVisitDirected(int link, int parent, bool along)
        {
            int entry = DirectedIndex(link, along);
            if (parents[entry] != Unvisited)
            {
                return false;
            }
            parents[entry] = parent;
            return true;
        }

        /// <summary>
        /// True while the link has not been reached in that direction.
        /// </summary>
        public bool IsOpen(int link, bool along)
        {
            return parents[DirectedIndex(link, along)] == Unvisited;
        }

        /// <summary>
        /// Previous link of link travelled in the given direction, and the direction that link
        /// was travelled in. A root gives NoNode and an unreached entry Unvisited, both keeping
        /// the direction.
        /// </summary>
        public int GetParent(int link, bool along, out bool parentAlong)
        {
            int slot = parents[DirectedIndex(link, along)];
            parentAlong = along;
            if (slot == NoNode || slot == Unvisited)
            {
                return slot;
            }
            int node = along ? network.Links[link].FromNode : network.Links[link].ToNode;
            int previous = network.GetNodeLinkId(node, slot);
            parentAlong = network.Links[previous].ToNode == node;
            return previous;
        }

        private int DirectedIndex(int link, bool along)
        {
            return along ? 2 * link : 2 * link + 1;
        }

        private int EntryCount(int count)
        {
            return mode == TableMode.DirectedPair ? 2 * count : count;
        }
    }
}
