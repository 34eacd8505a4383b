/*
 * Builds a random network inside a rectangle. Generate first places the requested number of nodes
 * uniformly, then links each node to randomly chosen nearby nodes until it reaches a target link
 * count. The neighbourhood search starts from a radius derived from the width and node count and
 * widens until enough candidates appear. Links go in both directions with random weights, and
 * links made for earlier nodes count toward later ones.
 */
using System;
using System.Collections.Generic;
using App.Routing;

namespace Routing
{
	internal class NetworkGenerator
	{
		/// <summary>
		/// Each generator created without a Random takes the next seed, so generators built in the
		/// same order produce the same sequences from run to run.
		/// </summary>
		private static int seed = 123;

		private int nodeCount;
		private double linkRate;
		private double minX;
		private double minY;
		private double maxX;
		private double maxY;
		private int linkCount;
		private Random random = new Random( seed++ );

		public NetworkGenerator( int nodeCount, double linkRate, double minX, double minY, double maxX, double maxY )
		{
			this.minX = minX;
			this.maxX = maxX;
			this.minY = minY;
			this.maxY = maxY;
			linkCount = 0;
			this.nodeCount = nodeCount;
			this.linkRate = linkRate;
		}

		public NetworkGenerator( Random random, int nodeCount, double linkRate, double minX, double minY, double maxX, double maxY )
			: this( nodeCount, linkRate, minX, minY, maxX, maxY )
		{
			this.random = random;
		}

		public double MaxY
		{
			get
			{
				return maxY;
			}
		}

		public double MaxX
		{
			get
			{
				return maxX;
			}
		}

		public double MinY
		{
			get
			{
				return minY;
			}
		}

		public double MinX
		{
			get
			{
				return minX;
			}
		}

		public int LinkCount
		{
			get
			{
				return linkCount;
			}
		}

		public double Height
		{
			get
			{
				return maxY - minY;
			}
		}

		public double Width
		{
			get
			{
				return maxX - minX;
			}
		}

		public double LinkRate
		{
			get
			{
				return linkRate;
			}
			set
			{
				linkRate = value;
			}
		}

		public int NodeCount
		{
			get
			{
				return nodeCount;
			}
			set
			{
				nodeCount = value;
			}
		}

		public static double Distance( double x1, double y1, double x2, double y2 )
		{
			return Math.Sqrt( (x1 - x2) * (x1 - x2) + (y1 - y2) * (y1 - y2) );
		}

		public static double Distance( NetworkNode first, NetworkNode second )
		{
			return Math.Sqrt( (first.X - second.X) * (first.X - second.X) + (first.Y - second.Y) * (first.Y - second.Y) );
		}

		public void Generate( RoadGraph graph )
		{
			NetworkNode[] nodes = new NetworkNode[nodeCount];
			for ( int i = 0; i < nodes.Length; i++ )
			{
				nodes[i] = new NetworkNode( graph, random.NextDouble() * Width + minX, random.NextDouble() * Height + minY );
			}

			for ( int i = 0; i < nodes.Length; i++ )
			{
				// The target lies between linkRate and 1.5 times linkRate, truncated: linkRate 4
				// with a draw of 0.5 gives 4 + 1 = 5.
				int targetLinks = (int)( linkRate + linkRate * random.NextDouble() / 2d );
				// With width 100 and 100 nodes, the cell size is 5 and the starting radius is
				// about 7.07.
				double cellSize = 0.5 * Width / Math.Sqrt( nodeCount );
				double radius = Math.Sqrt( cellSize * cellSize * 2d );
				int existingLinks = 0;
				if ( nodes[i].Links != null )
				{
					existingLinks = nodes[i].Links.Length;
				}

				if ( targetLinks > existingLinks )
				{
					NetworkNode[] nearby;
					// Widens the search square by half on each pass until it holds one more than
					// 1.5 times the target minus existing links, or as many nodes as exist. A
					// target of 5 with 1 existing link needs 1 + 6 = 7 nodes.
					do
					{
						nearby = graph.Bounds.FindNodes( nodes[i].X - radius, nodes[i].Y - radius, nodes[i].X + radius, nodes[i].Y + radius );
						radius *= 1.5;
					}
					while ( nearby.Length < 1 + (int)( 1.5 * targetLinks - existingLinks ) && nearby.Length < nodeCount );

					List<NetworkNode> candidates = new List<NetworkNode>( nearby );
					int nodeLinkCount = existingLinks;
					while ( nodeLinkCount < targetLinks && candidates.Count > 0 )
					{
						NetworkNode neighbor = candidates[random.Next( candidates.Count )];
						// The search square always contains the node itself, which is dropped
						// without counting as an attempt.
						if ( neighbor.Index == nodes[i].Index )
						{
							candidates.Remove( neighbor );
							continue;
						}

						candidates.Remove( neighbor );
						// Distance comes from the graph's distance grid, not from the static
						// Distance helpers above.
						double distance = graph.DistanceGrid.GetDistance( nodes[i], neighbor );
						// Each direction is added only if missing, with a weight from 30 to 109.
						// The attempt counts toward the target even when both directions already
						// existed.
						if ( !nodes[i].HasNeighbor( neighbor ) )
						{
							nodes[i].AddLink( neighbor, distance ).Weight = (ushort)random.Next( 30, 110 );
						}
						if ( !neighbor.HasNeighbor( nodes[i] ) )
						{
							neighbor.AddLink( nodes[i], distance ).Weight = (ushort)random.Next( 30, 110 );
						}
						nodeLinkCount++;
					}
				}
			}
		}
	}
}
