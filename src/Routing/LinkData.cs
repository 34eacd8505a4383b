/*
 * Converts a link collection to and from a flat array of link id, lane count and state; null
 * converts to null in both directions. The lane value is the record's weight and is written back
 * with SetWeight. Rebuilding adds records one at a time, so an array with a repeated link id
 * throws.
 */
using System.Collections.Generic;
using App.Routing;

namespace Routing
{
    [System.ComponentModel.EditorBrowsable( System.ComponentModel.EditorBrowsableState.Never )]internal class LinkData
	{
        private int linkId;
        private ushort lanes;
        private RenroRo.Network.LinkState state;

        public int LinkId
        {
            get
            {
                return linkId;
            }
            set
            {
                linkId = value;
            }
        }

        public ushort Lanes
        {
            get
            {
                return lanes;
            }
            set
            {
                lanes = value;
            }
        }

        public RenroRo.Network.LinkState State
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

        /// <summary>
        /// Walks records in the collection's current list order, so the array keeps that order
        /// whether or not the collection has been sorted.
        /// </summary>
        public static LinkData[] ToData( LinkCollection collection )
        {
            if ( collection == null )
            {
                return null;
            }

            List<LinkData> items = new List<LinkData>();
            for ( int i = 0; i < collection.Count; i++ )
            {
                LinkData item = new LinkData();
                item.LinkId = collection[i].GetLinkId();
                item.Lanes = collection[i].GetWeight();
                item.State = collection[i].GetState();
                items.Add( item );
            }
            return items.ToArray();
        }

        /// <summary>
        /// Each record is created against the given graph from its stored id alone, then its weight
        /// and state are restored before it is added.
        /// </summary>
        public static LinkCollection ToCollection( RoadGraph graph, LinkData[] items )
        {
            if ( items == null )
            {
                return null;
            }

            LinkCollection collection = new LinkCollection( graph );
            foreach ( LinkData item in items )
            {
                LinkRecord record = new LinkRecord( graph, item.LinkId );
                record.SetWeight( item.Lanes );
                record.SetState( item.State );
                collection.Add( record );
            }
            return collection;
        }
	}
}
