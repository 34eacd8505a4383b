/*
 * Represents one stop of a route: a node index on a road graph plus a kind, labels, time window,
 * planned time, service duration and restrictions. The kind gates the setters. Only Scheduled or
 * Timed stops take a time window or service time, only Waypoint or Start stops a planned time, and
 * only Scheduled stops non-zero restrictions. A NodeSnapshot of the node is refreshed when a graph
 * is present and the node changes, and XML serialization writes it as Node. CopyFrom and Clone
 * copy stops, and the static Create methods build stop arrays from node lists.
 */
using System;
using System.Xml.Serialization;
using System.ComponentModel;
using RenroRo.Shared;
using RenroRo.Network;
using App.Routing;
using Resources;
namespace Routing
{

	internal class RouteStop
	{
		/// <summary>
		/// Several names share a value: Destination and Position equal Scheduled, Stand equals
		/// Timed, and Fixed equals Viapoint. Every kind check written against Scheduled, Timed or
		/// Viapoint therefore also covers its aliases, and ToString cannot tell them apart.
		/// </summary>
		public enum StopKind
		{
			Waypoint,
			Viapoint,
			Timed,
			Scheduled,
			// First and last stop of a route or tour.
			Start,
			End,
			// A fleet stop carries a time window, service time and load, as Scheduled does.
			Destination = Scheduled,
			Position = Scheduled,
			// RouteChain marks section ends Stand in its reference modes, where their time windows
			// count, and Fixed in its Start and End modes.
			Stand = Timed,
			Fixed = Viapoint
		}

		/// <summary>
		/// Serializable copy of a node's state, weight and coordinates, so a stop can be put back
		/// on a graph through a nearest-node lookup.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public class NodeSnapshot
		{
			private NodeState state;

			private double offset;

			private double x;

			private double y;

			public NodeState State
			{
				get
				{
					return state;
				}
				set
				{
					state = value;
				}
			}

			public double Weight
			{
				get
				{
					return offset;
				}
				set
				{
					offset = value;
				}
			}

			public double X
			{
				get
				{
					return x;
				}
				set
				{
					x = value;
				}
			}

			public double Y
			{
				get
				{
					return y;
				}
				set
				{
					y = value;
				}
			}

			public NodeSnapshot()
			{
			}

			public NodeSnapshot(NetworkNode node)
			{
				// With no node or no graph, the snapshot keeps its zero defaults.
				if (node != null && node.Graph != null)
				{
					State = node.State;
					Weight = node.Weight;
					X = node.X;
					Y = node.Y;
				}
			}

			/// <summary>
			/// Gets a node from graph.Bounds.FindNearestNode at the stored coordinates and reapplies the saved
			/// state and weight. A null graph throws.
			/// </summary>
			public NetworkNode ToRouteNode(RoadGraph graph)
			{
				NetworkNode node = graph.Bounds.FindNearestNode(X, Y, true);
				// State and weight are written onto whichever node the lookup returned.
				node.State = State;
				node.Weight = Weight;
				return node;
			}
		}

		private RoadGraph graph;

		private StopKind kind;

		private int nodeIndex;

		private int priority;

		private int group;

		private int marker;

		private int sequence;

		private string label;

		private string code;

		private string reference;

		private object userData;

		private DateTime timeWindowStart;

		private DateTime timeWindowEnd;

		private DateTime plannedTime;

		private TimeSpan serviceDuration;

		private ScanMode category;

		private RouteCandidate restrictions;

		private RouteStop[] linkedStops;

		private bool locked;

		private NodeSnapshot snapshot;

		public RouteStop()
		{
			// Zero ticks mean unset: HasTimeWindow, HasServiceTime and CopyFrom treat only
			// positive ticks as a value.
			timeWindowStart = new DateTime(0L);
			timeWindowEnd = new DateTime(0L);
			plannedTime = new DateTime(0L);
			serviceDuration = new TimeSpan(0L);
			category = ScanMode.Perfect;
			locked = false;
			// Runs before a chained constructor assigns kind, so kind is still Waypoint (value 0)
			// when SetRestrictions checks it.
			SetRestrictions(new RouteCandidate());
		}

		public RouteStop(RoadGraph graph, int nodeIndex, StopKind kind) : this()
		{
			this.graph = graph;
			this.nodeIndex = nodeIndex;
			this.kind = kind;
			// The snapshot is taken only with a graph; with a null graph it stays null.
			if (graph != null)
			{
				Snapshot = new NodeSnapshot(Node);
			}
		}

		/// <summary>
		/// node.Index is read before any other work, so a null node throws NullReferenceException.
		/// </summary>
		public RouteStop(RoadGraph graph, NetworkNode node, StopKind kind) : this(graph, node.Index, kind)
		{
		}

		public RouteStop(RoadGraph graph, int nodeIndex, StopKind kind, RouteCandidate restrictions) : this(graph, nodeIndex, kind)
		{
			// Applied after kind is set, so a non-Scheduled kind with non-zero Distance, Weight or
			// Order throws here.
			SetRestrictions(restrictions);
		}

		public RouteStop(RoadGraph graph, NetworkNode node, StopKind kind, RouteCandidate restrictions) : this(graph, node, kind)
		{
			SetRestrictions(restrictions);
		}

		public RouteStop(RoadGraph graph, int nodeIndex, StopKind kind, string label, string code) : this(graph, nodeIndex, kind)
		{
			this.label = label;
			this.code = code;
		}

		public RouteStop(RoadGraph graph, NetworkNode node, StopKind kind, string label, string code) : this(graph, node.Index, kind, label, code)
		{
		}

		public RouteStop(RoadGraph graph, NetworkNode node, StopKind kind, string label, string code, object userData) : this(graph, node, kind, label, code)
		{
			this.userData = userData;
		}

		public RouteStop(RoadGraph graph, int nodeIndex, StopKind kind, string label, string code, object userData) : this(graph, nodeIndex, kind, label, code)
		{
			this.userData = userData;
		}

		/// <summary>
		/// Kind is forced to Scheduled, and the window and service time are assigned to the fields
		/// directly without the setters' kind checks.
		/// </summary>
		public RouteStop(RoadGraph graph, int nodeIndex, RouteCandidate restrictions, TimeSpan serviceDuration, DateTime timeWindowStart, DateTime timeWindowEnd) : this(graph, nodeIndex, StopKind.Scheduled)
		{
			SetRestrictions(restrictions);
			this.serviceDuration = serviceDuration;
			this.timeWindowStart = timeWindowStart;
			this.timeWindowEnd = timeWindowEnd;
		}

		public RouteStop(RoadGraph graph, NetworkNode node, RouteCandidate restrictions, TimeSpan serviceDuration, DateTime timeWindowStart, DateTime timeWindowEnd) : this(graph, node.Index, restrictions, serviceDuration, timeWindowStart, timeWindowEnd)
		{
		}

		/// <summary>
		/// Optional fields (code, label, times, service duration, user data) are taken only when
		/// set in other, so this stop keeps its own values otherwise. Node, graph, kind and the
		/// remaining scalars are always overwritten, and the snapshot is not copied.
		/// </summary>
		public void CopyFrom(RouteStop other)
		{
			if (other.code != null)
			{
				code = other.code;
			}
			if (other.label != null)
			{
				label = other.label;
			}
			if (other.timeWindowStart.Ticks > 0)
			{
				timeWindowStart = other.timeWindowStart;
			}
			if (other.timeWindowEnd.Ticks > 0)
			{
				timeWindowEnd = other.timeWindowEnd;
			}
			if (other.plannedTime.Ticks > 0)
			{
				plannedTime = other.plannedTime;
			}
			if (other.serviceDuration.Ticks > 0)
			{
				serviceDuration = other.serviceDuration;
			}
			if (other.userData != null)
			{
				userData = other.userData;
			}
			nodeIndex = other.nodeIndex;
			graph = other.graph;
			kind = other.kind;
			priority = other.priority;
			marker = other.marker;
			category = other.category;
			group = other.group;
			sequence = other.sequence;
			locked = other.locked;
			// Linked stops get a new array holding the same stop objects; when other has none,
			// this stop keeps its own.
			if (other.linkedStops != null && other.linkedStops.Length != 0)
			{
				linkedStops = new RouteStop[other.linkedStops.Length];
				for (int i = 0; i < linkedStops.Length; i++)
				{
					linkedStops[i] = other.linkedStops[i];
				}
			}
			if (other.restrictions != null)
			{
				// Restrictions are duplicated rather than shared; a null in other leaves this
				// stop's own restrictions.
				restrictions = other.restrictions.Duplicate();
			}
			reference = other.reference;
		}

		public RouteStop Clone()
		{
			// The constructor builds the snapshot from graph and node, since CopyFrom leaves it
			// alone.
			RouteStop copy = new RouteStop(graph, nodeIndex, kind);
			copy.CopyFrom(this);
			return copy;
		}

		public static RouteStop[] CreateFromIndices(RoadGraph graph, int[] nodeIndices, StopKind kind)
		{
			return CreateFromIndicesWithLabels(graph, nodeIndices, kind, null, null);
		}

		public static RouteStop[] CreateFromNodes(RoadGraph graph, NetworkNode[] nodes, StopKind kind)
		{
			return CreateFromNodesWithLabels(graph, nodes, kind, null, null);
		}

		public static RouteStop[] CreateFromIndicesWithLabels(RoadGraph graph, int[] nodeIndices, StopKind kind, string label, string code)
		{
			RouteStop[] stops = new RouteStop[nodeIndices.Length];
			for (int j = 0; j < nodeIndices.Length; j++)
			{
				stops[j] = new RouteStop(graph, nodeIndices[j], kind, label, code);
			}
			return stops;
		}

		/// <summary>
		/// Every inner array shares the same label and code, and a null outer or inner array throws
		/// on Length.
		/// </summary>
		public static RouteStop[][] CreateJaggedFromIndices(RoadGraph graph, int[][] nodeIndices, StopKind kind, string label, string code)
		{
			RouteStop[][] stops = new RouteStop[nodeIndices.Length][];
			for (int j = 0; j < nodeIndices.Length; j++)
			{
				stops[j] = CreateFromIndicesWithLabels(graph, nodeIndices[j], kind, label, code);
			}
			return stops;
		}

		public static RouteStop[] CreateFromNodesWithLabels(RoadGraph graph, NetworkNode[] nodes, StopKind kind, string label, string code)
		{
			RouteStop[] stops = new RouteStop[nodes.Length];
			for (int j = 0; j < nodes.Length; j++)
			{
				stops[j] = new RouteStop(graph, nodes[j].Index, kind, label, code);
			}
			return stops;
		}

		public static RouteStop[][] CreateJaggedFromNodes(RoadGraph graph, NetworkNode[][] nodes, StopKind kind, string label, string code)
		{
			RouteStop[][] stops = new RouteStop[nodes.Length][];
			for (int j = 0; j < nodes.Length; j++)
			{
				stops[j] = CreateFromNodesWithLabels(graph, nodes[j], kind, label, code);
			}
			return stops;
		}

		[XmlIgnore]
		public RoadGraph Route
		{
			get
			{
				return graph;
			}
			// Replacing the graph does not refresh Snapshot; only changes to the node do.
			set
			{
				graph = value;
			}
		}

		public StopKind GetKind()
		{
			return kind;
		}

		/// <summary>
		/// Changing the kind does not recheck an existing time window, service time, planned time
		/// or restrictions.
		/// </summary>
		public void SetKind(StopKind value)
		{
			kind = value;
		}

		[XmlIgnore]
		public int NodeIndex
		{
			get
			{
				return nodeIndex;
			}
			set
			{
				nodeIndex = value;
				if (graph != null)
				{
					Snapshot = new NodeSnapshot(Node);
				}
			}
		}

		[XmlIgnore]
		public NetworkNode Node
		{
			get
			{
				// Each read calls NetworkNode.Create with the current graph and index, and GetX
				// and GetY go through it.
				return NetworkNode.Create(graph, nodeIndex);
			}
			set
			{
				nodeIndex = value.Index;
				if (graph != null)
				{
					Snapshot = new NodeSnapshot(Node);
				}
			}
		}

		public double GetX()
		{
			return Node.X;
		}

		public double GetY()
		{
			return Node.Y;
		}

		public string GetLabel()
		{
			return label;
		}

		public void SetLabel(string value)
		{
			label = value;
		}

		public string GetCode()
		{
			return code;
		}

		public void SetCode(string value)
		{
			code = value;
		}

		public int GetPriority()
		{
			return priority;
		}

		public void SetPriority(int value)
		{
			priority = value;
		}

		public ScanMode GetCategory()
		{
			return category;
		}

		public void SetCategory(ScanMode value)
		{
			category = value;
		}

		public int GetSequence()
		{
			return sequence;
		}

		public void SetSequence(int value)
		{
			sequence = value;
		}

		[XmlIgnore]
		public object UserData
		{
			get
			{
				return userData;
			}
			set
			{
				userData = value;
			}
		}

		[XmlIgnore]
		public bool HasTimeWindow
		{
			// True when either bound has positive ticks, for example an end time alone with a zero
			// start.
			get
			{
				if (timeWindowStart.Ticks <= 0)
				{
					return timeWindowEnd.Ticks > 0;
				}
				return true;
			}
		}

		[XmlIgnore]
		public bool HasServiceTime
		{
			get
			{
				return serviceDuration.Ticks > 0;
			}
		}

		public DateTime GetTimeWindowEnd()
		{
			return timeWindowEnd;
		}

		public void SetTimeWindowEnd(DateTime value)
		{
			// Only Scheduled or Timed stops and their aliases may hold a non-zero value, and zero
			// is always accepted to clear it. Set the kind first, as the same rule applies to
			// ServiceDuration.
			if (kind != StopKind.Scheduled && kind != StopKind.Timed && value.Ticks != 0)
			{
				throw new RenroRo.Shared.InvalidArgumentRouteException(StringTable.GetString252());
			}
			timeWindowEnd = value;
		}

		public DateTime GetTimeWindowStart()
		{
			return timeWindowStart;
		}

		public void SetTimeWindowStart(DateTime value)
		{
			if (kind != StopKind.Scheduled && kind != StopKind.Timed && value.Ticks != 0)
			{
				throw new RenroRo.Shared.InvalidArgumentRouteException(StringTable.GetString252());
			}
			timeWindowStart = value;
		}

		public DateTime GetPlannedTime()
		{
			return plannedTime;
		}

		/// <summary>
		/// Only Waypoint and Start stops may carry a planned time; a route's departure is read from
		/// its Start stop. Zero is always accepted.
		/// </summary>
		public void SetPlannedTime(DateTime value)
		{
			if (kind != StopKind.Waypoint && kind != StopKind.Start && value.Ticks != 0)
			{
				throw new RenroRo.Shared.InvalidArgumentRouteException(StringTable.GetString253());
			}
			plannedTime = value;
		}

		[XmlIgnore]
		public TimeSpan ServiceDuration
		{
			get
			{
				return serviceDuration;
			}
			set
			{
				if (kind != StopKind.Scheduled && kind != StopKind.Timed && value.Ticks != 0)
				{
					throw new RenroRo.Shared.InvalidArgumentRouteException(StringTable.GetString254());
				}
				serviceDuration = value;
			}
		}

		[XmlElement(ElementName = "ServiceTime")]
		public double ServiceTime
		{
			get
			{
				// XML form in seconds, rounded to four places in both directions: 90.123456 is
				// stored as 90.1235 seconds. The setter applies the ServiceDuration kind check.
				return Math.Round(ServiceDuration.TotalSeconds, 4);
			}
			set
			{
				ServiceDuration = TimeSpan.FromSeconds(Math.Round(value, 4));
			}
		}

		[XmlElement(ElementName = "Node")]
		[EditorBrowsable(EditorBrowsableState.Never)]
		public NodeSnapshot Snapshot
		{
			get
			{
				return snapshot;
			}
			set
			{
				snapshot = value;
			}
		}

		public RouteCandidate GetRestrictions()
		{
			return restrictions;
		}

		public void SetRestrictions(RouteCandidate value)
		{
			// Only a Scheduled stop may carry non-zero Distance, Weight or Order; null or all-zero
			// restrictions are accepted for every kind.
			if (kind != StopKind.Scheduled && value != null && (value.Distance != 0.0 || value.Weight != 0.0 || value.Order != 0))
			{
				throw new RenroRo.Shared.InvalidArgumentRouteException(StringTable.GetString255());
			}
			restrictions = value;
		}

		[XmlIgnore]
		internal int Group
		{
			get
			{
				return group;
			}
			set
			{
				group = value;
			}
		}

		public bool GetLocked()
		{
			return locked;
		}

		public void SetLocked(bool value)
		{
			locked = value;
		}

		public override string ToString()
		{
			// Label, category and marker are appended only when set: a non-null label, a category
			// other than Perfect, or a non-zero marker.
			return StringTable.GetString256() + nodeIndex + StringTable.GetString257() + kind.ToString() + ((label == null) ? StringTable.GetString113() : (StringTable.GetString258() + label)) + ((category != ScanMode.Perfect) ? (StringTable.GetString259() + category.ToString()) : StringTable.GetString113()) + ((marker != 0) ? (StringTable.GetString260() + marker) : StringTable.GetString113());
		}
	}
}
