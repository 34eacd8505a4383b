/*
 * Wraps a node index and its graph as a handle. Every property and link call reads or writes the
 * graph's tables for that index, so the handle holds no node data of its own. Public constructors
 * append a new node to the graph and then set its weight, coordinates or state, while Create wraps
 * an index that already exists. Link helpers turn graph link ids into RouteLink objects and take
 * lengths from the graph's distance grid when none is given. Equality is by index.
 */
using System;
using System.Xml.Serialization;
using App.Routing;
using RenroRo.Shared;
using RenroRo.Network;

namespace Routing
{
	#region Node

	internal sealed class NetworkNode : IEquatable<NetworkNode>
	{
		private RoadGraph graph;
		private int index;

		public NetworkNode( RoadGraph graph )
		{
			if ( graph == null )
			{
				throw new ArgumentNullRouteException( Resources.StringTable.GetString50() );
			}

			this.graph = graph;
			// Every public constructor chains to here, so the node exists in the graph before any
			// weight, coordinates or state are written to its index.
			index = this.graph.AddNode();
		}

		public NetworkNode( RoadGraph graph, double weight )
			: this( graph )
		{
			this.graph.SetNodeWeight( index, weight );
		}

		public NetworkNode( RoadGraph graph, double x, double y )
			: this( graph )
		{
			this.graph.SetNodeCoordinates( index, x, y );
		}

		public NetworkNode( RoadGraph graph, double x, double y, NodeState state )
			: this( graph, x, y )
		{
			this.graph.SetNodeState( index, state );
		}

		/// <summary>
		/// Used only by Create, which sets the index and graph itself without adding a node.
		/// </summary>
		private NetworkNode()
		{
		}

		public static NetworkNode Create( RoadGraph graph, int nodeIndex )
		{
			// An out-of-range index gives null rather than throwing; GetNeighbor passes its result
			// through here.
			if ( nodeIndex < 0 || nodeIndex >= graph.NodeCount )
			{
				return null;
			}

			NetworkNode node = new NetworkNode();
			node.index = nodeIndex;
			node.graph = graph;
			return node;
		}

		public bool HasNeighbor( int neighborIndex )
		{
			// The graph reports -1 when no link joins the two nodes.
			return !(graph.FindLinkBetween( index, neighborIndex ) == -1);
		}

		public bool HasNeighbor( NetworkNode neighbor )
		{
			return this.HasNeighbor( neighbor.index );
		}

		public NodeState State
		{
			get
			{
				return graph.GetNodeState( index );
			}
			set
			{
				graph.SetNodeState( index, value );
			}
		}

		public LinkState GetLinkState( int neighborIndex )
		{
			return graph.GetLinkState( graph.FindLinkBetween( index, neighborIndex ) );
		}

		public RouteLink GetLink( int neighborIndex )
		{
			int linkId = graph.FindLinkBetween( index, neighborIndex );
			// The id goes to RouteLink.FromId even when it is -1; the neighbor indexer below
			// checks for -1 and returns null instead.
			return RouteLink.FromId( graph, linkId );
		}

		public LinkState GetLinkState( NetworkNode neighbor )
		{
			return GetLinkState( neighbor.Index );
		}

		public RouteLink GetLink( NetworkNode neighbor )
		{
			int linkId = graph.FindLinkBetween( index, neighbor.Index );
			return RouteLink.FromId( graph, linkId );
		}

		public NetworkNode GetNeighbor( int linkIndex )
		{
			return Create( graph, graph.GetLinkOtherNode( index, linkIndex ) );
		}

		public void Delete()
		{
			graph.RemoveNode( index );
		}

		public void Connect( int neighborIndex )
		{
			// The length is the route distance that the graph's distance grid computes between the
			// two nodes.
			graph.AddLink( index, neighborIndex, graph.DistanceGrid.GetRouteDistance( graph, index, neighborIndex ) );
		}

		public void Connect( NetworkNode neighbor )
		{
			this.Connect( neighbor.index );
		}

		public RouteLink AddLink( int neighborIndex, double length )
		{
			return RouteLink.FromId( graph, graph.AddLink( index, neighborIndex, length ) );
		}

		public RouteLink AddLink( NetworkNode neighbor, double length )
		{
			return this.AddLink( neighbor.index, length );
		}

		public RouteLink AddLink( NetworkNode neighbor, double length, ushort speed )
		{
			return this.AddLink( neighbor.index, length, speed );
		}

		public RouteLink AddLink( int neighborIndex, double length, ushort speed )
		{
			return RouteLink.FromId( graph, graph.AddLinkSpeed( index, neighborIndex, length, speed ) );
		}

		public RouteLink AddLink( int neighborIndex, double length, ushort speed, string name )
		{
			return RouteLink.FromId( graph, graph.AddLinkFull( index, neighborIndex, length, speed, name ) );
		}

		public RouteLink AddLink( NetworkNode neighbor, double length, LinkState state )
		{
			return this.AddLink( neighbor.index, length, state );
		}

		public RouteLink AddLink( int neighborIndex, double length, LinkState state )
		{
			return RouteLink.FromId( graph, graph.AddLinkWithState( index, neighborIndex, length, state ) );
		}

		public RouteLink AddLink( NetworkNode neighbor, string name, double length, LinkState state )
		{
			return RouteLink.FromId( graph, graph.AddRoadNamed( index, neighbor.index, name, length, state ) );
		}

		public RouteLink AddLink( int neighborIndex, string name, double length, LinkState state )
		{
			return RouteLink.FromId( graph, graph.AddRoadNamed( index, neighborIndex, name, length, state ) );
		}

		public RouteLink AddLinkWithShape( NetworkNode neighbor, PointD[] shape )
		{
			return this.AddLinkWithShape( neighbor.index, shape );
		}

		public RouteLink AddLinkWithShape( int neighborIndex, PointD[] shape )
		{
			// The points are the start node, then the shape points in order, then the neighbor's
			// coordinates: a 3-point shape gives 5 points, and a null shape gives just the two
			// ends. The length is measured along these points before the link is added and given
			// the shape.
			PointD[] points = new PointD[( shape == null ? 2 : shape.Length + 2 )];
			points[0].X = X;
			points[0].Y = Y;
			for ( int i = 0; i < (shape == null ? 0 : shape.Length); i++ )
			{
				points[i + 1] = shape[i];
			}
			double endX;
			double endY;
			graph.GetNodeCoordinates( neighborIndex, out endX, out endY );
			points[points.Length - 1].X = endX;
			points[points.Length - 1].Y = endY;

			double length = graph.DistanceGrid.GetPathLength( points );
			int linkId = graph.AddLink( index, neighborIndex, length );
			graph.SetLinkShape( linkId, points );
			return RouteLink.FromId( graph, linkId );
		}

		public void ClearLinks()
		{
			graph.ClearNodeLinksByIndex( index );
		}

		[XmlIgnore]public RoadGraph Graph
		{
			get
			{
				return graph;
			}
		}

		public RouteLink this[ int position ]
		{
			get
			{
				return RouteLink.FromId( graph, graph.GetNodeLinkId( index, position ) );
			}
		}

		public RouteLink this[ NetworkNode neighbor ]
		{
			get
			{
				int linkId = graph.FindLinkBetween( index, neighbor.Index );
				if ( linkId == -1 )
				{
					return null;
				}
				return RouteLink.FromId( graph, linkId );
			}
		}

		public RouteLink[] Links
		{
			get
			{
				// A node with no links gives null, not an empty array; NetworkGenerator checks for
				// this.
				if ( graph.GetNodeLinkCount( index ) == 0 )
				{
					return null;
				}
				RouteLink[] links = new RouteLink[graph.GetNodeLinkCount( index )];
				for ( int i = 0; i < graph.GetNodeLinkCount( index ); i++ )
				{
					links[i] = RouteLink.FromId( graph, graph.GetNodeLinkId( index, i ) );
				}
				return links;
			}
		}

		public RouteLink[] AllLinks
		{
			get
			{
				// Ids come from the graph's active-link list, and a null list passes through as
				// null.
				int[] linkIds = graph.GetActiveLinkIds( index );
				if ( linkIds == null )
				{
					return null;
				}
				RouteLink[] links = new RouteLink[linkIds.Length];
				for ( int i = 0; i < links.Length; i++ )
				{
					links[i] = RouteLink.FromId( graph, linkIds[i] );
				}
				return links;
			}
		}

		public int Index
		{
			get
			{
				return index;
			}
		}

		public int LinkCount
		{
			get
			{
				return graph.GetNodeLinkCount( index );
			}
		}

		public int Order
		{
			get
			{
				// Reads CountActiveLinks, whereas LinkCount reads GetNodeLinkCount.
				return graph.CountActiveLinks( index );
			}
		}

		public double Weight
		{
			get
			{
				return graph.GetNodeWeight( index );
			}
			set
			{
				graph.SetNodeWeight( index, value );
			}
		}

		public int Rank
		{
			get
			{
				// Rank reads and writes the graph's node flags for this index.
				return graph.GetNodeFlags( index );
			}
			set
			{
				graph.SetNodeFlags( index, value );
			}
		}

		public object Data
		{
			get
			{
				return graph.GetNodeTag( index );
			}
			set
			{
				graph.SetNodeTag( index, value );
			}
		}

		public double X
		{
			get
			{
				return graph.GetNodeX( index );
			}
			set
			{
				graph.SetNodeX( index, value );
			}
		}

		public double Y
		{
			get
			{
				return graph.GetNodeY( index );
			}
			set
			{
				graph.SetNodeY( index, value );
			}
		}

		public bool Equals( NetworkNode other )
		{
			// Also requires both handles to share the same graph object; Equals(object), ==, !=
			// and GetHashCode use the index alone.
			return other != null && ReferenceEquals( graph, other.graph ) && index == other.index;
		}

		public override bool Equals( object obj )
		{
			NetworkNode other = obj as NetworkNode;
			return other != null && index == other.index;
		}

		public override int GetHashCode()
		{
			return index;
		}

		public override string ToString()
		{
			return Resources.StringTable.GetString51() + index.ToString() + Resources.StringTable.GetString7() + State.ToString() + Resources.StringTable.GetString52() + X.ToString() + Resources.StringTable.GetString53() + Y.ToString();
		}

		public static bool operator ==( NetworkNode left, NetworkNode right )
		{
			// Casting to object makes the null checks reference comparisons; comparing the
			// NetworkNode values directly would call this operator again.
			object leftObject = left;
			object rightObject = right;
			if ( leftObject == null && rightObject == null )
			{
				return true;
			}
			if ( (leftObject == null) != (rightObject == null) )
			{
				return false;
			}
			return left.index == right.index;
		}

		public static bool operator !=( NetworkNode left, NetworkNode right )
		{
			object leftObject = left;
			object rightObject = right;
			if ( leftObject == null && rightObject == null )
			{
				return false;
			}
			if ( (leftObject == null) != (rightObject == null) )
			{
				return true;
			}
			return !(left.index == right.index);
		}
	}
	#endregion
}
