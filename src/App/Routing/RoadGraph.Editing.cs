/*
 * Edits a road graph held in parallel per-link and per-node arrays. It reads and writes link
 * attributes: speed, priority, an eight-bit flag byte, names, a bit mask and arbitrary values. It
 * also creates, reattaches and deletes links and nodes, and turns polylines into one or more
 * links. Link creation runs CreateLink → SetStartNode/SetEndNode → AttachLink, which stores each
 * node's link ids first in four inline slots and then in the shared AdjacencyPool. While isLogging
 * is set, each setter passes RecordChange its own name twice, once with the new arguments and once
 * with the previous value. Public mutators take rwLock's write lock, and inner calls take it
 * again, so the lock must allow re-entry on the same thread.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Resources;
using Routing;
using RenroRo.Network;
using RenroRo.Shared;

namespace App.Routing
{
	internal sealed partial class RoadGraph : IProgressProducer, IReadWriteLocker
	{
		/// <summary>
		/// Sets or clears one bit of the link's mask and hands the new whole mask to SetLinkSubnet.
		/// LinkBits is created on first use with LinkCapacity entries. Example: a mask of 0b0100
		/// with bit 0 set to true gives 0b0101.
		/// </summary>
		public void SetBit(int linkId, int bit, bool value)
		{
			CheckLinkIndex(linkId);
			if (LinkBits == null)
			{
				LinkBits = new int[LinkCapacity];
			}
			if (value)
			{
				SetLinkSubnet(linkId, LinkBits[linkId] | 1 << bit);
				return;
			}
			// Clearing a bit in a mask that is already zero changes nothing, so the call to
			// SetLinkSubnet is skipped.
			if (LinkBits[linkId] != 0)
			{
				SetLinkSubnet(linkId, LinkBits[linkId] & ~(1 << bit));
			}
		}

		/// <summary>
		/// Counts only links for which IsLinkActive is true. Returns 0 when no mask has ever been
		/// set, because LinkBits is still null then.
		/// </summary>
		public int CountLinksWithBit(int bit)
		{
			if (LinkBits == null)
			{
				return 0;
			}
			int mask = 1 << bit;
			int count = 0;
			for (int i = 0; i < LinkCount; i++)
			{
				if (IsLinkActive(i) && (LinkBits[i] & mask) != 0)
				{
					count++;
				}
			}
			return count;
		}

		/// <summary>
		/// The speed limit is kept in the link's Flags field. Reading it throws until some
		/// SetSpeedLimit call has changed a value.
		/// </summary>
		public ushort GetSpeedLimit(int linkId)
		{
			CheckLinkIndex(linkId);
			if (!hasAttributeData)
			{
				throw new InvalidOperationRouteException(StringTable.CachedString644());
			}
			return Links[linkId].Flags;
		}

		public void SetSpeedLimit(int linkId, ushort speed)
		{
			CheckLinkIndex(linkId);
			// A call that repeats the current value is a no-op: it neither logs nor invalidates
			// the cache. hasAttributeData is set before speed is checked, so a rejected zero speed
			// still leaves the flag set.
			if (Links[linkId].Flags != speed)
			{
				hasAttributeData = true;
				if (speed <= 0)
				{
					throw new InvalidArgumentRouteException(StringTable.CachedString645());
				}
				// A change is logged only when the old speed was above zero. Setting the first
				// speed on a fresh link therefore records nothing.
				if (isLogging && Links[linkId].Flags > 0)
				{
					RecordChange(MethodBase.GetCurrentMethod().Name, new object[] { linkId, speed }, MethodBase.GetCurrentMethod().Name, new object[] { linkId, Links[linkId].Flags });
				}
				Links[linkId].Flags = speed;
				// Clears cacheValid, because a speed change can alter derived travel data.
				cacheValid = false;
			}
		}

		/// <summary>
		/// Returns -1 until any link has had SetPriority called. After that it returns the value
		/// stored in the link's Lanes field.
		/// </summary>
		public int GetPriority(int linkId)
		{
			CheckLinkIndex(linkId);
			if (!hasFlags)
			{
				return -1;
			}
			return Links[linkId].Lanes;
		}

		public void SetPriority(int linkId, int priority)
		{
			CheckLinkIndex(linkId);
			hasFlags = true;
			if (isLogging)
			{
				RecordChange(MethodBase.GetCurrentMethod().Name, new object[] { linkId, priority }, MethodBase.GetCurrentMethod().Name, new object[] { linkId, Links[linkId].Lanes });
			}
			Links[linkId].Lanes = priority;
		}

		/// <summary>
		/// The eight-bit flag byte lives in the link's Priority field. GetFlags and every flag-bit
		/// accessor below read that same field.
		/// </summary>
		public void SetFlags(int linkId, byte flags)
		{
			CheckLinkIndex(linkId);
			hasExtraFlags = true;
			if (isLogging)
			{
				RecordChange(MethodBase.GetCurrentMethod().Name, new object[] { linkId, flags }, MethodBase.GetCurrentMethod().Name, new object[] { linkId, Links[linkId].Priority });
			}
			Links[linkId].Priority = flags;
		}

		public void SetFlagBits(int linkId, bool bit0, bool bit1, bool bit2, bool bit3, bool bit4, bool bit5, bool bit6, bool bit7)
		{
			CheckLinkIndex(linkId);
			// Packs the booleans into one byte, with bit0 as the lowest bit. Example: bit0, bit2
			// and bit7 set give 1 + 4 + 128 = 133.
			byte flags = (byte)((bit0 ? 1 : 0) | (bit1 ? 2 : 0) | (bit2 ? 4 : 0) | (bit3 ? 8 : 0) | (bit4 ? 16 : 0) | (bit5 ? 32 : 0) | (bit6 ? 64 : 0) | (bit7 ? 128 : 0));
			SetFlags(linkId, flags);
		}

		public void SetLowFlags(int linkId, bool bit0, bool bit1, bool bit2, bool bit3)
		{
			CheckLinkIndex(linkId);
			// HighNibbleMask keeps bits 4–7. Example: flags 0xA5 with only bit0 set become 0xA1.
			int flags = GetFlags(linkId) & HighNibbleMask;
			flags |= (bit0 ? 1 : 0) | (bit1 ? 2 : 0) | (bit2 ? 4 : 0) | (bit3 ? 8 : 0);
			SetFlags(linkId, (byte)flags);
		}

		public void SetHighFlags(int linkId, bool bit4, bool bit5, bool bit6, bool bit7)
		{
			CheckLinkIndex(linkId);
			// LowNibbleMask keeps bits 0–3.
			int flags = GetFlags(linkId) & LowNibbleMask;
			flags |= (bit4 ? 16 : 0) | (bit5 ? 32 : 0) | (bit6 ? 64 : 0) | (bit7 ? 128 : 0);
			SetFlags(linkId, (byte)flags);
		}

		/// <summary>
		/// The nibble chosen depends on the direction of the call. If the stored link starts at
		/// toNode, the call runs against the link and the low nibble is written. Otherwise the call
		/// follows the link and the high nibble is written. The four booleans always land in the
		/// chosen nibble in order.
		/// </summary>
		public void SetLinkFlags(int fromNode, int toNode, bool bit0, bool bit1, bool bit2, bool bit3)
		{
			CheckNodeIndexes(fromNode, toNode);
			int linkId = FindLinkBetween(fromNode, toNode);
			if (Links[linkId].FromNode == toNode)
			{
				SetLowFlags(linkId, bit0, bit1, bit2, bit3);
				return;
			}
			SetHighFlags(linkId, bit0, bit1, bit2, bit3);
		}

		/// <summary>
		/// Unpacks all eight bits of the flag byte in one call, with bit0 as the lowest.
		/// </summary>
		public void GetFlagBits(int linkId, out bool bit0, out bool bit1, out bool bit2, out bool bit3, out bool bit4, out bool bit5, out bool bit6, out bool bit7)
		{
			CheckLinkIndex(linkId);
			bit0 = (Links[linkId].Priority & 1) != 0;
			bit1 = (Links[linkId].Priority & 2) != 0;
			bit2 = (Links[linkId].Priority & 4) != 0;
			bit3 = (Links[linkId].Priority & 8) != 0;
			bit4 = (Links[linkId].Priority & 16) != 0;
			bit5 = (Links[linkId].Priority & 32) != 0;
			bit6 = (Links[linkId].Priority & 64) != 0;
			bit7 = (Links[linkId].Priority & 128) != 0;
		}

		public void GetLowFlags(int linkId, out bool bit0, out bool bit1, out bool bit2, out bool bit3)
		{
			CheckLinkIndex(linkId);
			bit0 = (Links[linkId].Priority & 1) != 0;
			bit1 = (Links[linkId].Priority & 2) != 0;
			bit2 = (Links[linkId].Priority & 4) != 0;
			bit3 = (Links[linkId].Priority & 8) != 0;
		}

		public void GetHighFlags(int linkId, out bool bit4, out bool bit5, out bool bit6, out bool bit7)
		{
			CheckLinkIndex(linkId);
			bit4 = (Links[linkId].Priority & 16) != 0;
			bit5 = (Links[linkId].Priority & 32) != 0;
			bit6 = (Links[linkId].Priority & 64) != 0;
			bit7 = (Links[linkId].Priority & 128) != 0;
		}

		/// <summary>
		/// Uses the same direction rule as SetLinkFlags, so a value written for fromNode→toNode is
		/// read back from the same nibble.
		/// </summary>
		public void GetLinkFlags(int fromNode, int toNode, out bool bit0, out bool bit1, out bool bit2, out bool bit3)
		{
			CheckNodeIndexes(fromNode, toNode);
			int linkId = FindLinkBetween(fromNode, toNode);
			if (Links[linkId].FromNode == toNode)
			{
				GetLowFlags(linkId, out bit0, out bit1, out bit2, out bit3);
				return;
			}
			GetHighFlags(linkId, out bit0, out bit1, out bit2, out bit3);
		}

		public byte GetFlags(int linkId)
		{
			CheckLinkIndex(linkId);
			return Links[linkId].Priority;
		}

		/// <summary>
		/// Builds a new string from the stored char array, so callers never receive the shared
		/// interned array. A link with no name, or a graph with no names at all, yields the default
		/// name string.
		/// </summary>
		public string GetName(int linkId)
		{
			CheckLinkIndex(linkId);
			if (LinkNames == null)
			{
				return StringTable.GetString113();
			}
			if (LinkNames[linkId] != null)
			{
				return new string(LinkNames[linkId]);
			}
			return StringTable.GetString113();
		}

		/// <summary>
		/// A blank name allocates nothing while no names exist. Null or the default name string
		/// clears the entry. Names are interned through linkNameTable, so equal names may share one
		/// char array.
		/// </summary>
		public void SetName(int linkId, string name)
		{
			CheckLinkIndex(linkId);
			if (LinkNames == null)
			{
				if (name == null || name.Trim().Length == 0)
				{
					return;
				}
			}
			if (LinkNames == null)
			{
				LinkNames = new char[LinkCapacity][];
			}
			if (isLogging)
			{
				// The old value is logged as the stored char array, or null when the link had no
				// name.
				RecordChange(MethodBase.GetCurrentMethod().Name, new object[] { linkId, name }, MethodBase.GetCurrentMethod().Name, new object[] { linkId, LinkNames[linkId] });
			}
			if (name == null || name == StringTable.GetString113())
			{
				LinkNames[linkId] = null;
				return;
			}
			LinkNames[linkId] = linkNameTable.Intern(name.ToCharArray());
		}

		/// <summary>
		/// Unlike SetName, this does not trim: any non-empty array is stored, even one that holds
		/// only whitespace. A null or empty array clears the entry. The caller's array is passed
		/// directly to linkNameTable.Intern.
		/// </summary>
		public void SetNameChars(int linkId, char[] name)
		{
			CheckLinkIndex(linkId);
			if (LinkNames == null)
			{
				if (name == null || name.Length == 0)
				{
					return;
				}
			}
			if (LinkNames == null)
			{
				LinkNames = new char[LinkCapacity][];
			}
			if (isLogging)
			{
				RecordChange(MethodBase.GetCurrentMethod().Name, new object[] { linkId, name }, MethodBase.GetCurrentMethod().Name, new object[] { linkId, LinkNames[linkId] });
			}
			if (name == null || name.Length == 0)
			{
				LinkNames[linkId] = null;
				return;
			}
			LinkNames[linkId] = linkNameTable.Intern(name);
		}

		public object GetValue(int linkId)
		{
			CheckLinkIndex(linkId);
			// Returns null instead of throwing when no values were ever stored or when the array
			// is shorter than linkId.
			if (ExtraLinkData == null || ExtraLinkData.Length <= linkId || linkId < 0)
			{
				return null;
			}
			return ExtraLinkData[linkId];
		}

		public void SetValue(int linkId, object value)
		{
			CheckLinkIndex(linkId);
			if (ExtraLinkData == null)
			{
				// Allocated on first write with LinkCapacity entries, so every link index that is
				// valid at that moment fits.
				ExtraLinkData = new object[LinkCapacity];
			}
			if (isLogging)
			{
				RecordChange(MethodBase.GetCurrentMethod().Name, new object[] { linkId, value }, MethodBase.GetCurrentMethod().Name, new object[] { linkId, ExtraLinkData[linkId] });
			}
			ExtraLinkData[linkId] = value;
		}

		public int GetStartNode(int linkId)
		{
			CheckLinkIndex(linkId);
			return Links[linkId].FromNode;
		}

		/// <summary>
		/// Moves the link's start to nodeId. Passing -1 detaches the start and is allowed only on a
		/// deleted link. A start equal to the current end is rejected, and so is a start that would
		/// duplicate an existing link to the current end.
		/// </summary>
		public void SetStartNode(int linkId, int nodeId)
		{
			CheckLinkIndex(linkId);
			if (nodeId != -1)
			{
				CheckNodeIndex(nodeId);
			}
			if (nodeId != -1 && nodeId == Links[linkId].ToNode)
			{
				throw new InvalidArgumentRouteException(StringTable.CachedString646());
			}
			// The duplicate check is skipped while ToNode is -1. CreateLink relies on this when it
			// attaches a new link's start before its end exists.
			if (nodeId != -1 && Links[linkId].ToNode != -1 && FindLinkBetween(Links[linkId].ToNode, nodeId) != -1)
			{
				throw new InvalidNodeRouteException(StringTable.CachedString647());
			}
			if (nodeId == -1 && Links[linkId].LinkStatus != LinkState.Deleted)
			{
				throw new InvalidOperationRouteException(StringTable.CachedString648());
			}
			if (isLogging)
			{
				RecordChange(MethodBase.GetCurrentMethod().Name, new object[] { linkId, nodeId }, MethodBase.GetCurrentMethod().Name, new object[] { linkId, Links[linkId].FromNode });
			}
			// The link leaves the old start node's adjacency list before it joins the new one, and
			// the FromNode field is updated last.
			if (Links[linkId].FromNode >= 0)
			{
				RemoveLinkFromNode(linkId, Links[linkId].FromNode, false);
			}
			if (nodeId >= 0)
			{
				AttachLink(linkId, nodeId);
			}
			Links[linkId].FromNode = nodeId;
		}

		public int GetEndNode(int linkId)
		{
			CheckLinkIndex(linkId);
			return Links[linkId].ToNode;
		}

		/// <summary>
		/// Mirror of SetStartNode for the end node. It uses the same -1 rule, the same self-link
		/// rule and the same duplicate rule, checked against the current start.
		/// </summary>
		public void SetEndNode(int linkId, int nodeId)
		{
			CheckLinkIndex(linkId);
			if (nodeId != -1)
			{
				CheckNodeIndex(nodeId);
			}
			if (nodeId != -1 && nodeId == Links[linkId].FromNode)
			{
				throw new InvalidArgumentRouteException(StringTable.CachedString649());
			}
			if (nodeId != -1 && Links[linkId].FromNode != -1 && FindLinkBetween(Links[linkId].FromNode, nodeId) != -1)
			{
				throw new InvalidNodeRouteException(StringTable.CachedString650());
			}
			if (nodeId == -1 && Links[linkId].LinkStatus != LinkState.Deleted)
			{
				throw new InvalidOperationRouteException(StringTable.CachedString648());
			}
			if (isLogging)
			{
				RecordChange(MethodBase.GetCurrentMethod().Name, new object[] { linkId, nodeId }, MethodBase.GetCurrentMethod().Name, new object[] { linkId, Links[linkId].ToNode });
			}
			if (Links[linkId].ToNode >= 0)
			{
				RemoveLinkFromNode(linkId, Links[linkId].ToNode, false);
			}
			if (nodeId >= 0)
			{
				AttachLink(linkId, nodeId);
			}
			Links[linkId].ToNode = nodeId;
		}

		/// <summary>
		/// Wraps every link id the node holds. GetOutgoingLinks below uses GetActiveLinkIds
		/// instead, so it can return fewer links.
		/// </summary>
		public RouteLink[] GetLinksAtNode(NetworkNode node)
		{
			int[] ids = GetNodeLinkIds(node.Index);
			RouteLink[] links = new RouteLink[ids.Length];
			for (int i = 0; i < ids.Length; i++)
			{
				links[i] = RouteLink.FromId(this, ids[i]);
			}
			return links;
		}

		public RouteLink[] GetOutgoingLinks(NetworkNode node)
		{
			int[] ids = GetActiveLinkIds(node.Index);
			RouteLink[] links = new RouteLink[ids.Length];
			for (int i = 0; i < ids.Length; i++)
			{
				links[i] = RouteLink.FromId(this, ids[i]);
			}
			return links;
		}

		public double GetLinkCost(RouteLink link)
		{
			return GetLinkTravelTime(link.LinkId());
		}

		/// <summary>
		/// The write lock is held across both creation and wrapping, so no other writer can change
		/// the link before its handle exists.
		/// </summary>
		public RouteLink AddLinkBetween(NetworkNode from, NetworkNode to, double length)
		{
			rwLock.EnterWriteLock(false);
			try
			{
				int linkId = CreateLink(from.Index, to.Index, length);
				return RouteLink.FromId(this, linkId);
			}
			finally
			{
				rwLock.ExitWriteLock();
			}
		}

		public RouteLink AddLinkWithSpeed(NetworkNode from, NetworkNode to, double length, ushort speed)
		{
			rwLock.EnterWriteLock(false);
			try
			{
				int linkId = CreateLink(from.Index, to.Index, length);
				SetSpeedLimit(linkId, speed);
				return RouteLink.FromId(this, linkId);
			}
			finally
			{
				rwLock.ExitWriteLock();
			}
		}

		public RouteLink AddNamedLink(NetworkNode from, NetworkNode to, double length, string name)
		{
			rwLock.EnterWriteLock(false);
			try
			{
				int linkId = CreateLink(from.Index, to.Index, length);
				SetName(linkId, name);
				return RouteLink.FromId(this, linkId);
			}
			finally
			{
				rwLock.ExitWriteLock();
			}
		}

		public RouteLink AddNamedLinkWithSpeed(NetworkNode from, NetworkNode to, double length, ushort speed, string name)
		{
			rwLock.EnterWriteLock(false);
			try
			{
				int linkId = CreateLink(from.Index, to.Index, length);
				SetName(linkId, name);
				SetSpeedLimit(linkId, speed);
				return RouteLink.FromId(this, linkId);
			}
			finally
			{
				rwLock.ExitWriteLock();
			}
		}

		/// <summary>
		/// The int overload returns the index of the new node, which is wrapped here as a
		/// NetworkNode.
		/// </summary>
		public NetworkNode SplitLink(RouteLink link, double fraction)
		{
			rwLock.EnterWriteLock(false);
			try
			{
				return NetworkNode.Create(this, SplitLink(link.LinkId(), fraction));
			}
			finally
			{
				rwLock.ExitWriteLock();
			}
		}

		/// <summary>
		/// Marks each node in the group as deleted, then calls CheckMemoryUsage(true) once for the
		/// whole group.
		/// </summary>
		public void RemoveNodeBatch(RouteGroupAnalyzer.NodeGroup group)
		{
			rwLock.EnterWriteLock(false);
			try
			{
				for (int i = 0; i < group.Count; i++)
				{
					RemoveNode(group.NodeIds[i]);
				}
				CheckMemoryUsage(true);
			}
			finally
			{
				rwLock.ExitWriteLock();
			}
		}

		/// <summary>
		/// Processes groups[start] through groups[start + count - 1]. Each group runs its own
		/// CheckMemoryUsage pass.
		/// </summary>
		public void RemoveNodeBatches(RouteGroupAnalyzer.NodeGroup[] groups, int start, int count)
		{
			rwLock.EnterWriteLock(false);
			try
			{
				for (int i = start; i < start + count; i++)
				{
					RemoveNodeBatch(groups[i]);
				}
			}
			finally
			{
				rwLock.ExitWriteLock();
			}
		}

		public void RemoveNodeHandles(NetworkNode[] nodes)
		{
			rwLock.EnterWriteLock(false);
			try
			{
				for (int i = 0; i < nodes.Length; i++)
				{
					RemoveNode(nodes[i].Index);
				}
				CheckMemoryUsage(true);
			}
			finally
			{
				rwLock.ExitWriteLock();
			}
		}

		/// <summary>
		/// Unlike RemoveNodeHandles, this calls no CheckMemoryUsage after the removal.
		/// </summary>
		public void RemoveNodeHandle(NetworkNode node)
		{
			RemoveNode(node.Index);
		}

		public void DisconnectNodes(NetworkNode from, NetworkNode to)
		{
			RemoveLinkBetween(from.Index, to.Index);
		}

		/// <summary>
		/// Finds the link again through its two end nodes and removes whatever link joins them.
		/// </summary>
		public void DeleteLink(RouteLink link)
		{
			DisconnectNodes(link.StartNode, link.EndNode);
		}

		public void ClearNodeLinks(NetworkNode node)
		{
			ClearNodeLinksByIndex(node.Index);
		}

		/// <summary>
		/// When the range covers every link of the node, this falls through to
		/// ClearNodeLinksByIndex.
		/// </summary>
		public void DisableNodeLinks(NetworkNode node, int start, int count)
		{
			if (start == 0 && count == node.LinkCount)
			{
				ClearNodeLinksByIndex(node.Index);
				return;
			}
			rwLock.EnterWriteLock(false);
			try
			{
				for (int i = 0; i < count; i++)
				{
					// Reads the same slot on every pass. This depends on OpenLink taking the link
					// out of the node's list, so that the next link moves into slot start.
					OpenLink(GetNodeLinkId(node.Index, start));
				}
			}
			finally
			{
				rwLock.ExitWriteLock();
			}
		}

		public RouteLink[] GetLinksBetweenNodes(NetworkNode[] nodes)
		{
			int[] ids = GetAdjacentLinks(NodeIds(nodes));
			RouteLink[] links = new RouteLink[ids.Length];
			for (int i = 0; i < ids.Length; i++)
			{
				links[i] = RouteLink.FromId(this, ids[i]);
			}
			return links;
		}

		public int[] GetAdjacentLinks(int[] nodeIds)
		{
			return GetAdjacentLinksOfCount(nodeIds, nodeIds.Length);
		}

		public int[] GetAdjacentLinksOfCount(int[] nodeIds, int nodeCount)
		{
			int[] links;
			int count;
			CollectAdjacentLinks(nodeIds, nodeCount, out links, out count);
			ResizeArray(ref links, count);
			return links;
		}

		/// <summary>
		/// Collects every distinct link that touches any of the first nodeCount nodes. Example:
		/// nodes A and B joined by link 7 give 7 once, because the visit to B finds it already
		/// marked in seen.
		/// </summary>
		public void CollectAdjacentLinks(int[] nodeIds, int nodeCount, out int[] links, out int count)
		{
			BoolArr seen = new BoolArr(LinkCount);
			count = 0;
			// Starts with room for two links per node plus 100. The buffer doubles whenever it
			// fills, and GetAdjacentLinksOfCount trims it to count afterwards.
			links = new int[nodeCount * 2 + 100];
			for (int i = 0; i < nodeCount; i++)
			{
				// Marker holds the node's number of attached links, because AttachLink increments
				// it for every link it stores.
				for (int j = 0; j < Nodes[nodeIds[i]].Marker; j++)
				{
					int linkId = GetNodeLinkId(nodeIds[i], j);
					if (!seen[linkId])
					{
						seen[linkId] = true;
						if (count == links.Length)
						{
							ResizeArray(ref links, links.Length * 2);
						}
						links[count++] = linkId;
					}
				}
			}
		}

		/// <summary>
		/// Returns the links whose two end nodes both lie in nodeIds and whose planar end-to-end
		/// distance lies in the range from minDistance to maxDistance, inclusive.
		/// </summary>
		public int[] FindNearbyLinks(int[] nodeIds, double minDistance, double maxDistance)
		{
			BoolArr selected = new BoolArr(NodeCount);
			List<int> result;
			double x1, y1, x2, y2, distance;
			for (int i = 0; i < nodeIds.Length; i++)
			{
				selected[nodeIds[i]] = true;
			}
			result = new List<int>(nodeIds.Length * 2);
			for (int i = 0; i < nodeIds.Length; i++)
			{
				for (int j = 0; j < Nodes[nodeIds[i]].Marker; j++)
				{
					int linkId = GetNodeLinkId(nodeIds[i], j);
					int toNode = Links[linkId].ToNode;
					if (selected[toNode])
					{
						// A link qualifies when its ToNode is lower than the node being visited,
						// or when FindLinkBetween finds no link from ToNode back to that node.
						if (toNode < nodeIds[i] || FindLinkBetween(toNode, nodeIds[i]) == -1)
						{
							GetNodeCoordinates(nodeIds[i], out x1, out y1);
							GetNodeCoordinates(toNode, out x2, out y2);
							distance = calculator.GetPlanarDistance(x1, y1, x2, y2);
							// Both bounds are inclusive. Example: with minDistance 10 and
							// maxDistance 50, a link spanning 30 is kept and one spanning 50 is
							// kept too.
							if (distance >= minDistance && distance <= maxDistance)
							{
								result.Add(linkId);
							}
						}
					}
				}
			}
			return result.ToArray();
		}

		public int AddRoadNamed(int fromNode, int toNode, string name, double length, LinkState state)
		{
			rwLock.EnterWriteLock(false);
			try
			{
				int linkId = CreateLink(fromNode, toNode, length);
				// CreateLink has already stored the length. SetLinkLength sets it again through
				// the public setter.
				SetLinkLength(linkId, length);
				SetLinkState(linkId, state);
				SetName(linkId, name);
				return linkId;
			}
			finally
			{
				rwLock.ExitWriteLock();
			}
		}

		public int AddLinkWithState(int fromNode, int toNode, double length, LinkState state)
		{
			rwLock.EnterWriteLock(false);
			try
			{
				int linkId = CreateLink(fromNode, toNode, length);
				SetLinkLength(linkId, length);
				SetLinkState(linkId, state);
				return linkId;
			}
			finally
			{
				rwLock.ExitWriteLock();
			}
		}

		public int AddLinkNamed(int fromNode, int toNode, double length, string name)
		{
			rwLock.EnterWriteLock(false);
			try
			{
				int linkId = CreateLink(fromNode, toNode, length);
				SetLinkLength(linkId, length);
				SetName(linkId, name);
				return linkId;
			}
			finally
			{
				rwLock.ExitWriteLock();
			}
		}

		public int AddLinkSpeed(int fromNode, int toNode, double length, ushort speed)
		{
			rwLock.EnterWriteLock(false);
			try
			{
				int linkId = CreateLink(fromNode, toNode, length);
				SetLinkLength(linkId, length);
				SetSpeedLimit(linkId, speed);
				return linkId;
			}
			finally
			{
				rwLock.ExitWriteLock();
			}
		}

		public int AddLinkFull(int fromNode, int toNode, double length, ushort speed, string name)
		{
			rwLock.EnterWriteLock(false);
			try
			{
				int linkId = CreateLink(fromNode, toNode, length);
				SetLinkLength(linkId, length);
				SetSpeedLimit(linkId, speed);
				// A null or blank name is skipped, so it never causes the names array to be
				// allocated and never writes a log entry.
				if (name != null && name.Trim().Length > 0)
				{
					SetName(linkId, name);
				}
				return linkId;
			}
			finally
			{
				rwLock.ExitWriteLock();
			}
		}

		public int AddLinkFullWithState(int fromNode, int toNode, double length, ushort speed, string name, LinkState state)
		{
			rwLock.EnterWriteLock(false);
			try
			{
				int linkId = AddLinkFull(fromNode, toNode, length, speed, name);
				SetLinkState(linkId, state);
				return linkId;
			}
			finally
			{
				rwLock.ExitWriteLock();
			}
		}

		public int AddRoadLink(int fromNode, int toNode, double length, ushort speed, string name, LinkState state, BaseRoadType roadType)
		{
			rwLock.EnterWriteLock(false);
			try
			{
				int linkId = AddLinkFull(fromNode, toNode, length, speed, name);
				SetLinkState(linkId, state);
				SetRoadType(linkId, roadType);
				return linkId;
			}
			finally
			{
				rwLock.ExitWriteLock();
			}
		}

		/// <summary>
		/// Takes no lock at this level. The lock is taken only inside the node-attachment calls
		/// that CreateLink makes.
		/// </summary>
		public int AddLink(int fromNode, int toNode, double length)
		{
			return CreateLink(fromNode, toNode, length);
		}

		/// <summary>
		/// Rejects self links, a second link between the same pair of nodes, deleted endpoints and
		/// lengths of zero or less. Every new link starts as TwoWay.
		/// </summary>
		private int CreateLink(int fromNode, int toNode, double length)
		{
			CheckNodeIndexes(fromNode, toNode);
			if (fromNode == toNode)
			{
				throw new InvalidArgumentRouteException(StringTable.CachedString651() + fromNode);
			}
			if (FindLinkBetween(fromNode, toNode) != -1)
			{
				throw new InvalidOperationRouteException(string.Concat(new object[] { StringTable.CachedString652(), fromNode, StringTable.CachedString653(), toNode }));
			}
			if (Nodes[fromNode].NodeStatus == NodeState.Deleted || Nodes[toNode].NodeStatus == NodeState.Deleted)
			{
				throw new InvalidOperationRouteException(StringTable.CachedString654());
			}
			if (length <= 0d)
			{
				throw new InvalidOperationRouteException(StringTable.CachedString655());
			}
			if (isLogging)
			{
				RecordChange(MethodBase.GetCurrentMethod().Name, new object[] { fromNode, toNode }, StringTable.CachedString656(), new object[] { fromNode, toNode });
			}
			// Reserves the next id first. EnsureLinkCapacity then makes sure the arrays can hold
			// it.
			int linkId = LinkCount++;
			EnsureLinkCapacity(linkId, false);
			// Sets both ends to -1 first. SetStartNode then has no old node to detach from, and
			// its duplicate check is skipped until SetEndNode runs.
			Links[linkId].FromNode = -1;
			Links[linkId].ToNode = -1;
			SetStartNode(linkId, fromNode);
			SetEndNode(linkId, toNode);
			Links[linkId].LinkStatus = LinkState.TwoWay;
			Links[linkId].Length = length;
			cacheValid = false;
			return linkId;
		}

		/// <summary>
		/// Creates one link and applies its optional attributes, then adds one to the caller's
		/// created count.
		/// </summary>
		private void AddLinkSegment(int fromNode, int toNode, LinkState state, BaseRoadType roadType, double length, ushort speed, string name, int firstPoint, int pointCount, PointD[] points, bool storeGeometry, ref int created)
		{
			int linkId = CreateLink(fromNode, toNode, length);
			// Two points are only the endpoints, so geometry is stored only when there are more
			// than two points and storeGeometry is true.
			if ((points != null && pointCount > 2) & storeGeometry)
			{
				SetLinkGeometryFromPoints(linkId, points, firstPoint, pointCount);
			}
			SetRoadType(linkId, roadType);
			// A speed of 0 means the speed is left unset, so SetSpeedLimit, which rejects 0, is
			// never called with it.
			if (speed > 0)
			{
				SetSpeedLimit(linkId, speed);
			}
			if (name != null && name != StringTable.GetString113())
			{
				SetName(linkId, name);
			}
			SetLinkState(linkId, state);
			created = created + 1;
		}

		/// <summary>
		/// Snaps the polyline's first and last points to existing nodes within tolerance, or
		/// creates new nodes there, then passes the work to AddRoadSegments. The end point is read
		/// from points[pointCount - 1], not from the last element of the array.
		/// </summary>
		public int AddRoadFromPoints(double tolerance, LinkState state, BaseRoadType roadType, string name, ushort speed, PointD[] points, int pointCount, double length, bool storeGeometry)
		{
			rwLock.EnterWriteLock(false);
			try
			{
				if (points == null || points.Length < 2)
				{
					throw new InvalidArgumentRouteException(StringTable.CachedString657());
				}
				double startX = points[0].X;
				double startY = points[0].Y;
				double endX = points[pointCount - 1].X;
				double endY = points[pointCount - 1].Y;
				int startNode = bounds.FindNodeAt(startX, startY, tolerance);
				if (startNode == -1)
				{
					startNode = AddNodeAtPoint(startX, startY);
				}
				int endNode;
				// A closed polyline reuses the start node, so AddRoadSegments treats the road as a
				// loop.
				if (startX == endX && startY == endY)
				{
					endNode = startNode;
				}
				else
				{
					endNode = bounds.FindNodeAt(endX, endY, tolerance);
					// If the end point snaps to the start node even though its coordinates differ,
					// a new end node is created so that the road does not become a self link.
					if (endNode == -1 || endNode == startNode)
					{
						endNode = AddNodeAtPoint(endX, endY);
					}
				}
				return AddRoadSegments(startNode, endNode, state, roadType, name, speed, points, pointCount, length, storeGeometry);
			}
			finally
			{
				rwLock.ExitWriteLock();
			}
		}

		/// <summary>
		/// Returns the number of links created. CreateLink forbids both self links and a second
		/// link between the same pair of nodes, so loops and repeated node pairs are split through
		/// new intermediate nodes.
		/// </summary>
		public int AddRoadSegments(int fromNode, int toNode, LinkState state, BaseRoadType roadType, string name, ushort speed, PointD[] points, int pointCount, double length, bool storeGeometry)
		{
			rwLock.EnterWriteLock(false);
			try
			{
				bool isLoop = fromNode == toNode;
				bool exists = FindLinkBetween(fromNode, toNode) != -1;
				double startX = points[0].X;
				double startY = points[0].Y;
				double endX = points[pointCount - 1].X;
				double endY = points[pointCount - 1].Y;
				int created = 0;
				// A loop becomes a chain through added nodes, because a single link from a node to
				// itself would be rejected.
				if (isLoop)
				{
					if (pointCount > 0)
					{
						// With only two points, one midpoint node is added and each of the two
						// links gets half the length.
						if (pointCount == 2)
						{
							double midX = (endX - startX) * 0.5 + startX;
							double midY = (endY - startY) * 0.5 + startY;
							int midNode = AddNodeAtPoint(midX, midY);
							AddLinkSegment(fromNode, midNode, state, roadType, length / 2d, speed, name, 0, 0, null, storeGeometry, ref created);
							AddLinkSegment(midNode, toNode, state, roadType, length / 2d, speed, name, 0, 0, null, storeGeometry, ref created);
						}
						else
						{
							// Adds nodes at one third and two thirds of the way along the first
							// segment, from points[0] to points[1].
							double firstX = (points[1].X - points[0].X) * 0.3333 + points[0].X;
							double firstY = (points[1].Y - points[0].Y) * 0.3333 + points[0].Y;
							double secondX = (points[1].X - points[0].X) * 0.6666 + points[0].X;
							double secondY = (points[1].Y - points[0].Y) * 0.6666 + points[0].Y;
							// Nothing is created when either new node would fall outside bounds.
							// The method then returns 0.
							if (bounds.Contains(firstX, firstY) && bounds.Contains(secondX, secondY))
							{
								int firstNode = AddNodeAtPoint(firstX, firstY);
								int secondNode = AddNodeAtPoint(secondX, secondY);
								double firstLength = calculator.GetPlanarDistance(startX, startY, firstX, firstY);
								double secondLength = calculator.GetPlanarDistance(firstX, firstY, secondX, secondY);
								double restLength = 0d;
								// Overwrites points[0] in the caller's array with the second new
								// node, so the remaining polyline, and restLength, starts there.
								points[0].X = secondX;
								points[0].Y = secondY;
								double total, firstShare, secondShare, restShare;
								for (int i = 0; i < pointCount - 1; i++)
								{
									restLength += calculator.GetPlanarDistance(points[i].X, points[i].Y, points[i + 1].X, points[i + 1].Y);
								}
								total = firstLength + secondLength + restLength;
								// Splits length in proportion to the planar pieces. Example:
								// length 90 with pieces 1, 1 and 7 gives 10, 10 and 70. A zero
								// total gives zero lengths.
								if (total > 0d)
								{
									firstShare = length * firstLength / total;
									secondShare = length * secondLength / total;
									restShare = length * restLength / total;
								}
								else
								{
									firstShare = secondShare = restShare = 0d;
								}
								AddLinkSegment(fromNode, firstNode, state, roadType, firstShare, speed, name, 0, 0, null, storeGeometry, ref created);
								AddLinkSegment(firstNode, secondNode, state, roadType, secondShare, speed, name, 0, 0, null, storeGeometry, ref created);
								AddLinkSegment(secondNode, toNode, state, roadType, restShare, speed, name, 0, pointCount, points, storeGeometry, ref created);
							}
						}
					}
				}
				else if (exists)
				{
					// A link already joins these nodes. If the new road has the same geometry it
					// may be merged into that link; otherwise it is routed through a midpoint
					// node.
					double midX, midY, firstLength, secondLength;
					int existing = FindLinkBetween(fromNode, toNode);
					PointD[] existingPoints = GetLinkPoints(existing);
					bool sameGeometry = true;
					if (existingPoints.Length == pointCount)
					{
						bool sameDirection;
						LinkState existingState;
						// The geometry counts as the same when the point lists match in order, or
						// match when one list is reversed. The first point decides which of the
						// two comparisons is made.
						if (existingPoints[0] == points[0])
						{
							sameDirection = true;
							for (int i = 0; i < existingPoints.Length; i++)
							{
								if (existingPoints[i] != points[i])
								{
									sameGeometry = false;
									break;
								}
							}
						}
						else
						{
							sameDirection = false;
							for (int i = 0; i < existingPoints.Length; i++)
							{
								if (existingPoints[i] != points[existingPoints.Length - i - 1])
								{
									sameGeometry = false;
									break;
								}
							}
						}
						existingState = Links[existing].LinkStatus;
						// Matching one-way roads that run in opposite travel directions are merged
						// into one TwoWay link. Example: an existing OneWayFromTo drawn A→B plus a
						// new OneWayFromTo drawn B→A becomes TwoWay. Matching geometry in any
						// other case creates nothing.
						if (sameGeometry && (existingState == LinkState.OneWayFromTo || existingState == LinkState.OneWayToFrom))
						{
							if (sameDirection)
							{
								if (state == LinkState.OneWayFromTo && existingState == LinkState.OneWayToFrom || state == LinkState.OneWayToFrom && existingState == LinkState.OneWayFromTo)
								{
									SetLinkState(existing, LinkState.TwoWay);
								}
							}
							else if (state == existingState)
							{
								SetLinkState(existing, LinkState.TwoWay);
							}
						}
					}
					else
					{
						sameGeometry = false;
					}
					// A road with different geometry is split at the midpoint of its first
					// segment. The new head link runs from fromNode to that midpoint, and the tail
					// link carries the rest of the points.
					if (!sameGeometry)
					{
						PointD[] restPoints;
						if (pointCount >= 2)
						{
							midX = (points[1].X - points[0].X) * 0.5 + points[0].X;
							midY = (points[1].Y - points[0].Y) * 0.5 + points[0].Y;
							double headLength = calculator.GetPlanarDistance(startX, startY, midX, midY);
							double tailLength = 0d;
							// Overwrites points[0] in the caller's array, so the tail's geometry
							// and tailLength start at the midpoint.
							points[0].X = midX;
							points[0].Y = midY;
							restPoints = points;
							for (int i = 0; i < pointCount - 1; i++)
							{
								tailLength += calculator.GetPlanarDistance(points[i].X, points[i].Y, points[i + 1].X, points[i + 1].Y);
							}
							// Example: a first segment 4 long followed by segments totalling 6
							// gives a head of 2 and a tail of 8. A length of 100 then splits into
							// 20 and 80.
							firstLength = length * headLength / (headLength + tailLength);
							secondLength = length * tailLength / (headLength + tailLength);
						}
						else
						{
							// With fewer than two points there is no geometry, so the midpoint
							// lies between the end points and the length is halved.
							midX = (endX - startX) * 0.5 + startX;
							midY = (endY - startY) * 0.5 + startY;
							firstLength = secondLength = length / 2d;
							restPoints = null;
							pointCount = 0;
						}
						// Nothing is created when the midpoint lies outside bounds.
						if (bounds.Contains(midX, midY))
						{
							int midNode = AddNodeAtPoint(midX, midY);
							AddLinkSegment(fromNode, midNode, state, roadType, firstLength, speed, name, 0, 0, null, storeGeometry, ref created);
							AddLinkSegment(midNode, toNode, state, roadType, secondLength, speed, name, 0, pointCount, restPoints, storeGeometry, ref created);
						}
					}
				}
				else
				{
					AddLinkSegment(fromNode, toNode, state, roadType, length, speed, name, 0, pointCount, points, storeGeometry, ref created);
				}
				// Returns 0 when nothing was created: identical geometry was merged or ignored, or
				// a new node would have fallen outside bounds.
				return created;
			}
			finally
			{
				rwLock.ExitWriteLock();
			}
		}

		/// <summary>
		/// Moves whichever end of the link sits at oldNode over to newNode. Returns false, and
		/// changes nothing, when newNode already has a link to either the link's other end or to
		/// oldNode.
		/// </summary>
		public bool RelinkLink(int linkId, int oldNode, int newNode)
		{
			rwLock.EnterWriteLock(false);
			try
			{
				CheckLinkIndex(linkId);
				// If FromNode is not oldNode, the start is taken as the other end. The branch
				// below still throws when oldNode is neither end.
				int otherNode = Links[linkId].FromNode == oldNode ? Links[linkId].ToNode : Links[linkId].FromNode;
				int toOther = FindLinkBetween(newNode, otherNode);
				int toOld = FindLinkBetween(newNode, oldNode);
				if (toOther == -1 && toOld == -1)
				{
					if (Links[linkId].FromNode == oldNode)
					{
						SetStartNode(linkId, newNode);
					}
					else if (Links[linkId].ToNode == oldNode)
					{
						SetEndNode(linkId, newNode);
					}
					else
					{
						throw new InvalidArgumentRouteException(StringTable.CachedString658() + oldNode);
					}
					return true;
				}
				return false;
			}
			finally
			{
				rwLock.ExitWriteLock();
			}
		}

		public int AddNode()
		{
			rwLock.EnterWriteLock(false);
			int nodeId;
			try
			{
				// Reserves the id before the log entry and before EnsureNodeCapacity, so both see
				// the new index.
				nodeId = NodeCount++;
				if (isLogging)
				{
					RecordChange(MethodBase.GetCurrentMethod().Name, new object[0], StringTable.CachedString659(), new object[] { nodeId });
				}
				EnsureNodeCapacity(nodeId, false);
				SetNodeState(nodeId, NodeState.Open);
				// Row, Column, Section and Index are the four inline link slots that AttachLink
				// fills. Setting them to -1 marks them as empty.
				Nodes[nodeId].Row = -1;
				Nodes[nodeId].Column = -1;
				Nodes[nodeId].Section = -1;
				Nodes[nodeId].Index = -1;
			}
			finally
			{
				rwLock.ExitWriteLock();
			}
			return nodeId;
		}

		public int AddNodeAt(double weight)
		{
			rwLock.EnterWriteLock(false);
			try
			{
				int nodeId = AddNode();
				SetNodeWeight(nodeId, weight);
				return nodeId;
			}
			finally
			{
				rwLock.ExitWriteLock();
			}
		}

		public int AddNodeWithState(NodeState state)
		{
			rwLock.EnterWriteLock(false);
			try
			{
				int nodeId = AddNode();
				SetNodeState(nodeId, state);
				return nodeId;
			}
			finally
			{
				rwLock.ExitWriteLock();
			}
		}

		public int AddNodeAtPoint(double x, double y)
		{
			rwLock.EnterWriteLock(false);
			try
			{
				int nodeId = AddNode();
				SetNodeCoordinates(nodeId, x, y);
				return nodeId;
			}
			finally
			{
				rwLock.ExitWriteLock();
			}
		}

		public int AddNodeWithPositionState(double weight, double x, double y, NodeState state)
		{
			rwLock.EnterWriteLock(false);
			try
			{
				int nodeId = AddNode();
				SetNodeCoordinates(nodeId, x, y);
				SetNodeWeight(nodeId, weight);
				SetNodeState(nodeId, state);
				return nodeId;
			}
			finally
			{
				rwLock.ExitWriteLock();
			}
		}

		public int AddNodeWithPosition(double weight, double x, double y)
		{
			rwLock.EnterWriteLock(false);
			try
			{
				int nodeId = AddNode();
				SetNodeCoordinates(nodeId, x, y);
				SetNodeWeight(nodeId, weight);
				return nodeId;
			}
			finally
			{
				rwLock.ExitWriteLock();
			}
		}

		/// <summary>
		/// Bulk-adds open nodes at the given coordinates. It writes the arrays directly instead of
		/// going through AddNode.
		/// </summary>
		public void AddNodes(double[] xs, double[] ys)
		{
			rwLock.EnterWriteLock(false);
			try
			{
				// Refused while logging is on, because this path writes no change records.
				if (isLogging)
				{
					throw new NotSupportedException(StringTable.CachedString660());
				}
				// Null arrays, empty arrays and arrays of different lengths all raise the same
				// exception.
				if (xs == null || ys == null || xs.Length == 0 || xs.Length != ys.Length)
				{
					throw new ArgumentNullRouteException(StringTable.CachedString661());
				}
				int first = NodeCount;
				EnsureNodeCapacity(NodeCount + xs.Length, true);
				if (NodeX == null)
				{
					NodeX = new double[NodeCapacity];
				}
				if (NodeY == null)
				{
					NodeY = new double[NodeCapacity];
				}
				for (int i = 0; i < xs.Length; i++)
				{
					// NodeCount grows by one for each node, so it always equals the number of
					// nodes written so far.
					Nodes[first + i].NodeStatus = NodeState.Open;
					NodeX[first + i] = xs[i];
					NodeY[first + i] = ys[i];
					NodeCount++;
				}
				// Replaces bounds with a new Bounds over the same extents, built after the new
				// nodes exist.
				if (bounds != null)
				{
					bounds = new Bounds(this, calculator, bounds.MinX, bounds.MinY, bounds.MaxX, bounds.MaxY);
				}
			}
			finally
			{
				rwLock.ExitWriteLock();
			}
		}

		/// <summary>
		/// Marks the link as deleted, then removes it from its start node's list. Its field values
		/// remain in place.
		/// </summary>
		public void OpenLink(int linkId)
		{
			rwLock.EnterWriteLock(false);
			try
			{
				SetLinkState(linkId, LinkState.Deleted);
				RemoveLinkFromNode(linkId, Links[linkId].FromNode, true);
			}
			finally
			{
				rwLock.ExitWriteLock();
			}
		}

		public void RemoveLinkBetween(int fromNode, int toNode)
		{
			rwLock.EnterWriteLock(false);
			try
			{
				CheckNodeIndexes(fromNode, toNode);
				OpenLink(FindLinkBetween(fromNode, toNode));
			}
			finally
			{
				rwLock.ExitWriteLock();
			}
		}

		public void ClearNodeLinksByIndex(int nodeId)
		{
			rwLock.EnterWriteLock(false);
			try
			{
				CheckNodeIndex(nodeId);
				// The loop always takes slot 0, so it ends only because each OpenLink lowers the
				// node's link count.
				while (GetNodeLinkCount(nodeId) > 0)
				{
					OpenLink(GetNodeLinkId(nodeId, 0));
				}
			}
			finally
			{
				rwLock.ExitWriteLock();
			}
		}

		/// <summary>
		/// Only marks the node as deleted. Its links are left attached.
		/// </summary>
		public void RemoveNode(int nodeId)
		{
			rwLock.EnterWriteLock(false);
			try
			{
				CheckNodeIndex(nodeId);
				SetNodeState(nodeId, NodeState.Deleted);
			}
			finally
			{
				rwLock.ExitWriteLock();
			}
		}

		/// <summary>
		/// Adds linkId to the node's adjacency list and raises the node's degree, Marker. The first
		/// four ids go into the inline Row, Column, Section and Index fields. From the fifth link
		/// on, Index points to a block in AdjacencyPool that holds the fourth and all later ids,
		/// Marker - 3 entries in all. Unused pool slots always hold -1.
		/// </summary>
		private void AttachLink(int linkId, int nodeId)
		{
			rwLock.EnterWriteLock(false);
			try
			{
				CheckNodeAndLinkIndex(nodeId, linkId);
				// Refuses to add a link to a node whose degree has reached maxDegree, or to attach
				// a deleted link or a deleted node.
				if (Nodes[nodeId].Marker >= maxDegree)
				{
					throw new InvalidOperationRouteException(StringTable.CachedString662() + nodeId + StringTable.CachedString663());
				}
				if (Links[linkId].LinkStatus == LinkState.Deleted)
				{
					throw new InvalidOperationRouteException(StringTable.CachedString664() + linkId);
				}
				if (Nodes[nodeId].NodeStatus == NodeState.Deleted)
				{
					throw new InvalidOperationRouteException(StringTable.CachedString665() + nodeId);
				}
				byte degree = Nodes[nodeId].Marker;
				switch (degree)
				{
					case 0:
						Nodes[nodeId].Row = linkId;
						break;
					case 1:
						Nodes[nodeId].Column = linkId;
						break;
					case 2:
						Nodes[nodeId].Section = linkId;
						break;
					case 3:
						Nodes[nodeId].Index = linkId;
						break;
					default:
						// Grows the pool when fewer than Marker slots remain past
						// adjacencyPoolLength. The new tail is filled with -1, so those slots read
						// as free.
						if (AdjacencyPool.Length <= adjacencyPoolLength + Nodes[nodeId].Marker)
						{
							ResizeArray(ref AdjacencyPool, GetGrowthSize(AdjacencyPool.Length));
							for (int i = adjacencyPoolLength; i < AdjacencyPool.Length; i++)
							{
								AdjacencyPool[i] = -1;
							}
						}
						// The fifth link moves the fourth id out of Index into a new pool block
						// and appends the new id. Example: with Index holding link 9 and 20 slots
						// used, pool[20] becomes 9, Index becomes 20, pool[21] becomes the new id,
						// and 22 slots are used.
						if (Nodes[nodeId].Marker == 4)
						{
							AdjacencyPool[adjacencyPoolLength] = Nodes[nodeId].Index;
							Nodes[nodeId].Index = adjacencyPoolLength++;
							AdjacencyPool[adjacencyPoolLength++] = linkId;
						}
						else
						{
							int oldStart = Nodes[nodeId].Index;
							// If the slot right after the node's block belongs to another block,
							// the whole block is copied to the end of the pool and its old slots
							// are reset to -1.
							if (AdjacencyPool[Nodes[nodeId].Index + Nodes[nodeId].Marker - 3] != -1)
							{
								Nodes[nodeId].Index = adjacencyPoolLength;
								for (int i = 0; i < Nodes[nodeId].Marker - 3; i++)
								{
									AdjacencyPool[adjacencyPoolLength++] = AdjacencyPool[oldStart + i];
									AdjacencyPool[oldStart + i] = -1;
								}
								AdjacencyPool[adjacencyPoolLength++] = linkId;
							}
							else
							{
								// The slot is free, so the block grows in place.
								// adjacencyPoolLength advances only when the block ends at the
								// used end of the pool. Example: a block at 20 with Marker 5
								// writes slot 22 and raises a used count of 22 to 23.
								AdjacencyPool[Nodes[nodeId].Index + Nodes[nodeId].Marker - 3] = linkId;
								if (adjacencyPoolLength == Nodes[nodeId].Index + Nodes[nodeId].Marker - 3)
								{
									adjacencyPoolLength++;
								}
							}
						}
						break;
				}
				Nodes[nodeId].Marker++;
			}
			finally
			{
				rwLock.ExitWriteLock();
			}
		}
	}
}
