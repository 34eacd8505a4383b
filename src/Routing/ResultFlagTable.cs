using System;
using System.Collections.Generic;
using RenroRo.FleetRoute;
using RenroRo.Shared;

namespace Routing
{
    /// <summary>
    /// Remembers the fleet results the search workers have already been at, keyed by a signature
    /// of their routes, so equal plans reached by different moves or workers share one entry.
    /// The low bits (NodeFlags.LowerBits) count how often a plan was taken as the current one;
    /// NodeFlags.Terminal marks a plan whose improvement is finished, so it is not worked on again.
    /// The table is shared by all workers and records at most Capacity plans.
    /// </summary>
    internal class ResultFlagTable
    {
        private FleetCalculationOptions options;
        private Dictionary<ulong, NodeFlags> entries = new Dictionary<ulong, NodeFlags>();
        private int capacity;
        private bool useLocking;

        internal void Initialize(FleetCalculationOptions problem, int maxEntries)
        {
            options = problem;
            capacity = Math.Max(0, maxEntries);
            // Route signatures are CRC-32 values of the node lists.
            if (options.Checksummer == null)
                options.Checksummer = new Crc32Calculator();
            entries = new Dictionary<ulong, NodeFlags>();
        }

        /// <summary>
        /// Locking is only needed when several workers share the table.
        /// </summary>
        internal void SetUseLocking(bool value)
        {
            useLocking = value;
        }

        /// <summary>
        /// The most plans the table records; later plans read as unseen.
        /// </summary>
        internal int GetCapacity()
        {
            return capacity;
        }

        internal NodeFlags GetFlags(FleetResult result)
        {
            if (result == null || entries == null)
                return NodeFlags.None;
            ulong key = GetKey(result);
            NodeFlags flags;
            if (useLocking)
            {
                lock (entries)
                {
                    if (!entries.TryGetValue(key, out flags))
                        flags = NodeFlags.None;
                }
            }
            else if (!entries.TryGetValue(key, out flags))
                flags = NodeFlags.None;
            return flags;
        }

        /// <summary>
        /// Counts one more visit of result. finished (the improvement of this plan ended) or
        /// exhausted (every neighbour was already finished) marks it Terminal.
        /// </summary>
        internal void SetFlags(FleetResult result, bool finished, bool exhausted)
        {
            if (result == null || entries == null)
                return;
            ulong key = GetKey(result);
            if (useLocking)
            {
                lock (entries)
                    Update(key, finished || exhausted);
            }
            else
                Update(key, finished || exhausted);
        }

        /// <summary>
        /// True when result is already finished (Terminal), so it need not be improved again.
        /// </summary>
        internal bool IsMarked(FleetResult result)
        {
            return (GetFlags(result) & NodeFlags.Terminal) != 0;
        }

        /// <summary>
        /// Forgets every plan. The table stays usable.
        /// </summary>
        internal void Reset()
        {
            Dictionary<ulong, NodeFlags> old = entries;
            if (old == null)
                return;
            lock (old)
                entries = new Dictionary<ulong, NodeFlags>();
        }

        private void Update(ulong key, bool terminal)
        {
            NodeFlags flags;
            if (!entries.TryGetValue(key, out flags))
            {
                if (entries.Count >= capacity)
                    return;
                flags = NodeFlags.None;
            }
            int visits = (int)(flags & NodeFlags.LowerBits);
            if (visits < (int)NodeFlags.LowerBits)
                visits++;
            flags = (flags & ~NodeFlags.LowerBits) | (NodeFlags)visits;
            if (terminal)
                flags |= NodeFlags.Terminal;
            entries[key] = flags;
        }

        /// <summary>
        /// Order of the routes does not matter: each route's hash (nodes and vehicle) is spread
        /// to 64 bits and summed, with the route count mixed in.
        /// </summary>
        private ulong GetKey(FleetResult result)
        {
            ulong key = (ulong)result.NrRoutes * 0x9E3779B97F4A7C15UL;
            for (int r = 0; r < result.NrRoutes; r++)
            {
                ulong h = result.Routes[r].GetRouteHash(options) + 0x9E3779B97F4A7C15UL;
                h = (h ^ (h >> 30)) * 0xBF58476D1CE4E5B9UL;
                h = (h ^ (h >> 27)) * 0x94D049BB133111EBUL;
                key += h ^ (h >> 31);
            }
            return key;
        }
    }
}
