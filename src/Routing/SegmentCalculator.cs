/*
 * Rebuilds a path and sums its cost from the two parent tables of a bidirectional search. The
 * forward LinkTable gives each entry's predecessor toward the start, and the backward LinkTable
 * gives its successor toward the end. WalkCost works on nodes and ComputeCostTracked on links.
 * Both walk back through predecessors, reverse the collected list, then walk forward through
 * successors, so the tracker ends in start-to-end order. Link costs and turn checks come from the
 * RouteSearch and link ends from its network. A failed walk returns twice the driver's offset with
 * success set to false.
 */
using App.Routing;
using RenroRo.Shared;

namespace Routing
{
    /// <summary>
    /// Calculates path costs along the predecessor and successor tables of a search
    /// </summary>
    internal class SegmentCalculator
    {
        /// <summary>
        /// The cost arrays are only compared in Matches and used as the last size source in Size;
        /// the short constructor leaves both null.
        /// </summary>
        private DynamicArray<double> _fForwardCosts;
        private DynamicArray<double> _fBackwardCosts;
        /// <summary>
        /// _bIsLinkBased is what lets IsSharedJunction report true; _bOptimizeRoute is only
        /// compared in Matches.
        /// </summary>
        private bool _bIsLinkBased;
        private bool _bOptimizeRoute;
        private RoadGraph _cMap;
        private App.Routing.RouteSearch _cSearch;
        /// <summary>
        /// Parent chains in both tables end at the -2147483646 marker, which stops every walk
        /// below.
        /// </summary>
        private LinkTable _cForwardTable;
        private LinkTable _cBackwardTable;

        public SegmentCalculator(App.Routing.RouteSearch search, LinkTable forwardTable, LinkTable backwardTable,
            bool isLinkBased, bool optimizeRoute)
            : this(search, forwardTable, backwardTable, null, null, isLinkBased, optimizeRoute)
        {
        }
        public SegmentCalculator(App.Routing.RouteSearch search, LinkTable forwardTable, LinkTable backwardTable,
            DynamicArray<double> forwardCosts, DynamicArray<double> backwardCosts,
            bool isLinkBased, bool optimizeRoute)
        {
            _fForwardCosts = forwardCosts;
            _fBackwardCosts = backwardCosts;
            _bIsLinkBased = isLinkBased;
            _bOptimizeRoute = optimizeRoute;
            _cSearch = search;
            // The map is taken from the search, so node and link lookups here use the network the
            // search works on.
            _cMap = search.GetNetwork();
            _cForwardTable = forwardTable;
            _cBackwardTable = backwardTable;
        }

        /// <summary>
        /// clears used resources
        /// </summary>
        public void Release()
        {
            // The tables get Release() before the references are dropped. After this the instance
            // holds no map or tables.
            if (_cForwardTable != null) _cForwardTable.Release();
            if (_cBackwardTable != null) _cBackwardTable.Release();

            _cForwardTable = _cBackwardTable = null;
            _fForwardCosts = _fBackwardCosts = null;
            _cMap = null;
            _cSearch = null;
        }

        /// <summary>
        /// is this instance built from the specified search data?
        /// </summary>
        /// <returns>true if this instance matches the specified search data</returns>
        public bool Matches(App.Routing.RouteSearch search, LinkTable forwardTable, LinkTable backwardTable, DynamicArray<double> forwardCosts, DynamicArray<double> backwardCosts, bool isLinkBased, bool optimizeRoute)
        {
            // The search and the arrays are compared by reference; the tables are compared through
            // Equals.
            return ReferenceEquals(_cSearch, search)
                &&
                _cForwardTable.Equals(forwardTable) &&
                _cBackwardTable.Equals(backwardTable) &&
                ReferenceEquals(_fForwardCosts, forwardCosts) &&
                ReferenceEquals(_fBackwardCosts, backwardCosts) &&
                _bIsLinkBased == isLinkBased &&
                _bOptimizeRoute == optimizeRoute;
        }

        /// <summary>
        /// grows the tables to the specified number of entries
        /// </summary>
        public void Reset(int capacity)
        {
            // Null tables are skipped, so Reset does nothing after Release.
            if (_cForwardTable != null) _cForwardTable.Grow(capacity);
            if (_cBackwardTable != null) _cBackwardTable.Grow(capacity);
        }

        /// <summary>
        /// nodes array length;
        /// </summary>
        /// <returns>nodes array length</returns>
        public int Size()
        {
            // The size comes from the first source present: forward table, then backward table,
            // then forward costs.
            if (_cForwardTable != null) return _cForwardTable.Capacity;
            if (_cBackwardTable != null) return _cBackwardTable.Capacity;

            if (_fForwardCosts != null) return _fForwardCosts.Length;

            return 0;
        }

        /// <summary>
        /// gets the predecessor of a shared junction link and its direction
        /// </summary>
        /// <returns>true if the link lies on a shared junction</returns>
        public bool TryGetNeighbor(RouteOptions driver, int startNode, bool invert, int linkIndex, bool isout, out int neighbor, out bool forward)
        {
            // This can hold only for a link-based search, because IsSharedJunction returns false
            // otherwise.
            if (IsSharedJunction(linkIndex))
            {
                // TakePredecessor also rewrites the backward table, so a true result here changes
                // what later successor walks see.
                TakePredecessor(linkIndex, out neighbor);
                int _previous = _cForwardTable.GetParent(neighbor);
                // With no predecessor, the direction is forward when the neighbor starts at
                // startNode. Otherwise it is forward when the previous link's start or end is the
                // neighbor's start node.
                if (_previous == -2147483646)
                    forward = startNode == _cMap.GetStartNode(neighbor);
                else
                    forward = _cMap.GetStartNode(_previous) == _cMap.GetStartNode(neighbor) || _cMap.GetEndNode(_previous) == _cMap.GetStartNode(neighbor);

                if (invert)
                    forward = !forward;

                return true;
            }
            neighbor = -1;
            forward = false;
            return false;
        }

        /// <summary>
        /// Returns linkIndex's predecessor and gives that predecessor linkIndex's successor,
        /// cutting linkIndex out of the backward chain. Example: link 7 with predecessor 4 and
        /// successor 9 leaves the backward parent of 4 set to 9.
        /// </summary>
        private void TakePredecessor(int linkIndex, out int previous)
        {
            previous = _cForwardTable.GetParent(linkIndex);
            _cBackwardTable.SetParent(previous, _cBackwardTable.GetParent(linkIndex));
        }

        /// <summary>
        /// A shared junction needs a predecessor and a successor that both meet this link at the
        /// same node as each other. A missing neighbor or a -1 from GetSharedNode fails the test.
        /// </summary>
        private bool IsSharedJunction(int linkIndex)
        {
            // Node-based searches never report a shared junction.
            if (!_bIsLinkBased)
                return false;

            int _previous = _cForwardTable.GetParent(linkIndex);
            int _next = _cBackwardTable.GetParent(linkIndex);
            if (_previous == -2147483646 || _next == -2147483646)
                return false;

            int _shared = _cMap.GetSharedNode(_previous, _next);
            int _withPrevious = _cMap.GetSharedNode(linkIndex, _previous);
            int _withNext = _cMap.GetSharedNode(linkIndex, _next);
            return _shared != -1 && _shared == _withPrevious && _shared == _withNext;
        }

        /// <summary>
        /// sums the costs of the path through the specified node
        /// </summary>
        public double WalkCost(RouteOptions driver, int startNode, int endNode, int nodeIndex, Tracker<int> pathList, out bool success)
        {
            double _result = 0d;
            int _node = nodeIndex;
            int _next = _cBackwardTable.GetParent(nodeIndex);
            int _previous = _cForwardTable.GetParent(nodeIndex);

            pathList.Clear();

            // The -2147483647 marker on either side fails the walk at once, without touching the
            // tracker beyond clearing it.
            if (_previous == -2147483647 || _next == -2147483647)
            {
                success = false;
                return driver.GetOffset() * 2d;
            }

            // Only the turn from the predecessor through nodeIndex to its successor is checked;
            // any stage other than None fails the walk.
            if (_next != -2147483646 && _cSearch.CheckTransition(driver, _previous, nodeIndex, _next, _cMap.FindLinkBetween(nodeIndex, _next), false) != SearchStage.None)
            {
                success = false;
                return driver.GetOffset() * 2d;
            }

            // Example: forward parents 5→3→end and backward parents 5→8→end. The first pass adds
            // cost(3,5,8) and node 5, the second adds cost(end,3,5) and node 3. The list [5,3]
            // becomes [3,5], and the forward pass appends 8 with no further cost.
            while (_node != -2147483646)
            {
                _previous = _cForwardTable.GetParent(_node);
                if (_next != -2147483646)
                    _result += _cSearch.GetLinkCost(driver, _previous, _node, _next, _cMap.FindLinkBetween(_node, _next), false);
                _next = _node;
                pathList.Add(_node);
                _node = _previous;
            }
            // Reverse() must run after the backward walk and before the forward nodes are added.
            pathList.Reverse();

            // nodeIndex is already in the list, so the forward walk starts at its successor. Each
            // cost was taken where the node had a known next node, so the last step adds none.
            _node = _cBackwardTable.GetParent(nodeIndex);
            _previous = nodeIndex;
            for (; _node != -2147483646; _node = _next)
            {
                _next = _cBackwardTable.GetParent(_node);
                if (_next != -2147483646)
                    _result += _cSearch.GetLinkCost(driver, _previous, _node, _next, _cMap.FindLinkBetween(_node, _next), false);
                _previous = _node;
                pathList.Add(_node);
            }

            success = true;
            return _result;
        }

        /// <summary>
        /// sums the costs of the links on the path through the specified link
        /// </summary>
        public double ComputeCost(RouteOptions driver, int startNode, int endNode, int linkIndex, bool reversed, bool isOutReverse, bool useDirections, Tracker<int> pathList)
        {
            bool success;
            return ComputeCostTracked(driver, startNode, endNode, linkIndex, reversed, isOutReverse, useDirections, pathList, out success);
        }

        /// <summary>
        /// sums the costs of the links on the path through the specified link
        /// </summary>
        public double ComputeCostTracked(RouteOptions driver, int startNode, int endNode, int linkIndex, bool reversed, bool isOutReverse, bool useDirections, Tracker<int> pathList, out bool success)
        {
            int _link = linkIndex;
            int _next, _previous;
            int _junctionPrevious = -1;
            double _result = 0d;
            bool _canWalk;

            // isOutReverse flips the requested direction before any table is read.
            if (isOutReverse)
                reversed = !reversed;

            pathList.Clear();

            if (useDirections)
            {
                // With directions, the walk needs the link closed in the forward table for this
                // direction and in the backward table for the opposite one.
                _canWalk = !_cForwardTable.IsOpen(_link, reversed) && !_cBackwardTable.IsOpen(_link, !reversed);
            }
            else
            {
                if (IsSharedJunction(linkIndex))
                {
                    // On a shared junction, the walk continues from the junction's successor, and
                    // the junction's predecessor is kept for the first backward step. The junction
                    // link itself is therefore left out of the path and the cost.
                    int _junction = linkIndex;
                    linkIndex = _cBackwardTable.GetParent(_junction);
                    _junctionPrevious = _cForwardTable.GetParent(_junction);
                    if (_junctionPrevious == -2147483646)
                        reversed = startNode == _cMap.GetStartNode(linkIndex);
                    else
                        reversed = _cMap.GetStartNode(_junctionPrevious) == _cMap.GetStartNode(linkIndex) || _cMap.GetEndNode(_junctionPrevious) == _cMap.GetStartNode(linkIndex);
                    _link = linkIndex;
                }

                // A kept junction predecessor replaces the table's predecessor for the turn check.
                _previous = _junctionPrevious == -1 ? _cForwardTable.GetParent(_link) : _junctionPrevious;
                _next = _cBackwardTable.GetParent(_link);

                if (_previous == -2147483647 || _next == -2147483647)
                    _canWalk = false;
                else
                {
                    int _from, _via, _to;
                    _canWalk = true;
                    // Both end turns must pass CheckTransition with stage None; a turn is only checked where a
                    // neighbour exists.
                    if (_previous != -2147483646)
                    {
                        _cMap.GetAdjacentLinkEnds(_previous, _link, out _from, out _via, out _to);
                        _canWalk = _canWalk && _cSearch.CheckTransition(driver, _from, _via, _to, _cMap.FindLinkBetween(_via, _to), false) == SearchStage.None;
                    }
                    if (_canWalk && _next != -2147483646)
                    {
                        _cMap.GetAdjacentLinkEnds(_link, _next, out _from, out _via, out _to);
                        _canWalk = _canWalk && _cSearch.CheckTransition(driver, _from, _via, _to, _cMap.FindLinkBetween(_via, _to), false) == SearchStage.None;
                    }
                }
            }

            // Any failed check ends here with twice the driver's offset and an empty tracker.
            if (!_canWalk)
            {
                success = false;
                return driver.GetOffset() * 2d;
            }

            // walking back through the predecessors
            bool _startReversed = reversed;
            // The first node added is the end of the link chosen by the direction; the forward
            // walk later starts from the other end.
            int _node = reversed ? _cMap.GetStartNode(_link) : _cMap.GetEndNode(_link);
            while (_link != -2147483646)
            {
                bool _wasReversed = reversed;
                pathList.Add(_node);
                if (useDirections)
                    _previous = _cForwardTable.GetParent(_link, reversed, out reversed);
                else
                {
                    // The kept junction predecessor is used once, then the table takes over.
                    if (_junctionPrevious != -1)
                    {
                        _previous = _junctionPrevious;
                        _junctionPrevious = -1;
                    }
                    else
                        _previous = _cForwardTable.GetParent(_link);

                    // The direction of the next step depends on whether the previous link's end
                    // node touches either end of the current link.
                    if (_previous != -2147483646)
                        reversed = _cMap.GetEndNode(_previous) == _cMap.GetStartNode(_link) || _cMap.GetEndNode(_previous) == _cMap.GetEndNode(_link);
                    else
                        reversed = startNode == _cMap.GetStartNode(_link);
                }

                // A link with no predecessor is costed as leaving startNode toward its far end.
                if (_previous == -2147483646)
                {
                    if (reversed)
                        _result += _cSearch.GetLinkCost(driver, -2147483646, startNode, _cMap.GetEndNode(_link), _link, false);
                    else
                        _result += _cSearch.GetLinkCost(driver, -2147483646, startNode, _cMap.GetStartNode(_link), _link, false);
                }
                else
                    _result += _cSearch.GetLinkCostAtEnd(driver, _previous, _link, _wasReversed, true, false);

                _link = _previous;
                if (_link != -2147483646)
                    _node = reversed ? _cMap.GetStartNode(_link) : _cMap.GetEndNode(_link);
            }
            // Reversing here puts the backward part in start-to-end order before successors are
            // appended.
            pathList.Reverse();

            // walking forward through the successors
            _link = linkIndex;
            // Flipping the starting direction makes the forward walk leave from the opposite end
            // of the same link. The link's own cost was already added in the backward walk.
            reversed = !_startReversed;
            _node = reversed ? _cMap.GetStartNode(_link) : _cMap.GetEndNode(_link);
            do
            {
                pathList.Add(_node);
                if (useDirections)
                    _next = _cBackwardTable.GetParent(_link, reversed, out reversed);
                else
                {
                    _next = _cBackwardTable.GetParent(_link);
                    if (_next != -2147483646)
                        reversed = _cMap.GetEndNode(_next) == _cMap.GetStartNode(_link) || _cMap.GetEndNode(_next) == _cMap.GetEndNode(_link);
                }

                if (_next != -2147483646)
                {
                    // Each step adds the successor's cost with the direction flipped, because the
                    // backward table reports the direction as seen from the end.
                    _result += _cSearch.GetLinkCostAtEnd(driver, _link, _next, !reversed, true, false);
                    _node = reversed ? _cMap.GetStartNode(_next) : _cMap.GetEndNode(_next);
                }
                _link = _next;
            }
            while (_link != -2147483646);

            success = true;
            return _result;
        }
    }
}
