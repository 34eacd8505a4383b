using System;
using App.Routing;
using RenroRo.Shared;

namespace Routing
{
    /// <summary>
    /// Editing a map data
    /// </summary>
    internal class RouteOptimizer
    {
        private RoadGraph _cMap;
        private IRouteProgress _fbProgress;
        /// <summary>
        /// Default limit is 100 nodes; -1 removes every group except the first.
        /// </summary>
        private int _iRemoveGroupsSmallerThan = 100;
       
        /// <summary>
        /// creates a new data editor instance for specified map
        /// </summary>
        /// <param name="cMap">map instance</param>
        public RouteOptimizer(RoadGraph cMap)
        {
            _cMap = cMap;
        }
        /// <summary>
        /// creates a new data editor instance for specified map
        /// </summary>
        /// <param name="cMap">map instance</param>
        /// <param name="feedback">custom progress</param>
        public RouteOptimizer(RoadGraph cMap, IRouteProgress feedback)
            : this(cMap)
        {
            _fbProgress = feedback;
        }
        /// <summary>
        /// only node groups with fewer nodes than this value will be removed
        /// -1 means they will be removed anyway
        /// </summary>
        /// <returns>only node groups with fewer nodes than this value will be removed, -1 means they will be removed anyway</returns>
        public int MaxSegmentLength()
        {
            return _iRemoveGroupsSmallerThan;
        }
        /// <summary>
        /// only node groups with fewer nodes than this value will be removed
        /// -1 means they will be removed anyway
        /// </summary>
        public void MaxSegmentLength(int value)
        {
            _iRemoveGroupsSmallerThan = value;
        }

        /// <summary>
        /// removes small separated node groups, merges links through nodes with two links
        /// and updates link priorities; the network is validated afterwards
        /// </summary>
        /// <param name="option">optimization options</param>
        public void Optimize(OptimizeFlags option)
        {
            int prog = 0;

            // An empty network returns before locking, and ValidateIntegrity is not run.
            if (_cMap.NodeCount == 0) return;

            // One write lock covers all three steps; the finally block releases it even when a
            // step throws.
            _cMap.LockHandle.EnterWriteLock(false);
            try
            {
                RouteGroupAnalyzer _analyzer = new RouteGroupAnalyzer(_cMap);
                _analyzer.Progress = _fbProgress;

                // removing small separated node groups

                if ((option & OptimizeFlags.Prune) != 0)
                {
                    RouteGroupAnalyzer.NodeGroup[] _groups;
                    bool removed;

                    do
                    {
                        removed = false;
                        // Groups are fetched again on every pass because removal and compaction
                        // change the network. The loop repeats until a pass removes nothing.
                        _groups = _analyzer.GetGroups(RouteGroupAnalyzer.GroupKind.Connected);
                        // Starting at index 1 keeps the first group from GetGroups whatever its
                        // size.
                        for (int i = 1; i < _groups.Length; i++)
                        {
                            // The comparison is strict. With the limit at 100, a group of 99 nodes
                            // is removed and one of 100 is kept.
                            if (((_iRemoveGroupsSmallerThan == -1) || (_groups[i].Count < _iRemoveGroupsSmallerThan)))
                            {
                                _cMap.RemoveNodeBatch(_groups[i]);
                                removed = true;
                            }
                        }
                        // Compaction runs once per pass, after all of that pass's removals.
                        if (removed)
                            _cMap.TryCompact();

                    } while (removed);
                }

                // merging links through nodes with exactly two links

                if ((option & OptimizeFlags.Reindex) != 0)
                {
                    if (_fbProgress != null)
                        _fbProgress.RaiseEvent(this, Resources.StringTable.GetString226(), 0d, false, null);

                    int merged = 0;

                    // NodeCount is read on every iteration. Merges are compacted only after the
                    // loop.
                    for (int i = 0; i < _cMap.NodeCount; i++)
                    {
                        if (_cMap.GetNodeLinkCount(i) == 2)
                        {
                            int linkindex1 = _cMap.GetNodeLinkId(i, 0);
                            int linkindex2 = _cMap.GetNodeLinkId(i, 1);
                            if (_cMap.CanMergeLinks(linkindex1, linkindex2))
                            {
                                _cMap.MergeLinks(linkindex1, linkindex2);
                                merged++;
                            }
                        }
                        // Progress is raised about every 10000 nodes and scaled to at most 0.8 for
                        // this step. Example: node 50000 of 100000 reports 0.4.
                        if (prog++ > 10000 && _fbProgress != null)
                        {
                            _fbProgress.RaiseEvent(this, Resources.StringTable.GetString226(), 0.8 * i / _cMap.NodeCount, false, null);
                            prog = 0;
                        }
                    }
                    // Compaction is skipped when nothing merged.
                    if (merged > 0)
                        _cMap.TryCompact();

                    if (_fbProgress != null)
                        _fbProgress.RaiseEvent(this, Resources.StringTable.GetString226(), 1d, false, null);
                }

                if ((option & OptimizeFlags.Relink) != 0)
                {
                    int[] _nodeBlocks, _linkBlocks;
                    _analyzer.FindBridges(out _nodeBlocks, out _linkBlocks);
                    // Link t gets the t-th entry of the second array from FindBridges.
                    for (int t = 0; t < _linkBlocks.Length; t++)
                        _cMap.SetPriority(t, _linkBlocks[t]);
                }
            }
            finally
            {
                _cMap.LockHandle.ExitWriteLock();
            }
            // Validation runs after the lock is released and is reached only when no step threw.
            _cMap.ValidateIntegrity();
        }
        /// <summary>
        /// optimization option
        /// </summary>
        [Flags()]
        public enum OptimizeFlags : byte
        {
            /// <summary>
            /// no optimization
            /// </summary>
            None = 0,
            /// <summary>
            /// all optimizations
            /// </summary>
            All = 255,
            /// <summary>
            /// merges links through nodes with two links
            /// </summary>
            Reindex = 1,
            /// <summary>
            /// updates the link priorities
            /// </summary>
            Relink = 2,
            /// <summary>
            /// removes small separated node groups
            /// </summary>
            Prune = 4,
        }
    }
}
