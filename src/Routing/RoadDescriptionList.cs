/*
 * Builds a list of directions steps from a road graph and either a single route or a chain of
 * routes, then serves as a mutable list of those steps. Both constructors hold the graph's read
 * lock while DescribeRoute walks a route's links. DescribeRoute folds runs of links into one step
 * and inserts driver-break steps taken from the route's Breaks. For a chain, the list gets a Start
 * step, then each route's steps offset by running totals, a ServiceStation step between routes and
 * a final Stop step. Summary figures and graph labels are captured once at construction, and
 * GetPoints caches the merged shape.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using RenroRo.Shared;
using App.Routing;
using Resources;
using RenroRo.Route;
using RenroRo.Network;
namespace Routing
{

	[global::System.Serializable]
	internal class RoadDescriptionList : IList<RoadDescription>, ICollection<RoadDescription>, IEnumerable<RoadDescription>, IEnumerable
	{
		/// <summary>
		/// Backs every IList member and is returned as-is by GetSteps, so edits through either path
		/// change the same list.
		/// </summary>
		private List<RoadDescription> items;

		private double distance;

		private double duration;

		private double cost;

		private string profile;

		private string vehicleType;

		private string routeName;

		/// <summary>
		/// Cache filled by the first GetPoints call and never reset, so steps changed after that
		/// call do not show in later results.
		/// </summary>
		private List<PointD> points;

		public RoadDescriptionList(RoadGraph graph, RouteChain chain)
		{
			if (graph == null || chain == null)
			{
				throw new ArgumentNullRouteException(StringTable.GetString242());
			}
			items = new List<RoadDescription>();
			// The read lock spans every graph lookup of the build, and the finally releases it
			// even when a step throws.
			graph.LockHandle.EnterReadLock();
			try
			{
				double totalSeconds = 0.0;
				double totalDistance = 0.0;
				// chain[0] is read before the loop, so the chain needs at least one route; the
				// Start step sits at its first stop with zero distance and time.
				items.Add(new RoadDescription((chain[0].Origin().GetLabel() != null) ? chain[0].Origin().GetLabel() : StringTable.GetString243(), 0, 0.0, TimeSpan.FromSeconds(0.0), new PointD[1] { new PointD(chain[0].FirstStop.X, chain[0].FirstStop.Y) }, StringTable.GetString244(), 0.0, TimeSpan.FromSeconds(0.0), RoadDescriptionType.Start));
				int i;
				for (i = 0; i < chain.Count; i++)
				{
					items.AddRange(DescribeRoute(graph, chain[i], totalDistance, totalSeconds));
					string stopName;
					// A destination label counts only when it is non-null and differs from the
					// GetString113 resource. Otherwise stops are numbered from one, so the second
					// route (i = 1) gets the fallback text followed by 2.
					if (chain[i].Destination() != null && chain[i].Destination().GetLabel() != null && chain[i].Destination().GetLabel() != StringTable.GetString113())
					{
						stopName = chain[i].Destination().GetLabel();
					}
					else
					{
						stopName = StringTable.GetString245() + (i + 1);
					}
					// Totals grow only after DescribeRoute, so route i's steps are offset by
					// routes 0 to i-1, while the station or Stop step that follows already
					// includes route i.
					totalSeconds += chain[i].TotalSeconds;
					totalDistance += chain[i].TotalDistance;
					if (i < chain.Count - 1)
					{
						// Routes with fewer than two nodes have no link to turn from or into, so
						// both searches skip them.
						int previous = FindPreviousRouteWithNodes(chain, i);
						int next = FindNextRouteWithNodes(chain, i);
						if (previous >= 0 && next >= 0)
						{
							int lastLink = chain[previous].GetLinkId(chain[previous].LastIndex() - 1);
							int firstLink = chain[next].GetLinkId(0);
							if (lastLink == -1 || firstLink == -1)
							{
								throw new InvalidOperationRouteException(StringTable.GetString246());
							}
							DistanceCalculator.TurnType turnType = graph.DistanceGrid.GetTurnTypeForEdges(graph, lastLink, firstLink);
							if (items.Count > 0)
							{
								// The step just before the station, whatever its type, has its
								// instruction overwritten with the turn into the next route.
								items[items.Count - 1].Instruction = turnType.ToString();
							}
							int nodeIndex = chain[previous].GetNodeId(chain[previous].NodeCount - 1);
							items.Add(new RoadDescription(stopName, 0, 0.0, TimeSpan.FromSeconds(0.0), new PointD[1] { new PointD(graph.GetNodeX(nodeIndex), graph.GetNodeY(nodeIndex)) }, turnType.ToString(), totalDistance, TimeSpan.FromSeconds(totalSeconds), RoadDescriptionType.ServiceStation));
						}
						else
						{
							// With no route holding nodes on one side, no turn can be computed, so
							// the station step gets an empty shape and the same default
							// instruction as the Start step.
							items.Add(new RoadDescription(stopName, 0, 0.0, TimeSpan.FromSeconds(0.0), new PointD[0], StringTable.GetString244(), totalDistance, TimeSpan.FromSeconds(totalSeconds), RoadDescriptionType.ServiceStation));
						}
					}
					else
					{
						items.Add(new RoadDescription((chain[i].Destination().GetLabel() != null) ? chain[i].Destination().GetLabel() : StringTable.GetString247(), 0, 0.0, TimeSpan.FromSeconds(0.0), new PointD[1] { new PointD(chain[i].LastStop.X, chain[i].LastStop.Y) }, StringTable.GetString244(), totalDistance, TimeSpan.FromSeconds(totalSeconds), RoadDescriptionType.Stop));
					}
				}
				// Summary values come from the chain's own methods, not from the running totals
				// above.
				distance = chain.TotalPenalty();
				duration = chain.WeightedSeconds();
				cost = chain.ComputeCost(null);
				profile = graph.ElevationUnit.ToString();
				vehicleType = graph.SpeedMeasure().ToString();
				routeName = graph.Storage.Name;
			}
			finally
			{
				graph.LockHandle.ExitReadLock();
			}
		}

		/// <summary>
		/// Walks back from start itself. For example, with start 3, routes 3 and 2 holding one node
		/// each and route 1 holding three, this gives 1; the result is -1 when no route qualifies.
		/// </summary>
		private int FindPreviousRouteWithNodes(RouteChain chain, int start)
		{
			int index = start;
			while (index >= 0 && chain[index].NodeCount < 2)
			{
				index--;
			}
			return index;
		}

		private int FindNextRouteWithNodes(RouteChain chain, int start)
		{
			start++;
			while (start < chain.Count && chain[start].NodeCount < 2)
			{
				start++;
			}
			if (start >= chain.Count)
			{
				return -1;
			}
			return start;
		}

		public RoadDescriptionList(RoadGraph graph, Route2 route)
		{
			if (graph == null || route == null)
			{
				throw new ArgumentNullRouteException(StringTable.GetString248());
			}
			graph.LockHandle.EnterReadLock();
			try
			{
				items = DescribeRoute(graph, route, 0.0, 0.0);
				distance = route.TotalDistance;
				duration = route.TotalSeconds;
				cost = route.ReliabilityEstimate;
				profile = graph.ElevationUnit.ToString();
				vehicleType = graph.SpeedMeasure().ToString();
				routeName = graph.Storage.Name;
			}
			finally
			{
				graph.LockHandle.ExitReadLock();
			}
		}

		public string GetRouteName()
		{
			return routeName;
		}

		public void SetRouteName(string value)
		{
			routeName = value;
		}

		public string GetVehicleType()
		{
			return vehicleType;
		}

		public void SetVehicleType(string value)
		{
			vehicleType = value;
		}

		public string GetProfile()
		{
			return profile;
		}

		public void SetProfile(string value)
		{
			profile = value;
		}

		public PointD[] GetPoints()
		{
			// Shapes are joined in step order, and steps without a shape are skipped. A point
			// equal to the last one kept is dropped, so the shared end of adjacent steps appears
			// once.
			if (points == null)
			{
				points = new List<PointD>();
				for (int i = 0; i < items.Count; i++)
				{
					if (items[i].Shape == null || items[i].Shape.Length == 0)
					{
						continue;
					}
					for (int j = 0; j < items[i].Shape.Length; j++)
					{
						if (points.Count != 0 && 
							points[points.Count - 1].Equals(items[i].Shape[j]))
						{
							continue;
						}
						points.Add(items[i].Shape[j]);
					}
				}
			}
			return points.ToArray();
		}

		/// <summary>
		/// Returns null rather than an empty list when no break lies at the node, and callers test
		/// for null to decide whether breaks follow.
		/// </summary>
		private List<RouteVisit> GetVisitsAtNode(Route2 route, int nodeIndex)
		{
			if (route.Breaks == null || route.Breaks.Count == 0)
			{
				return null;
			}
			List<RouteVisit> list = null;
			for (int i = 0; i < route.Breaks.Count; i++)
			{
				if (route.Breaks[i].GetNodeIndex() == nodeIndex)
				{
					if (list == null)
					{
						list = new List<RouteVisit>();
					}
					list.Add(route.Breaks[i]);
				}
			}
			return list;
		}

		/// <summary>
		/// Walks the links in order and folds each run into one RoadSegment step. It adds
		/// DriverBreak steps for breaks at the origin and at the node ending each step, with
		/// distances and times shifted by the two offsets.
		/// </summary>
		private List<RoadDescription> DescribeRoute(RoadGraph graph, Route2 route, double distanceOffset, double timeOffset)
		{
			int index = 0;
			List<RoadDescription> list = new List<RoadDescription>();
			int[] linkIds = route.LinkIds();
			int[] nodeIds = route.NodeIds;
			double totalDistance = 0.0;
			double totalTime = 0.0;
			double segmentTime = 0.0;
			if (linkIds == null || linkIds.Length == 0)
			{
				List<RouteVisit> originVisits = GetVisitsAtNode(route, route.Origin().NodeIndex);
				if (originVisits != null)
				{
					for (int j = 0; j < originVisits.Count; j++)
					{
						AddBreak(list, originVisits[j], DistanceCalculator.TurnType.Stop, totalDistance + distanceOffset, totalTime + timeOffset, ref segmentTime, ref timeOffset);
					}
				}
			}
			while (linkIds != null && index < linkIds.Length)
			{
				string roadName = graph.GetName(linkIds[index]);
				double weightedSpeed = 0.0;
				double segmentLength = 0.0;
				// Reset for each step before the origin breaks are added, so on the first step
				// their durations count toward that step's time.
				segmentTime = 0.0;
				DistanceCalculator.TurnType turnType;
				bool isContinuation;
				List<PointD> shape = new List<PointD>();
				if (index == 0)
				{
					List<RouteVisit> startVisits = GetVisitsAtNode(route, route.Origin().NodeIndex);
					if (startVisits != null)
					{
						for (int k = 0; k < startVisits.Count; k++)
						{
							AddBreak(list, startVisits[k], DistanceCalculator.TurnType.Stop, totalDistance + distanceOffset, totalTime + timeOffset, ref segmentTime, ref timeOffset);
						}
					}
				}
				List<RouteVisit> endVisits = null;
				// A run continues while the next link has the same name, the turn is straight or
				// slight, and no break sits at the node just reached.
				do
				{
					// Speed times length is summed so that the step speed is a length-weighted
					// mean. For example, 100 at speed 50 plus 300 at speed 90 gives 32000 / 400 =
					// 80.
					weightedSpeed += graph.GetSpeedLimit(linkIds[index]) * graph.GetLinkLength(linkIds[index]);
					segmentLength += graph.GetLinkLength(linkIds[index]);
					segmentTime += graph.GetLinkTravelTime(linkIds[index]);
					totalDistance += graph.GetLinkLength(linkIds[index]);
					totalTime += graph.GetLinkTravelTime(linkIds[index]);
					PointD[] geometry = graph.GetOrientedGeometry(nodeIds[index], nodeIds[index + 1]);
					for (int l = 0; l < geometry.Length; l++)
					{
						if (shape.Count == 0 || geometry[l] != shape[shape.Count - 1])
						{
							shape.Add(geometry[l]);
						}
					}
					// The last link has no following link, so its turn type is set to Prohibited,
					// which is not a continuation and ends the run.
					turnType = ((index != linkIds.Length - 1) ? graph.DistanceGrid.GetTurnTypeForEdges(graph, linkIds[index], linkIds[index + 1]) : DistanceCalculator.TurnType.Prohibited);
					isContinuation = turnType == DistanceCalculator.TurnType.Straight || turnType == DistanceCalculator.TurnType.SlightLeft || turnType == DistanceCalculator.TurnType.SlightRight;
					endVisits = GetVisitsAtNode(route, nodeIds[index + 1]);
					index++;
				}
				while (index < linkIds.Length && graph.GetName(linkIds[index]) == roadName && isContinuation && endVisits == null);
				// StartKm and Elapsed receive the cumulative distance and time at the step's end,
				// plus the offsets, not at its start.
				list.Add(new RoadDescription(roadName, (ushort)Math.Round(weightedSpeed / segmentLength), segmentLength, TimeSpan.FromSeconds(segmentTime), shape.ToArray(), turnType.ToString(), totalDistance + distanceOffset, TimeSpan.FromSeconds(totalTime + timeOffset), RoadDescriptionType.RoadSegment));
				if (endVisits != null)
				{
					for (int m = 0; m < endVisits.Count; m++)
					{
						AddBreak(list, endVisits[m], turnType, totalDistance + distanceOffset, totalTime + timeOffset, ref segmentTime, ref timeOffset);
					}
				}
			}
			return list;
		}

		/// <summary>
		/// The break step's duration and elapsed slots take the visit's GetArrivalTime and
		/// GetOffsetTime. ArrivalSeconds is then added to both ref counters. Because timeOffset is
		/// a by-value argument of DescribeRoute, it shifts only the later steps of that one route.
		/// </summary>
		private void AddBreak(List<RoadDescription> list, RouteVisit visit, DistanceCalculator.TurnType turnType, double startKm, double time, ref double segmentTime, ref double timeOffset)
		{
			list.Add(new RoadDescription(StringTable.GetString249(), 0, 0.0, visit.GetArrivalTime(), new PointD[1] { visit.GetPosition() }, turnType.ToString(), startKm, visit.GetOffsetTime(), RoadDescriptionType.DriverBreak));
			segmentTime += visit.ArrivalSeconds;
			timeOffset += visit.ArrivalSeconds;
		}

		public List<RoadDescription> GetSteps()
		{
			// Returns the live internal list, not a copy.
			return items;
		}

		public double GetCost()
		{
			return cost;
		}

		public double GetDuration()
		{
			return duration;
		}

		public double GetDistance()
		{
			return distance;
		}

		public override string ToString()
		{
			return StringTable.GetString250() + items.Count + StringTable.GetString251();
		}

		public override int GetHashCode()
		{
			// Sums shape coordinates weighted by step position (i + 1), plus a per-step term from
			// the summary values. For example, one step with shape (1, 2) and zero summaries gives
			// 1 + (1 + 3.9869...) + 97734 = 97739.98..., which is truncated to 97739.
			double hash = 1.0;
			for (int i = 0; i < items.Count; i++)
			{
				for (int j = 0; j < items[i].Shape.Length; j++)
				{
					hash += (i + 1) * (items[i].Shape[j].X + 1.9934542334 * items[i].Shape[j].Y);
				}
				hash += (i + 1) * ((long)(duration * 15.0) + (long)(distance * 203.0) + (long)(cost + 97734.0));
			}
			return (int)(hash % int.MaxValue);
		}

		/// <summary>
		/// Steps are compared pairwise by RoadCode, Name and Instruction, with StartKm and elapsed
		/// seconds compared through MyMath.Diff. Shapes, step durations and summary values are not
		/// compared.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (obj == null || !(obj is RoadDescriptionList))
			{
				return false;
			}
			RoadDescriptionList other = (RoadDescriptionList)obj;
			if (other.Count != Count)
			{
				return false;
			}
			for (int i = 0; i < Count; i++)
			{
				if (this[i].RoadCode != other[i].RoadCode || 
					MyMath.Diff(this[i].StartKm, other[i].StartKm) || 
					MyMath.Diff(this[i].Elapsed.TotalSeconds, other[i].Elapsed.TotalSeconds) || 
					this[i].Name != other[i].Name || 
					this[i].Instruction != other[i].Instruction)
				{
					return false;
				}
			}
			return true;
		}

		public int IndexOf(RoadDescription item)
		{
			return items.IndexOf(item);
		}

		public void Insert(int index, RoadDescription item)
		{
			items.Insert(index, item);
		}

		public void RemoveAt(int index)
		{
			items.RemoveAt(index);
		}

		public RoadDescription this[int index]
		{
			get
			{
				return items[index];
			}
			set
			{
				items[index] = value;
			}
		}

		public void Add(RoadDescription item)
		{
			items.Add(item);
		}

		public void Clear()
		{
			items.Clear();
		}

		public bool Contains(RoadDescription item)
		{
			return items.Contains(item);
		}

		public void CopyTo(RoadDescription[] array, int arrayIndex)
		{
			items.CopyTo(array, arrayIndex);
		}

		public int Count
		{
			get
			{
				return items.Count;
			}
		}

		public bool IsReadOnly
		{
			get
			{
				return false;
			}
		}

		public bool Remove(RoadDescription item)
		{
			return items.Remove(item);
		}

		public IEnumerator<RoadDescription> GetEnumerator()
		{
			return items.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return items.GetEnumerator();
		}
	}
}
