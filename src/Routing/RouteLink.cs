using System;

using App.Routing;
using Resources;
using RenroRo.Network;
using RenroRo.Shared;

namespace Routing
{
    /// <summary>
    /// This class represents a reference to a link of a map.
    /// </summary>
    internal sealed class RouteLink : IEquatable<RouteLink>
    {
        /// <summary>
        /// The internal ID of the link
        /// </summary>
        private int id;

        /// <summary>
        /// The parent map of the link
        /// </summary>
        private RoadGraph network;

        /// <summary>
        /// Creates an instance. Use this constructor to add a new link.
        /// </summary>
        /// <param name="map">The parent map of the link.</param>
        public RouteLink(RoadGraph map, NetworkNode startNode, NetworkNode endNode, double length)
        {
            network = map;
            // AddLink's return value becomes this handle's id.
            id = network.AddLink(startNode.Index, endNode.Index, length);
        }

        /// <summary>
        /// Creates an instance. Use this constructor to add a new link.
        /// </summary>
        /// <param name="map">The parent map of the link.</param>
        public RouteLink(RoadGraph map, NetworkNode startNode, NetworkNode endNode, double length, string name)
        {
            network = map;
            // This overload passes default(LinkState) as the state.
            id = network.AddRoadNamed(startNode.Index, endNode.Index, name, length, default(LinkState));
        }

        /// <summary>
        /// Creates an instance. Use this constructor to add a new link.
        /// </summary>
        /// <param name="map">The parent map of the link.</param>
        public RouteLink(RoadGraph map, NetworkNode startNode, NetworkNode endNode, double length, string name, LinkState state)
        {
            network = map;
            id = network.AddRoadNamed(startNode.Index, endNode.Index, name, length, state);
        }

        /// <summary>
        /// Used by FromId to wrap an existing id without adding a link. An instance holds only the
        /// graph and the id; every getter and setter goes to the graph on each call.
        /// </summary>
        private RouteLink()
        {
        }

        /// <summary>
        /// Retrieves an instance of an existing link. Use this constructor to
        /// load the properties of an existing link.
        /// </summary>
        /// <param name="map">The parent map of the link.</param>
        /// <param name="id">Internal ID of the link</param>
        public static RouteLink FromId(RoadGraph map, int id)
        {
            // Out-of-range ids give null rather than an exception. FromNodes and FromNodeIds pass
            // FindLinkBetween's result through this check, so they return null for any result
            // outside 0 to LinkCount2 - 1.
            if (id < 0 || id >= map.LinkCount2)
            {
                return null;
            }
            RouteLink link = new RouteLink();
            link.network = map;
            link.id = id;
            return link;
        }

        public static RouteLink FromNodes(RoadGraph map, NetworkNode startNode, NetworkNode endNode)
        {
            return FromNodeIds(map, startNode.Index, endNode.Index);
        }

        public static RouteLink FromNodeIds(RoadGraph map, int startNode, int endNode)
        {
            return FromId(map, map.FindLinkBetween(startNode, endNode));
        }

        /// <summary>
        /// The line segments of the road.
        /// </summary>
        public RouteShape Shape()
        {
            return RouteShape.FromLink(this);
        }

        /// <summary>
        /// The line segments of the road, oriented from the first node to the second node.
        /// </summary>
        public RouteShape ShapeBetween(NetworkNode first, NetworkNode second)
        {
            return this.ShapeBetween(first.Index, second.Index);
        }

        /// <summary>
        /// The line segments of the road, oriented from the first node to the second node.
        /// </summary>
        public RouteShape ShapeBetween(int first, int second)
        {
            // Ends are compared in stored order first. A request in the opposite order gets a
            // reversed shape; any other pair of nodes gets null.
            if (first == this.network.GetStartNode(this.id) && second == this.network.GetEndNode(this.id))
            {
                return RouteShape.FromLink(this);
            }
            if (first == this.network.GetEndNode(this.id) && second == this.network.GetStartNode(this.id))
            {
                RouteShape shape = RouteShape.FromLink(this);
                // Reverse reorders only the shape's array; SetLinkShape is not called.
                shape.Reverse();
                return shape;
            }
            return null;
        }

        /// <summary>
        /// Remove a link from the map
        /// </summary>
        public void Remove()
        {
            network.OpenLink(this.id);
        }

        /// <summary>
        /// Splits the link at the given length and returns the node placed there.
        /// </summary>
        /// <param name="length">Length along the link.</param>
        public NetworkNode NodeAt(double length)
        {
            // This changes the graph: the link is split, and the node created at the split point
            // is returned.
            return NetworkNode.Create(network, network.SplitLink(id, length));
        }

        /// <summary>
        /// Reference Node ID
        /// </summary>
        public NetworkNode StartNode
        {
            get { return NetworkNode.Create(network, network.GetStartNode(id)); }
            set { network.SetStartNode(id, value.Index); }
        }

        /// <summary>
        /// Second Node ID
        /// </summary>
        public NetworkNode EndNode
        {
            get { return NetworkNode.Create(network, network.GetEndNode(id)); }
            set { network.SetEndNode(id, value.Index); }
        }

        public int LinkId()
        {
            return id;
        }

        /// <summary>
        /// Parent map
        /// </summary>
        public RoadGraph Network()
        {
            return network;
        }

        /// <summary>
        /// State of the road
        /// </summary>
        public LinkState State()
        {
            return network.GetLinkState(id);
        }

        public void State(LinkState value)
        {
            network.SetLinkState(id, value);
        }

        /// <summary>
        /// Time spent to pass through the road (Only for routes).
        /// This time could be represented in seconds or kilometers.
        /// </summary>
        /// <remarks>
        /// This class does not have any calculated value.
        /// The algorithm fo the route is responsible to calculate this value based on
        /// DataID and the base road type attributes. Each algorithm has it's own way
        /// to manage this property.
        /// </remarks>
        public double Cost()
        {
            // Backed by the graph's link length; the setter below writes that same value.
            return network.GetLinkLength(id);
        }

        public void Cost(double value)
        {
            network.SetLinkLength(id, value);
        }

        public int Lanes()
        {
            // Backed by the graph's subnet value.
            return network.GetLinkSubnet(id);
        }

        public void Lanes(int value)
        {
            network.SetLinkSubnet(id, value);
        }

        /// <summary>
        /// Base road type
        /// </summary>
        public BaseRoadType RoadType()
        {
            return network.GetRoadType(id);
        }

        public void RoadType(BaseRoadType value)
        {
            network.SetRoadType(id, value);
        }

        /// <summary>
        /// Road name
        /// </summary>
        public string Name()
        {
            return network.GetName(id);
        }

        public void Name(string value)
        {
            network.SetName(id, value);
        }

        /// <summary>
        /// Road average speed (used to calculate the fastest route).
        /// </summary>
        public ushort Weight
        {
            // Backed by the graph's speed limit.
            get { return network.GetSpeedLimit(id); }
            set { network.SetSpeedLimit(id, value); }
        }

        /// <summary>
        /// The physical distance between the reference node and the second node.
        /// </summary>
        public double Length()
        {
            // Backed by the graph's link length, the value passed to the constructor. There is no setter.
            return network.GetLinkLength(id);
        }

        /// <summary>
        /// External data link
        /// </summary>
        public object Tag()
        {
            return network.GetValue(id);
        }

        public void Tag(object value)
        {
            network.SetValue(id, value);
        }

        /// <summary>
        /// Determines the coordinates of a point on the Link.
        /// </summary>
        /// <param name="length">Length along the link, starting from the reference node.</param>
        public PointD PointAt(double length)
        {
            int segment;
            double x, y;
            // The segment index is discarded; only the coordinates are returned.
            network.FindPointOnLink(id, length, out segment, out x, out y);
            return new PointD(x, y);
        }

        /// <summary>
        /// The distance to a point calculated by the provided coordinates.
        /// </summary>
        /// <param name="shapeIndex">index of the segment of the shape to calculate</param>
        /// <param name="x">X coordinate to a given point</param>
        /// <param name="y">Y coordinate to a given point</param>
        public double Measure(int shapeIndex, double x, double y)
        {
            return network.ComputeShareAtNode(id, shapeIndex, x, y);
        }

        public bool Equals(RouteLink other)
        {
            // Requires the same graph instance and the same id. A null argument gives false.
            return (object) other != null && (object) network == (object) other.network && id == other.id;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as RouteLink);
        }

        public override int GetHashCode()
        {
            // Uses the id only, which stays consistent with Equals because equal links share their
            // id.
            return id;
        }

        public override string ToString()
        {
            // Builds two node handles and reads the graph on every call.
            return StringTable.GetString3() + id + StringTable.GetString4() + StartNode.Index.ToString() + StringTable.GetString5() + EndNode.Index.ToString() + StringTable.GetString6() + Cost().ToString() + StringTable.GetString7() + State().ToString();
        }

        public static bool operator == (RouteLink l1, RouteLink l2)
        {
            // Cast to object so the null tests don't call this operator again.
            object left = l1;
            object right = l2;
            if (left == null && right == null)
            {
                return true;
            }
            if (left == null != (right == null))
            {
                return false;
            }
            // Unlike Equals, only ids are compared, so handles from two different graphs with the
            // same id are ==.
            return l1.id == l2.id;
        }

        public static bool operator != (RouteLink l1, RouteLink l2)
        {
            object left = l1;
            object right = l2;
            if (left == null && right == null)
            {
                return false;
            }
            if (left == null != (right == null))
            {
                return true;
            }
            // Mirrors ==: compares ids only.
            return l1.id != l2.id;
        }
    }
}
