/*
 * Splits a road graph into groups of nodes and answers reachability questions about it. GetGroups
 * picks one of three walks: a stack-based flood over active nodes and links of default or one-way
 * status (Connected), an iterative Tarjan search over traversable links (Strong), or
 * BuildBridgeTree's block labelling (Biconnected). Each of the three results is wrapped as
 * NodeGroup objects sorted largest first. GetGroup, IsConnected and GetReachability flood from one
 * node over every link regardless of status, then read the marks left in the shared visited bit
 * set; GetStrongGroups and GetConnectedGroups also overwrite that set. ThresholdNodeGroup adds
 * per-node values, a value window and predecessor links, used to collect regions inside the window
 * and to rebuild a route along the predecessor chain. Progress goes to the optional IRouteProgress
 * as fractions from 0 to 1.
 */
using Resources;
using Routing;
using System;
using System.Collections.Generic;
using RenroRo;
using RenroRo.Network;
using RenroRo.Shared;

namespace App.Routing
{
	internal class RouteGroupAnalyzer : IProgressProducer
	{
		/// <summary>
		/// Chooses which walk GetGroups runs; any other value makes GetGroups throw.
		/// </summary>
		public enum GroupKind
		{
			Connected,
			Strong,
			Biconnected
		}

		/// <summary>
		/// A set of node ids in one graph, with a lazily computed bounding box that setters mark
		/// stale.
		/// </summary>
		[Serializable]
		public class NodeGroup
		{
			protected RoadGraph network;

			protected int[] nodes;

			/// <summary>
			/// Cached bounds from the last GetBounds call; they are only meaningful while
			/// boundsValid is true.
			/// </summary>
			private double minX;

			private double maxX;

			private double minY;

			private double maxY;

			private bool boundsValid;

			/// <summary>
			/// Clones the id array, so later writes to the caller's array do not change the group.
			/// </summary>
			public NodeGroup(RoadGraph graph, int[] ids)
			{
				network = graph;
				nodes = (int[])ids.Clone();
				boundsValid = false;
			}

			/// <summary>
			/// Copies only the first count ids, which lets a caller pass an oversized reusable
			/// buffer; GetConnectedGroups relies on this by refilling one buffer for every group.
			/// </summary>
			public NodeGroup(RoadGraph graph, int[] ids, int count)
			{
				network = graph;
				nodes = new int[count];
				for (int i = 0; i < count; i++)
				{
					nodes[i] = ids[i];
				}
				boundsValid = false;
			}

			/// <summary>
			/// Writing an id marks the cached bounds stale, so the next GetBounds recomputes them.
			/// </summary>
			public int this[int index]
			{
				get
				{
					return nodes[index];
				}
				set
				{
					nodes[index] = value;
					boundsValid = false;
				}
			}

			/// <summary>
			/// Linear scan from the end of the array, so each call costs time proportional to the
			/// group size; duplicates in the array do not change the answer.
			/// </summary>
			public bool ContainsNode(int nodeId)
			{
				checked
				{
					for (int index = nodes.Length - 1; index >= 0; index += -1)
					{
						if (nodes[index] == nodeId)
						{
							return true;
						}
					}
					return false;
				}
			}

			public bool ContainsNode(NetworkNode node)
			{
				return ContainsNode(node.Index);
			}

			public NetworkNode[] Nodes
			{
				get
				{
					return network.ToNodes(nodes);
				}
			}

			/// <summary>
			/// The getter hands out the stored array itself rather than a copy; only assigning a
			/// new array through the setter, or writing through the indexer, marks the bounds
			/// stale.
			/// </summary>
			public int[] NodeIds
			{
				get
				{
					return nodes;
				}
				set
				{
					nodes = value;
					boundsValid = false;
				}
			}

			public int Count
			{
				get
				{
					return nodes.Length;
				}
			}

			public override string ToString()
			{
				return string.Concat(StringTable.GetEntry951(), nodes.Length, StringTable.GetEntry952());
			}

			/// <summary>
			/// Treats both a null array and a zero-length array as empty.
			/// </summary>
			public virtual bool IsEmpty()
			{
				return nodes == null || nodes.Length == 0;
			}

			/// <summary>
			/// The first call after any change asks the graph for the box of all member nodes and
			/// caches it; later calls return the cached values without touching the graph.
			/// </summary>
			public void GetBounds(out double left, out double right, out double bottom, out double top)
			{
				if (!boundsValid)
				{
					network.GetNodesBounds(nodes, out minX, out maxX, out minY, out maxY);
					boundsValid = true;
				}
				left = minX;
				right = maxX;
				bottom = minY;
				top = maxY;
			}
		}

		/// <summary>
		/// Also the class of a link in a reach search: Regular (0) is not classed yet, Inside was
		/// reached, Blocked is closed or banned, Frontier leads out of the reached area.
		/// </summary>
		public enum NodeKind : byte
		{
			Regular,
			Origin,
			Destination,
			Junction,
			/// <summary>
			/// These names share values with the three node kinds: Inside, Link and YEL1 equal
			/// Origin (1), Blocked equals Destination (2), Frontier and BoundaryLink equal Junction
			/// (3). ToString and switch cannot tell aliases apart, so
			/// GetIndicesOfKind(NodeKind.Inside) runs the Origin case.
			/// </summary>
			Inside = Origin,
			Link = Origin,
			YEL1 = Origin,
			Blocked = Destination,
			Frontier = Junction,
			BoundaryLink = Junction
		}

		/// <summary>
		/// A node group that also carries a value per node, an inclusive value window, predecessor
		/// links for path rebuilding, and per-entry kinds with their counts.
		/// </summary>
		[Serializable]
		internal class ThresholdNodeGroup : NodeGroup
		{
			/// <summary>
			/// Indexed by node id; IsWithinThreshold and GetNodeValue read it directly, so an id
			/// beyond its length fails inside the array.
			/// </summary>
			private DynamicArray<double> nodeValues;

			private double minThreshold;

			private double maxThreshold;

			/// <summary>
			/// Keeps the maximum given at construction, so it survives later changes through
			/// MaxThreshold.
			/// </summary>
			private double originalMaxThreshold;

			/// <summary>
			/// Indexed by node id; each entry names the previous node on the path, and -1 ends the
			/// chain (see BuildPath).
			/// </summary>
			private DynamicArray<int> predecessors;

			private DynamicArray<int> sequence;

			private int[] pathIndices;

			private DynamicArray<NodeKind> nodeKinds;

			private int originCount;

			private int destinationCount;

			private int junctionCount;

			/// <summary>
			/// Values, predecessors and path are passed through Clone, while order and kinds are
			/// stored as given, so Sequence and NodeKinds refer to the caller's arrays. The three
			/// counts must match the number of Origin, Destination and Junction entries in kinds,
			/// because GetIndicesOfKind sizes its results from them.
			/// </summary>
			public ThresholdNodeGroup(RoadGraph graph, int[] ids, DynamicArray<NodeKind> kinds, int origins, int destinations, int junctions, DynamicArray<int> predecessorIds, DynamicArray<int> order, DynamicArray<double> values, int[] path, double minimum, double maximum)
				: base(graph, ids)
			{
				nodeValues = values.Clone();
				minThreshold = minimum;
				maxThreshold = (originalMaxThreshold = maximum);
				predecessors = predecessorIds.Clone();
				sequence = order;
				pathIndices = (int[])path.Clone();
				originCount = origins;
				destinationCount = destinations;
				junctionCount = junctions;
				nodeKinds = kinds;
			}

			public double OriginalMaxThreshold
			{
				get
				{
					return originalMaxThreshold;
				}
			}

			public double MaxThreshold
			{
				get
				{
					return maxThreshold;
				}
				set
				{
					maxThreshold = value;
				}
			}

			public DynamicArray<int> Sequence
			{
				get
				{
					return sequence;
				}
			}

			public double MinThreshold
			{
				get
				{
					return minThreshold;
				}
				set
				{
					minThreshold = value;
				}
			}

			public int JunctionCount
			{
				get
				{
					return junctionCount;
				}
			}

			public int DestinationCount
			{
				get
				{
					return destinationCount;
				}
			}

			public int OriginCount
			{
				get
				{
					return originCount;
				}
			}

			public DynamicArray<NodeKind> NodeKinds
			{
				get
				{
					return nodeKinds;
				}
			}

			/// <summary>
			/// Empty only when there are no node ids and also no values; a group without ids but
			/// with a filled value array is not empty.
			/// </summary>
			public override bool IsEmpty()
			{
				return base.IsEmpty() && (nodeValues == null || nodeValues.Length == 0);
			}

			public override string ToString()
			{
				return string.Concat(new object[]
				{
					StringTable.GetEntry959(),
					nodes.Length,
					StringTable.GetEntry960(),
					Math.Round(minThreshold, 4).ToString(),
					StringTable.GetEntry961(),
					Math.Round(maxThreshold, 4).ToString()
				});
			}

			/// <summary>
			/// Returns 0.0 when there is no value array, but double.MinValue when the array exists
			/// with no entries. Example: values {3, 7, 5} yield 7.
			/// </summary>
			public double GetMaxNodeValue()
			{
				checked
				{
					double result;
					if (nodeValues != null)
					{
						double maximum = double.MinValue;
						checked
						{
							int last = nodeValues.Length - 1;
							for (int i = 0; i <= last; i++)
							{
								if (nodeValues[i] > maximum)
								{
									maximum = nodeValues[i];
								}
							}
							result = maximum;
						}
					}
					else
					{
						result = 0.0;
					}
					return result;
				}
			}

			public NetworkNode[] PathNodes
			{
				get
				{
					if (pathIndices != null)
					{
						return network.ToNodes(pathIndices);
					}
					return null;
				}
			}

			public int[] PathIndices
			{
				get
				{
					return pathIndices;
				}
			}

			/// <summary>
			/// Converts each position returned by GetIndicesOfKind into a RouteLink by treating the
			/// position as an id in the graph.
			/// </summary>
			public RouteLink[] GetNodesOfKind(NodeKind kind)
			{
				int[] indices = GetIndicesOfKind(kind);
				RouteLink[] links = new RouteLink[indices.Length];
				int last = indices.Length - 1;
				checked
				{
					for (int i = 0; i <= last; i++)
					{
						links[i] = RouteLink.FromId(network, indices[i]);
					}
					return links;
				}
			}

			/// <summary>
			/// Returns positions in NodeKinds whose entry equals the requested kind, in ascending
			/// order; the result array is sized from the stored count, not from the entries found.
			/// </summary>
			public int[] GetIndicesOfKind(NodeKind kind)
			{
				int count = 0;
				int[] result;
				switch (kind)
				{
				case NodeKind.Origin:
					result = new int[originCount];
					for (int i = 0; i < nodeKinds.Length; i++)
					{
						if (nodeKinds[i] == NodeKind.Origin)
						{
							result[count++] = i;
						}
					}
					return result;
				case NodeKind.Junction:
					result = new int[junctionCount];
					for (int i = 0; i < nodeKinds.Length; i++)
					{
						if (nodeKinds[i] == NodeKind.Junction)
						{
							result[count++] = i;
						}
					}
					return result;
				case NodeKind.Destination:
					result = new int[destinationCount];
					for (int i = 0; i < nodeKinds.Length; i++)
					{
						if (nodeKinds[i] == NodeKind.Destination)
						{
							result[count++] = i;
						}
					}
					return result;
				case NodeKind.Regular:
					// Regular entries are whatever is left after the three counted kinds. Example:
					// 10 entries with 2 origins, 3 junctions and 1 destination give an array of 4.
					result = new int[nodeKinds.Length - originCount - junctionCount - destinationCount];
					for (int i = 0; i < nodeKinds.Length; i++)
					{
						if (nodeKinds[i] == NodeKind.Regular)
						{
							result[count++] = i;
						}
					}
					return result;
				// Reached only by values outside 0 to 3, since every named alias equals one of the
				// four cases above.
				default:
					throw new InvalidArgumentRouteException(StringTable.GetEntry962() + kind.ToString());
				}
			}

			/// <summary>
			/// Inclusive on both ends: with minThreshold 2 and maxThreshold 5, values 2 and 5 pass,
			/// while 1.9 fails. With no value array nothing is inside the window.
			/// </summary>
			public bool IsWithinThreshold(int nodeId)
			{
				return HasNodeValues && nodeValues[nodeId] >= minThreshold && nodeValues[nodeId] <= maxThreshold;
			}

			public bool IsWithinThreshold(NetworkNode node)
			{
				return IsWithinThreshold(node.Index);
			}

			public bool HasNodeValues
			{
				get
				{
					return nodeValues != null;
				}
			}

			public double GetNodeValue(NetworkNode node)
			{
				return GetNodeValue(node.Index);
			}

			/// <summary>
			/// Hides only values above maxThreshold, returning -1 for them; values below
			/// minThreshold come back unchanged. Example: with max 10, a stored 12 gives -1 and a
			/// stored 4 gives 4.
			/// </summary>
			public double GetNodeValue(int nodeId)
			{
				if (!(nodeValues[nodeId] > maxThreshold))
				{
					return nodeValues[nodeId];
				}
				return -1.0;
			}

			public int[] GetReachableWithinThreshold(int nodeId)
			{
				return CollectWithinThreshold(nodeId, null);
			}

			/// <summary>
			/// Starts with a 10000-slot buffer and trims it to the number found; returns null
			/// instead of an empty array when the start is outside the window or already visited.
			/// </summary>
			public int[] CollectWithinThreshold(int start, Bits visited)
			{
				int[] found = new int[10000];
				int count = CollectWithinThresholdInto(start, visited, ref found);
				if (count > 0)
				{
					Array.Resize(ref found, count);
					return found;
				}
				return null;
			}

			/// <summary>
			/// Depth-first flood from start over every link of each node, ignoring link status,
			/// that adds only nodes inside the value window. A caller that passes the same visited
			/// bits on repeated calls splits the graph into separate regions without walking any
			/// node twice. Returns how many entries of found are used; found may be longer than
			/// that count.
			/// </summary>
			public int CollectWithinThresholdInto(int start, Bits visited, ref int[] found)
			{
				network.LockHandle.EnterReadLock();
				try
				{
					if (visited == null)
					{
						visited = new Bits(network.NodeCount);
					}
					else if (visited[start])
					{
						return 0;
					}
					if (found == null || found.Length == 0)
					{
						found = new int[100000];
					}
					StackInt stack = new StackInt();
					int count = 0;
					if (IsWithinThreshold(start))
					{
						stack.Push(start);
					}
					while (stack.Count > 0)
					{
						int node = stack.Pop();
						if (!visited[node] && IsWithinThreshold(node))
						{
							visited[node] = true;
							if (found.Length <= count)
							{
								// Grows by half plus 1000 slots: a full buffer of 10000 becomes
								// 16000.
								Array.Resize(ref found, (int)(count * 1.5) + 1000);
							}
							found[count++] = node;
							// Marker is used here as the number of links at the node, each fetched
							// by position through GetNodeLinkId.
							for (int linkTotal = network.Nodes[node].Marker, i = 0; i < linkTotal; i++)
							{
								int link = network.GetNodeLinkId(node, i);
								// Links are stored with two end nodes, so the neighbour is
								// whichever end is not the current node; this makes the walk treat
								// every link as two-way.
								int other = (network.Links[link].FromNode == node) ? network.Links[link].ToNode : network.Links[link].FromNode;
								if (!visited[other] && IsWithinThreshold(other))
								{
									stack.Push(other);
								}
							}
						}
					}
					return count;
				}
				finally
				{
					network.LockHandle.ExitReadLock();
				}
			}

			public int[] CollectWithinThreshold(NetworkNode node, Bits visited)
			{
				return CollectWithinThreshold(node.Index, visited);
			}

			public int[] GetReachableWithinThreshold(NetworkNode node)
			{
				return CollectWithinThreshold(node.Index, null);
			}

			/// <summary>
			/// Follows predecessors from nodeId back to the node whose predecessor is -1, then
			/// reverses the list so the route runs from that root to nodeId; the first and last
			/// nodes become the start and end stops.
			/// </summary>
			public Route2 BuildPath(FleetRouteCalculator calculator, int nodeId)
			{
				List<int> list = new List<int>();
				while (nodeId != -1)
				{
					list.Add(nodeId);
					// A node that is its own predecessor would loop forever, so it is rejected at
					// once.
					if (predecessors[nodeId] == nodeId)
					{
						throw new InternalErrorRouteException(StringTable.GetEntry963());
					}
					// A chain longer than the node count must revisit some node, which catches
					// cycles longer than one step.
					if (list.Count > network.NodeCount)
					{
						throw new InternalErrorRouteException(StringTable.GetEntry964());
					}
					nodeId = predecessors[nodeId];
				}
				list.Reverse();
				return new Route2(calculator, list.ToArray(), new RouteStop(network, list[0], RouteStop.StopKind.Start), new RouteStop(network, list[list.Count - 1], RouteStop.StopKind.End), Route2.RouteMode.Default, new DateTime(0L));
			}

			public Route2 BuildPath(FleetRouteCalculator calculator, NetworkNode node)
			{
				return BuildPath(calculator, node.Index);
			}
		}

		private RoadGraph network;

		/// <summary>
		/// Scratch bit set shared by GetStrongGroups, GetConnectedGroups, GetGroup, IsConnected and
		/// GetReachability; each reallocates it when the node count has changed and otherwise
		/// clears it, so one call's marks are lost at the next.
		/// </summary>
		private Bits visited;

		private IRouteProgress progress;

		public RouteGroupAnalyzer(RoadGraph graph)
		{
			network = graph;
		}

		public RouteGroupAnalyzer(RoadGraph graph, IRouteProgress reporter)
		{
			network = graph;
			progress = reporter;
		}

		public RoadGraph Network
		{
			get
			{
				return network;
			}
			set
			{
				network = value;
			}
		}

		public IRouteProgress Progress
		{
			get
			{
				return progress;
			}
			set
			{
				progress = value;
			}
		}

		/// <summary>
		/// One leg of an iterative Tarjan search: from the node on top of the path, it keeps
		/// descending along traversable links into unnumbered nodes until it reaches a node with
		/// nothing new below it. order holds visit numbers starting at 1, with 0 meaning unvisited,
		/// and lowLink holds the smallest number reachable through nodes still on the component
		/// stack.
		/// </summary>
		private void StrongConnectStep(int start, StackInt componentStack, StackInt pathStack, StackInt indexStack, Bits onStack, ref int counter, int[] order, int[] lowLink, List<int[]> components)
		{
			int current = start;
			bool descended;
			do
			{
				int first = 0;
				if (order[current] == 0)
				{
					order[current] = counter;
					lowLink[current] = counter;
					counter++;
					componentStack.Push(current);
					onStack[current] = true;
				}
				else
				{
					// A node with a number is being resumed after a child finished, so its scan
					// continues at the link index saved when it descended.
					first = indexStack.Pop();
				}
				descended = false;
				for (int linkTotal = network.Nodes[current].Marker, j = first; j < linkTotal; j++)
				{
					int link = network.GetNodeLinkId(current, j);
					int other = (network.Links[link].FromNode == current) ? network.Links[link].ToNode : network.Links[link].FromNode;
					if (network.IsLinkTraversable(current, other))
					{
						if (order[other] == 0)
						{
							current = other;
							descended = true;
							// Saves where this node's scan resumes; indexStack pops in step with
							// pathStack, so the top entry always belongs to the node being
							// resumed.
							indexStack.Push(j + 1);
							pathStack.Push(other);
							break;
						}
						// A neighbour still on the component stack with an earlier number lies in
						// the same open component, so it can lower this node's low value.
						if (onStack[other] && order[other] < order[current])
						{
							lowLink[current] = Math.Min(lowLink[current], order[other]);
						}
					}
				}
			}
			while (descended);
			// A node whose low value still equals its own number is the root of a strongly
			// connected component, and everything pushed after it belongs to that component.
			if (lowLink[current] == order[current])
			{
				PopComponent(current, componentStack, onStack, components);
			}
		}

		/// <summary>
		/// Drives StrongConnectStep until the path empties: after each leg the finished node is
		/// popped and its low value is passed up to its parent, which then resumes its own scan.
		/// </summary>
		private void StrongConnect(int start, StackInt componentStack, StackInt pathStack, StackInt indexStack, Bits onStack, ref int counter, int[] order, int[] lowLink, List<int[]> components)
		{
			pathStack.Clear();
			indexStack.Clear();
			pathStack.Push(start);
			do
			{
				StrongConnectStep(start, componentStack, pathStack, indexStack, onStack, ref counter, order, lowLink, components);
				int finished = pathStack.Pop();
				if (pathStack.Count > 0)
				{
					start = pathStack.Peek();
					// The parent's low value takes the child's, so a cycle found below the child
					// also keeps the parent in the open component.
					lowLink[start] = Math.Min(lowLink[start], lowLink[finished]);
				}
			}
			while (pathStack.Count > 0);
		}

		/// <summary>
		/// Pops nodes down to and including root, clearing their on-stack bits; root is the last
		/// entry of the stored array.
		/// </summary>
		private void PopComponent(int root, StackInt componentStack, Bits onStack, List<int[]> components)
		{
			int node;
			List<int> list = new List<int>();
			do
			{
				node = componentStack.Pop();
				onStack[node] = false;
				list.Add(node);
			}
			while (node != root);
			components.Add(list.ToArray());
		}

		/// <summary>
		/// One leg of an iterative bridge search that ignores link status and traversability; order
		/// uses -1 for unvisited. After the leg it pops the finished node, passes its low value to
		/// the parent, and may record the link between them.
		/// </summary>
		private void BridgeStep(int start, StackInt indexStack, StackInt pathStack, int[] order, int[] low, int[] depth, Bits bridges, Bits forward, ref int counter, ref int bridgeCount, bool oneWayOnly)
		{
			int current = start;
			bool descended;
			do
			{
				int first = 0;
				if (order[current] == -1)
				{
					order[current] = counter;
					low[current] = counter;
					counter++;
				}
				else
				{
					first = indexStack.Pop();
				}
				descended = false;
				for (int linkTotal = network.Nodes[current].Marker, j = first; j < linkTotal; j++)
				{
					int link = network.GetNodeLinkId(current, j);
					int other = (network.Links[link].FromNode == current) ? network.Links[link].ToNode : network.Links[link].FromNode;
					if (order[other] == -1)
					{
						descended = true;
						indexStack.Push(j + 1);
						pathStack.Push(other);
						depth[other] = depth[current] + 1;
						current = other;
						break;
					}
					// A neighbour at least two levels above is an ancestor other than the parent,
					// so the link is a back edge; the link to the parent itself, and any parallel
					// links to it, are not counted as back edges.
					if (depth[other] < depth[current] - 1 && low[current] > order[other])
					{
						low[current] = order[other];
					}
				}
			}
			while (descended);
			current = pathStack.Pop();
			if (pathStack.Count > 0)
			{
				start = pathStack.Peek();
				if (low[start] > low[current])
				{
					low[start] = low[current];
				}
				// The link to the parent is recorded when nothing below current reaches the parent
				// or above it.
				if (low[current] > order[start])
				{
					int link = network.FindLinkBetween(current, start);
					if (!oneWayOnly || network.Links[link].LinkStatus == LinkState.OneWayFromTo || network.Links[link].LinkStatus == LinkState.OneWayToFrom)
					{
						bridges[link] = true;
						bridgeCount++;
						// Records whether the search crossed the link from its start node, that
						// is, whether the parent is the link's start node.
						forward[link] = network.GetStartNode(link) == start;
					}
				}
			}
		}

		/// <summary>
		/// Orders longer arrays first; CompareByCount below does the same for groups.
		/// </summary>
		private int CompareByLength(int[] first, int[] second)
		{
			if (first.Length < second.Length)
			{
				return 1;
			}
			if (first.Length > second.Length)
			{
				return -1;
			}
			return 0;
		}

		private int CompareByCount(NodeGroup first, NodeGroup second)
		{
			if (first.Count < second.Count)
			{
				return 1;
			}
			if (first.Count > second.Count)
			{
				return -1;
			}
			return 0;
		}

		/// <summary>
		/// Returns the number of bridge links found, their ids in ascending order through links,
		/// and a parallel bit per bridge through directions. With oneWayOnly set, only one-way
		/// links are reported.
		/// </summary>
		public int FindBridgeNodes(out int[] links, out Bits directions, bool oneWayOnly)
		{
			network.LockHandle.EnterReadLock();
			try
			{
				StackInt pathStack = new StackInt();
				StackInt indexStack = new StackInt();
				int[] order = new int[network.NodeCount];
				int[] low = new int[network.NodeCount];
				int[] depth = new int[network.NodeCount];
				Bits bridges = new Bits(network.LinkCount);
				Bits forward = new Bits(network.LinkCount);
				// -1 marks unvisited here, unlike the 0 used by the Tarjan search.
				ArrayMethods.Fill(order, -1);
				int counter = 1;
				int ticks = 0;
				if (network.NodeCount == 0)
				{
					links = null;
					directions = null;
					return 0;
				}
				int bridgeCount = 0;
				for (int i = 0; i < network.NodeCount; i++)
				{
					if (order[i] != -1)
					{
						continue;
					}
					pathStack.Clear();
					pathStack.Push(i);
					indexStack.Clear();
					do
					{
						BridgeStep(i, indexStack, pathStack, order, low, depth, bridges, forward, ref counter, ref bridgeCount, oneWayOnly);
						if (ticks++ > 1000)
						{
							if (progress != null)
							{
								progress.RaiseEvent(this, StringTable.GetEntry751(), (double)counter / network.NodeCount, false, null);
							}
							ticks = 0;
						}
						if (pathStack.Count > 0)
						{
							// The loop variable is reused as the node to resume. When only the
							// tree root is left on the path, i equals the root, and after the root
							// is popped it stays there, so the outer scan continues from root + 1.
							i = pathStack.Peek();
						}
					}
					while (pathStack.Count > 0);
				}
				// Bridges are compacted in link-id order so links[k] and directions[k] describe
				// the same bridge.
				links = new int[bridgeCount];
				directions = new Bits(bridgeCount);
				int index = 0;
				for (int link = 0; link < network.LinkCount; link++)
				{
					if (bridges[link])
					{
						links[index] = link;
						directions[index] = forward[link];
						index++;
					}
				}
				network.CheckMemoryUsage(true);
				return bridgeCount;
			}
			finally
			{
				network.LockHandle.ExitReadLock();
			}
		}

		internal int FindBridges(out int[] nodeBlocks, out int[] linkBlocks)
		{
			int[] nodeCounts;
			int[] linkCounts;
			return BuildBridgeTree(out nodeCounts, out linkCounts, out nodeBlocks, out linkBlocks);
		}

		/// <summary>
		/// Labels links with biconnected blocks in one depth-first pass over active nodes and links
		/// of default or one-way status, then regroups. The block with the most links becomes group
		/// 0; everything that floods together without crossing that block gets ids 1 and up.
		/// Returns the number of groups including group 0, with node and link counts per group.
		/// Example: a cycle with two trees attached at different cycle nodes gives three groups.
		/// </summary>
		internal int BuildBridgeTree(out int[] nodeCounts, out int[] linkCounts, out int[] nodeBlocks, out int[] linkBlocks)
		{
			network.LockHandle.EnterReadLock();
			try
			{
				StackInt linkStack = new StackInt();
				StackInt nodeStack = new StackInt();
				StackInt indexStack = new StackInt();
				int[] order = new int[network.NodeCount];
				int[] low = new int[network.NodeCount];
				int[] depth = new int[network.NodeCount];
				int counter = 1;
				int ticks = 0;
				int link;
				int top;
				int size;
				int blockCount = 0;
				int largestSize = 0;
				int largestLink = -1;
				if (network.NodeCount == 0)
				{
					linkCounts = null;
					nodeCounts = null;
					nodeBlocks = null;
					linkBlocks = null;
					return 0;
				}
				if (progress != null)
				{
					progress.RaiseEvent(this, StringTable.GetEntry752(), 0.0, false, null);
				}
				linkBlocks = new int[network.LinkCount];
				int current;
				int parent;
				int linkTotal;
				bool descended;
				for (int i = 0; i < network.NodeCount; i++)
				{
					parent = i;
					// Inactive nodes are never started from and never entered, so they end with
					// order 0 and fall into group 0.
					if (order[parent] != 0 || !network.IsNodeActive(parent))
					{
						continue;
					}
					nodeStack.Clear();
					nodeStack.Push(i);
					indexStack.Clear();
					linkStack.Clear();
					do
					{
						current = parent;
						while (true)
						{
							int first = 0;
							if (order[current] == 0)
							{
								order[current] = counter;
								low[current] = counter;
								counter++;
							}
							else
							{
								first = indexStack.Pop();
							}
							descended = false;
							linkTotal = network.Nodes[current].Marker;
							for (int j = first; j < linkTotal; j++)
							{
								link = network.GetNodeLinkId(current, j);
								// Only links of default or one-way status count; a one-way link is
								// still walked in both directions here.
								if (network.Links[link].LinkStatus == default(LinkState) || network.Links[link].LinkStatus == LinkState.OneWayFromTo || network.Links[link].LinkStatus == LinkState.OneWayToFrom)
								{
									int other = (network.Links[link].FromNode == current) ? network.Links[link].ToNode : network.Links[link].FromNode;
									if (network.IsNodeActive(other))
									{
										if (order[other] == 0)
										{
											descended = true;
											indexStack.Push(j + 1);
											nodeStack.Push(other);
											depth[other] = depth[current] + 1;
											linkStack.Push(link);
											current = other;
											break;
										}
										// A back link to an ancestor lowers the low value and is
										// pushed, so it is labelled with the block that contains
										// it.
										if (depth[other] < depth[current] - 1)
										{
											if (low[current] > order[other])
											{
												low[current] = order[other];
											}
											linkStack.Push(link);
										}
									}
								}
							}
							if (!descended)
							{
								// The finished node is popped; when the stack is empty the tree
								// root is done and the loop ends.
								current = nodeStack.Pop();
								if (nodeStack.Count <= 0)
								{
									break;
								}
								parent = nodeStack.Peek();
								if (low[parent] > low[current])
								{
									low[parent] = low[current];
								}
								// A child that can reach above its parent is not split off; the
								// test is skipped when the parent is the first node visited
								// (number 1), so every child of that node closes a block.
								if (order[parent] != 1 && low[current] < order[parent])
								{
									break;
								}
								// The parent separates the child's subtree, so links are popped
								// down to the tree link between child and parent, and each is
								// labelled with the new block number; size counts the popped
								// links.
								blockCount++;
								link = network.FindLinkBetween(current, parent);
								size = 1;
								top = linkStack.Peek();
								while (top != link)
								{
									linkBlocks[linkStack.Pop()] = blockCount;
									top = linkStack.Peek();
									size++;
								}
								linkBlocks[linkStack.Pop()] = blockCount;
								// Keeps the block with the most links; with equal sizes the
								// earlier block wins.
								if (size <= largestSize)
								{
									break;
								}
								largestSize = size;
								largestLink = link;
								break;
							}
							if (ticks++ > 1000)
							{
								if (progress != null)
								{
									progress.RaiseEvent(this, StringTable.GetEntry751(), (double)counter / network.NodeCount, false, null);
								}
								ticks = 0;
							}
						}
						if (nodeStack.Count > 0)
						{
							parent = nodeStack.Peek();
						}
					}
					while (nodeStack.Count > 0);
				}
				StackInt floodStack = new StackInt();
				int nextBlock = 1;
				// The visit numbers array is reused for node groups: visited nodes still hold
				// positive numbers, and flooded nodes will take negative group ids.
				nodeBlocks = order;
				int[] blockNodeCounts = new int[blockCount + 1];
				int[] blockLinkCounts = new int[blockCount + 1];
				// With no block found, largestBlock is 0, and links still labelled 0 are then
				// skipped by the flood.
				int largestBlock = (largestLink >= 0) ? linkBlocks[largestLink] : 0;
				for (int l = 0; l < linkBlocks.Length; l++)
				{
					if (network.Links[l].LinkStatus == default(LinkState) || network.Links[l].LinkStatus == LinkState.OneWayFromTo || network.Links[l].LinkStatus == LinkState.OneWayToFrom)
					{
						// Links already flooded carry negative ids and are skipped, so each flood
						// starts from a link that belongs to no piece yet.
						if (linkBlocks[l] != largestBlock && linkBlocks[l] >= 0)
						{
							int nodeCount;
							int linkCount;
							FloodBlock(floodStack, l, -nextBlock, largestBlock, nodeBlocks, linkBlocks, out nodeCount, out linkCount);
							blockNodeCounts[nextBlock] = nodeCount;
							blockLinkCounts[nextBlock] = linkCount;
							nextBlock++;
						}
					}
				}
				// Group 0 is the largest block, so the count is one more than the number of
				// floods.
				blockCount = nextBlock;
				linkCounts = new int[blockCount];
				nodeCounts = new int[blockCount];
				for (int m = 0; m < blockCount; m++)
				{
					linkCounts[m] = blockLinkCounts[m];
					nodeCounts[m] = blockNodeCounts[m];
				}
				// Group 0's link count is the largest block's size; its node count is computed
				// below.
				linkCounts[0] = largestSize;
				// Links still positive belong to the largest block or were never flooded and go to
				// group 0; flooded links get their id back as a positive number.
				for (int n = 0; n < linkBlocks.Length; n++)
				{
					if (linkBlocks[n] > 0)
					{
						linkBlocks[n] = 0;
					}
					else
					{
						linkBlocks[n] = -linkBlocks[n];
					}
				}
				// Nodes not reached by any flood, including inactive ones, join group 0 and are
				// counted there.
				for (int n = 0; n < nodeBlocks.Length; n++)
				{
					if (nodeBlocks[n] >= 0)
					{
						nodeBlocks[n] = 0;
						nodeCounts[0]++;
					}
					else
					{
						nodeBlocks[n] = -nodeBlocks[n];
					}
				}
				if (progress != null)
				{
					progress.RaiseEvent(this, StringTable.GetEntry752(), 1.0, true, null);
				}
				network.CheckMemoryUsage(true);
				return blockCount;
			}
			finally
			{
				network.LockHandle.ExitReadLock();
			}
		}

		/// <summary>
		/// Buckets node ids by the group number from BuildBridgeTree, sizing each bucket from the
		/// returned node counts, then sorts the buckets largest first, so the largest block is
		/// usually at index 0.
		/// </summary>
		private NodeGroup[] GetBiconnectedGroups()
		{
			int[] nodeCounts;
			int[] linkCounts;
			int[] nodeBlocks;
			int[] linkBlocks;
			int blockCount = BuildBridgeTree(out nodeCounts, out linkCounts, out nodeBlocks, out linkBlocks);
			int[][] members = new int[blockCount][];
			int[] filled = new int[blockCount];
			for (int i = 0; i < nodeBlocks.Length; i++)
			{
				int block = nodeBlocks[i];
				if (members[block] == null)
				{
					members[block] = new int[nodeCounts[block]];
				}
				members[block][filled[block]++] = i;
			}
			Array.Sort(members, new Comparison<int[]>(CompareByLength));
			NodeGroup[] groups = new NodeGroup[blockCount];
			for (int i = 0; i < blockCount; i++)
			{
				groups[i] = new NodeGroup(network, members[i]);
			}
			return groups;
		}

		/// <summary>
		/// Runs the Tarjan search from every active, unnumbered node, using the shared visited bits
		/// as the on-stack marks; each component becomes a group, largest first.
		/// </summary>
		private NodeGroup[] GetStrongGroups()
		{
			int[] order = new int[network.NodeCount];
			int[] lowLink = new int[network.NodeCount];
			if (visited == null || visited.Length != network.NodeCount)
			{
				visited = new Bits(network.NodeCount);
			}
			else
			{
				visited.Clear();
			}
			int counter = 1;
			StackInt componentStack = new StackInt();
			StackInt pathStack = new StackInt();
			StackInt indexStack = new StackInt();
			int ticks = 0;
			List<int[]> components = new List<int[]>();
			for (int i = 0; i < network.NodeCount; i++)
			{
				if (order[i] == 0 && network.IsNodeActive(i))
				{
					StrongConnect(i, componentStack, pathStack, indexStack, visited, ref counter, order, lowLink, components);
				}
				if (ticks++ > 1000)
				{
					if (progress != null)
					{
						progress.RaiseEvent(this, StringTable.GetEntry752(), (double)i / network.NodeCount, false, null);
					}
					ticks = 0;
				}
			}
			// Sorts the components largest first.
			components.Sort(new Comparison<int[]>(CompareByLength));
			List<NodeGroup> groups = new List<NodeGroup>();
			for (int i = 0; i < components.Count; i++)
			{
				groups.Add(new NodeGroup(network, components[i]));
			}
			return groups.ToArray();
		}

		/// <summary>
		/// Floods over links of default or one-way status, treated as two-way, between active
		/// nodes; each flood becomes one group, largest first.
		/// </summary>
		private NodeGroup[] GetConnectedGroups()
		{
			if (visited == null || visited.Length != network.NodeCount)
			{
				visited = new Bits(network.NodeCount);
			}
			else
			{
				visited.Clear();
			}
			int count = 0;
			int ticks = 0;
			List<NodeGroup> groups = new List<NodeGroup>();
			// One buffer of node-count size is refilled for every group; the three-argument
			// NodeGroup constructor copies the used part.
			int[] members = new int[network.NodeCount];
			StackInt stack = new StackInt();
			for (int i = 0; i < network.NodeCount; i++)
			{
				if (visited[i] || !network.IsNodeActive(i))
				{
					continue;
				}
				count = 0;
				stack.Push(i);
				while (stack.Count > 0)
				{
					// The progress fraction is based on the size of the current group, not on the
					// total progress.
					if (ticks++ > 10000)
					{
						ticks = 0;
						if (progress != null)
						{
							progress.RaiseEvent(this, StringTable.GetEntry752(), (double)count / network.NodeCount, false, null);
						}
					}
					int node = stack.Pop();
					if (visited[node] || !network.IsNodeActive(node))
					{
						continue;
					}
					visited[node] = true;
					members[count++] = node;
					for (int linkTotal = network.Nodes[node].Marker, j = 0; j < linkTotal; j++)
					{
						int link = network.GetNodeLinkId(node, j);
						if (network.Links[link].LinkStatus == default(LinkState) || network.Links[link].LinkStatus == LinkState.OneWayToFrom || network.Links[link].LinkStatus == LinkState.OneWayFromTo)
						{
							int other = (network.Links[link].FromNode == node) ? network.Links[link].ToNode : network.Links[link].FromNode;
							if (!visited[other] && network.IsNodeActive(other))
							{
								stack.Push(other);
							}
						}
					}
				}
				groups.Add(new NodeGroup(network, members, count));
			}
			groups.Sort(new Comparison<NodeGroup>(CompareByCount));
			return groups.ToArray();
		}

		/// <summary>
		/// Runs the selected walk under the read lock and always reports completion and checks
		/// memory in the finally block, even when the walk throws.
		/// </summary>
		public NodeGroup[] GetGroups(GroupKind kind)
		{
			network.LockHandle.EnterReadLock();
			try
			{
				// A graph without nodes gives null rather than an empty array.
				if (network.NodeCount == 0)
				{
					return null;
				}
				try
				{
					if (progress != null)
					{
						progress.RaiseEvent(this, StringTable.GetEntry752(), 0.0, false, null);
					}
					switch (kind)
					{
					case GroupKind.Connected:
						return GetConnectedGroups();
					case GroupKind.Strong:
						return GetStrongGroups();
					case GroupKind.Biconnected:
						return GetBiconnectedGroups();
					default:
						throw new InvalidArgumentRouteException(StringTable.GetEntry753() + kind.ToString());
					}
				}
				finally
				{
					network.CheckMemoryUsage(true);
					if (progress != null)
					{
						progress.RaiseEvent(this, StringTable.GetEntry752(), 1.0, true, null);
					}
				}
			}
			finally
			{
				network.LockHandle.ExitReadLock();
			}
		}

		public NodeGroup GetGroupOf(NetworkNode node)
		{
			return GetGroup(node.Index);
		}

		public Bits GetReachable(NetworkNode node)
		{
			return GetReachableNodes(node.Index);
		}

		/// <summary>
		/// Floods from start over every link regardless of status or node activity; the returned
		/// bits mark each node reached, start included.
		/// </summary>
		public Bits GetReachableNodes(int start)
		{
			network.LockHandle.EnterReadLock();
			try
			{
				if (progress != null)
				{
					progress.RaiseEvent(this, StringTable.GetEntry751(), 0.0, false, null);
				}
				Bits reached = new Bits(network.NodeCount);
				int count = 0;
				int ticks = 0;
				StackInt stack = new StackInt();
				stack.Push(start);
				while (stack.Count > 0)
				{
					if (ticks++ > 10000)
					{
						ticks = 0;
						if (progress != null)
						{
							progress.RaiseEvent(this, StringTable.GetEntry751(), (double)count / network.NodeCount, false, null);
						}
					}
					int node = stack.Pop();
					if (!reached[node])
					{
						reached[node] = true;
						count++;
						for (int linkTotal = network.Nodes[node].Marker, i = 0; i < linkTotal; i++)
						{
							int link = network.GetNodeLinkId(node, i);
							int other = (network.Links[link].FromNode == node) ? network.Links[link].ToNode : network.Links[link].FromNode;
							if (!reached[other])
							{
								stack.Push(other);
							}
						}
					}
				}
				if (progress != null)
				{
					progress.RaiseEvent(this, StringTable.GetEntry751(), 1.0, true, null);
				}
				network.CheckMemoryUsage(true);
				return reached;
			}
			finally
			{
				network.LockHandle.ExitReadLock();
			}
		}

		/// <summary>
		/// Same flood as GetReachableNodes, but it also returns the reached nodes as a group, in
		/// visiting order, and leaves their marks in reached; a null or wrongly sized set is
		/// replaced, and the caller sees the new one through ref.
		/// </summary>
		public NodeGroup GetGroupContaining(int start, ref Bits reached)
		{
			network.LockHandle.EnterReadLock();
			try
			{
				if (progress != null)
				{
					progress.RaiseEvent(this, StringTable.GetEntry751(), 0.0, false, null);
				}
				if (reached == null || reached.Length != network.NodeCount)
				{
					reached = new Bits(network.NodeCount);
				}
				else
				{
					reached.Clear();
				}
				int[] members = new int[network.NodeCount];
				int count = 0;
				int ticks = 0;
				StackInt stack = new StackInt();
				stack.Push(start);
				while (stack.Count > 0)
				{
					if (ticks++ > 10000)
					{
						ticks = 0;
						if (progress != null)
						{
							progress.RaiseEvent(this, StringTable.GetEntry751(), (double)count / network.NodeCount, false, null);
						}
					}
					int node = stack.Pop();
					if (reached[node])
					{
						continue;
					}
					reached[node] = true;
					members[count++] = node;
					for (int linkTotal = network.Nodes[node].Marker, i = 0; i < linkTotal; i++)
					{
						int link = network.GetNodeLinkId(node, i);
						int other = (network.Links[link].FromNode == node) ? network.Links[link].ToNode : network.Links[link].FromNode;
						if (!reached[other])
						{
							stack.Push(other);
						}
					}
				}
				// The buffer is sized for the whole graph and trimmed to the nodes actually
				// reached.
				if (members.Length != count)
				{
					Array.Resize(ref members, count);
				}
				NodeGroup group = new NodeGroup(network, members);
				if (progress != null)
				{
					progress.RaiseEvent(this, StringTable.GetEntry751(), 1.0, true, null);
				}
				network.CheckMemoryUsage(true);
				return group;
			}
			finally
			{
				network.LockHandle.ExitReadLock();
			}
		}

		/// <summary>
		/// Floods outward through the end nodes of eligible links, marking links and nodes with
		/// blockId (a negative id) and never entering links of excludedBlock. Pieces that touch the
		/// excluded block at the same node join one flood. nodeCount and linkCount count what this
		/// flood newly marked.
		/// </summary>
		private void FloodBlock(StackInt stack, int startLink, int blockId, int excludedBlock, int[] nodeBlocks, int[] linkBlocks, out int nodeCount, out int linkCount)
		{
			stack.Push(startLink);
			nodeCount = 0;
			linkCount = 0;
			while (stack.Count > 0)
			{
				int link = stack.Pop();
				// Links of the excluded block act as walls, and links already marked are done.
				if (linkBlocks[link] == excludedBlock || linkBlocks[link] == blockId)
				{
					continue;
				}
				if (network.Links[link].LinkStatus == default(LinkState) || network.Links[link].LinkStatus == LinkState.OneWayFromTo || network.Links[link].LinkStatus == LinkState.OneWayToFrom)
				{
					linkBlocks[link] = blockId;
					linkCount++;
					int startNode = network.GetStartNode(link);
					int endNode = network.GetEndNode(link);
					// A node that several floods touch, such as one shared with the excluded
					// block, keeps the id of whichever flood reached it last, and each such flood
					// counts it.
					if (nodeBlocks[startNode] != blockId)
					{
						nodeBlocks[startNode] = blockId;
						nodeCount++;
					}
					if (nodeBlocks[endNode] != blockId)
					{
						nodeBlocks[endNode] = blockId;
						nodeCount++;
					}
					int linkTotal = network.Nodes[startNode].Marker;
					for (int j = 0; j < linkTotal; j++)
					{
						int next = network.GetNodeLinkId(startNode, j);
						if (linkBlocks[next] != excludedBlock && linkBlocks[next] != blockId)
						{
							if (network.Links[next].LinkStatus == default(LinkState) || network.Links[next].LinkStatus == LinkState.OneWayFromTo || network.Links[next].LinkStatus == LinkState.OneWayToFrom)
							{
								stack.Push(next);
							}
						}
					}
					linkTotal = network.Nodes[endNode].Marker;
					for (int j = 0; j < linkTotal; j++)
					{
						int next = network.GetNodeLinkId(endNode, j);
						if (linkBlocks[next] != excludedBlock && linkBlocks[next] != blockId)
						{
							if (network.Links[next].LinkStatus == default(LinkState) || network.Links[next].LinkStatus == LinkState.OneWayFromTo || network.Links[next].LinkStatus == LinkState.OneWayToFrom)
							{
								stack.Push(next);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns every node reachable from nodeId over all links, using the shared visited bits
		/// as marks.
		/// </summary>
		public NodeGroup GetGroup(int nodeId)
		{
			if (visited == null || visited.Length != network.NodeCount)
			{
				visited = new Bits(network.NodeCount);
			}
			else
			{
				visited.Clear();
			}
			return GetGroupContaining(nodeId, ref visited);
		}

		public bool IsConnected(NetworkNode first, NetworkNode second)
		{
			return IsConnected(new int[2]
			{
				first.Index,
				second.Index
			});
		}

		public bool IsConnected(int first, int second)
		{
			return IsConnected(new int[2]
			{
				first,
				second
			});
		}

		public bool IsConnected(NetworkNode[] nodes)
		{
			return IsConnected(network.NodeIds(nodes));
		}

		public bool IsConnected(RouteStop[] stops)
		{
			return IsConnected(network.CollectStartNodeIds(stops));
		}

		/// <summary>
		/// One flood from the first id, then checks that every other id was reached. Example: {5,
		/// 9, 12} floods from 5 and tests 9 and 12; a single id is always connected. The flood
		/// ignores link status and activity, so it can join nodes that GetGroups with Connected
		/// keeps apart.
		/// </summary>
		public bool IsConnected(int[] nodeIds)
		{
			checked
			{
				if (nodeIds == null || nodeIds.Length == 0)
				{
					throw new InvalidArgumentRouteException(StringTable.GetEntry754());
				}
				if (visited == null || visited.Length != network.NodeCount)
				{
					visited = new Bits(network.NodeCount);
				}
				else
				{
					visited.Clear();
				}
				// The returned group is discarded; only the marks in visited are used.
				GetGroupContaining(nodeIds[0], ref visited);
				int last = nodeIds.Length - 1;
				for (int i = 1; i <= last; i++)
				{
					if (!visited[nodeIds[i]])
					{
						return false;
					}
				}
				return true;
			}
		}

		public bool GetReachability(RouteStop start, RouteStop[] targets, out bool[] reached)
		{
			return GetReachability(start.Node.Index, network.CollectStartNodeIds(targets), out reached);
		}

		public bool GetReachability(NetworkNode start, NetworkNode[] targets, out bool[] reached)
		{
			return GetReachability(start.Index, network.NodeIds(targets), out reached);
		}

		/// <summary>
		/// Floods from start over all links, then reports each target in reached[i], in the same
		/// order as targets. Returns true only when all targets were reached; start itself need not
		/// be among them.
		/// </summary>
		public bool GetReachability(int start, int[] targets, out bool[] reached)
		{
			checked
			{
				if (targets == null || targets.Length == 0)
				{
					throw new InvalidArgumentRouteException(StringTable.GetEntry754());
				}
				if (visited == null || visited.Length != network.NodeCount)
				{
					visited = new Bits(network.NodeCount);
				}
				else
				{
					visited.Clear();
				}
				GetGroupContaining(start, ref visited);
				reached = new bool[targets.Length];
				bool result = true;
				int last = targets.Length - 1;
				for (int i = 0; i <= last; i++)
				{
					if (!visited[targets[i]])
					{
						reached[i] = false;
						result = false;
					}
					else
					{
						reached[i] = true;
					}
				}
				return result;
			}
		}
	}
}
