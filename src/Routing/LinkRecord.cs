using System.Linq;
using App.Routing;
using RenroRo.Network;

namespace Routing
{
    /// <summary>
    /// Being a struct, every assignment copies the record, so SetWeight and SetState change only
    /// the copy they are called on.
    /// </summary>
    internal struct LinkRecord
    {
        /// <summary>
        /// mgr is the road graph
        /// </summary>
        private RoadGraph mgr;
        /// <summary>
        /// link is the index of the link
        /// </summary>
        private int link;

        /// <summary>
        /// cost is the weight of the link
        /// </summary>
        private ushort cost;
        /// <summary>
        /// state is the state of the link
        /// </summary>
        private LinkState state;

        /// <summary>
        /// constructs the link record from its graph and its index
        /// </summary>
        /// <param name="_graph">is the graph</param>
        /// <param name="_link">is the link index</param>
        public LinkRecord(RoadGraph _graph, int _link)
        {
            mgr = _graph;
            link = _link;

            // The other constructors chain here and then overwrite one field, so the graph is
            // always queried, and a passed-in weight or state replaces what was read.
            state = _graph.GetLinkState(link);
            cost = _graph.GetSpeedLimit(link);
        }

        /// <summary>
        /// constructs the link record from its graph and link
        /// </summary>
        /// <param name="_graph">is the graph</param>
        /// <param name="_routeLink">is the link</param>
        public LinkRecord(RoadGraph _graph, RouteLink _routeLink) : this(_graph, _routeLink.LinkId())
        {
        }

        /// <summary>
        /// constructs the link record from its graph, link, and weight
        /// </summary>
        /// <param name="_graph">is the graph</param>
        /// <param name="_routeLink">is the link</param>
        /// <param name="_cost">is the weight</param>
        public LinkRecord(RoadGraph _graph, RouteLink _routeLink, ushort _cost) : this(_graph, _routeLink.LinkId())
        {
            cost = _cost;
        }

        /// <summary>
        /// constructs the link record from its graph, link index, and weight
        /// </summary>
        /// <param name="_graph">is the graph</param>
        /// <param name="_link">is the link index</param>
        /// <param name="_cost">is the weight</param>
        public LinkRecord(RoadGraph _graph, int _link, ushort _cost) : this(_graph, _link)
        {
            cost = _cost;
        }

        /// <summary>
        /// constructs the link record from its graph, link, and state
        /// </summary>
        /// <param name="_graph">is the graph</param>
        /// <param name="_routeLink">is the link</param>
        /// <param name="_state">is the state</param>
        public LinkRecord(RoadGraph _graph, RouteLink _routeLink, LinkState _state) : this(_graph, _routeLink.LinkId())
        {
            state = _state;
        }

        /// <summary>
        /// constructs the link record from its graph, link index, and state
        /// </summary>
        /// <param name="_graph">is the graph</param>
        /// <param name="_link">is the link index</param>
        /// <param name="_state">is the state</param>
        public LinkRecord(RoadGraph _graph, int _link, LinkState _state) : this(_graph, _link)
        {
            state = _state;
        }

        /// <summary>
        /// gets the link this record refers to
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public RouteLink ResolvedLink
        {
            get
            {
                // The link is looked up in the graph on every access rather than kept.
                return RouteLink.FromId(mgr, link);
            }
        }

        /// <summary>
        /// gets the link of the record
        /// </summary>
        /// <returns>the link index</returns>
        public int GetLinkId()
        {
            return link;
        }

        /// <summary>
        /// gets the current weight of the link
        /// </summary>
        /// <returns>the current weight of the link</returns>
        public ushort GetWeight()
        {
            return cost;
        }

        /// <summary>
        /// sets the weight of the record
        /// </summary>
        /// <param name="value">is the new weight</param>
        public void SetWeight(ushort value)
        {
            // This changes only the record's weight; the graph keeps its own value.
            cost = value;
        }

        /// <summary>
        /// gets the state of the link
        /// </summary>
        /// <returns>the link state</returns>
        public LinkState GetState()
        {
            return state;
        }

        /// <summary>
        /// sets the link state of the record
        /// </summary>
        /// <param name="value">is the link state</param>
        public void SetState(LinkState value)
        {
            state = value;
        }

        /// <summary>
        /// determines whether the record is the same as the parameter
        /// </summary>
        /// <param name="obj">is the parameter object</param>
        /// <returns>whether they're equal</returns>
        public override bool Equals(object obj)
        {
            // The caller must pass a boxed LinkRecord; any other object makes this cast throw.
            LinkRecord other = (LinkRecord)obj;
            // The graph is not compared, so records from different graphs with the same id, weight
            // and state are equal.
            return GetWeight() == other.GetWeight() && GetLinkId() == other.GetLinkId() && GetState() == other.GetState();
        }

        /// <summary>
        /// determines the hash code of the record
        /// </summary>
        /// <returns>the hash code</returns>
        public override int GetHashCode()
        {
            // Equal records give equal products, which keeps this consistent with Equals. Link 5,
            // weight 30, state value 2 hashes to 300. Any zero factor makes the hash 0, and large
            // products wrap in an unchecked context.
            return GetLinkId() * GetWeight() * (byte)GetState();
        }
    }
}
