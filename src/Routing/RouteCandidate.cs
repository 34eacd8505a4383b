/*
 * Models stop restrictions for grouping cargo into vehicles, and zone rules that decide whether a
 * restricted stop may use a route segment and at what cost. RouteTag carries one id plus an
 * optional sorted id list, which other candidates' ids are checked against. RouteCandidate holds a
 * stop's cargo id, slot, match mode, per-cargo grouping rules, allowed endpoints, area and tag.
 * Its CanShareWith decides pairwise compatibility. AssignGroups then partitions stops into
 * equivalence groups and stores a bitmask per group, so later CanShareWith calls become single bit
 * tests. RoutingTable.FindRuleIndex picks the zone's default range (-1), a matching RoutingRule
 * (its index) or refusal (-2), and AllowsEndpoint and TryGetCost both build on that code.
 */
using System;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Collections.Generic;
using Resources;
using Routing;

namespace Routing { 
  internal class RouteTag { 
    private string name;
    /// <summary>
    /// Kept in ascending order by the Ids setter, so SameIds can compare two lists element by
    /// element.
    /// </summary>
    private int[] ids;
    private int id;

    public RouteTag() { 
      id = -1;
    }

    public RouteTag(int tagId) { 
      id = tagId;
    }

    public RouteTag(int tagId, string tagName) {
      id = tagId; 
      name = tagName; 
    }

    public string Name { 
      get { 
        return name;
      }
      set { 
        name = value;
      }
    }

    internal int[] Ids {
      get {
        return ids;
      }
      set {
        if (value != null) {
          // The array is cloned before sorting, so the caller's array is neither reordered nor
          // shared. For example, {7, 2} is stored as {2, 7}.
          ids = (int[]) value.Clone();
          Array.Sort(ids);
        } else {
          ids = null;
        }
      }
    }

    public int Id {
      get {
        return id;
      }
      set {
        id = value;
      }
    }

    /// <summary>
    /// Returns true for a null tag or when this tag has no id list; otherwise the other tag's id
    /// must appear in the list. A non-null empty list matches no id, while HasIds reports such a
    /// tag as having no ids.
    /// </summary>
    internal bool Accepts(RouteTag other) {
      if (other == null) {
        return true;
      }

      if (ids != null) {
        bool found = false;
        for (int i = 0; i < ids.Length; i++) {
          if (ids[i] == other.id) {
            found = true;
            break;
          }
        }
        if (!found) {
          return false;
        }
      }
      return true;
    }

    internal bool HasIds {
      get {
        return ids != null && ids.Length != 0;
      }
    }

    /// <summary>
    /// Treats a null or empty list on either side as "no ids", so two tags without ids compare
    /// equal. Otherwise it needs the same length and the same values position by position, which
    /// works because both lists were sorted on assignment.
    /// </summary>
    internal bool SameIds(RouteTag other) { 
      bool otherHasIds = other != null && other.HasIds;
      if (HasIds != otherHasIds) {
        return false;
      }
      if (!HasIds) {
        return true;
      }
      if (ids.Length != other.ids.Length) {
        return false;
      }
      for (int i = 0; i < ids.Length; i++) {
        if (ids[i] != other.ids[i]) {
          return false;
        }
      }
      return true;
    }

    /// <summary>
    /// Two tags are equal when their ids match, whatever their names or id lists; GetHashCode
    /// returns the id to stay consistent with this.
    /// </summary>
    public override bool Equals(object obj) {
      RouteTag other = (RouteTag) obj;
      if (other == null) {
        return false;
      }
      return other == this || other.id == id;
    }

    public override int GetHashCode() {
      return id;
    }

    public override string ToString() {
      return StringTable.GetString192() + name + StringTable.GetString193() + (ids == null ? 0 : ids.Length);
    }

    public RouteTag Clone() {
      RouteTag copy = new RouteTag(id, name);
      if (ids != null) { 
        // The id list is cloned so the copy and the original can be changed independently; the
        // name string is shared.
        copy.ids = (int[]) ids.Clone();
      }
      return copy;
    }
  }

}

namespace App.Routing { 
  /// <summary>
  /// Restrictions of one stop, built on Measurement for its distance, weight and order.
  /// </summary>
  internal class RouteCandidate : Measurement {
    private ToggleState cargoType;
		/// <summary>
		/// Set by AssignGroups; when both sides of CanShareWith have it set, the answer comes from
		/// groupMask instead of the rules.
		/// </summary>
		private bool cached = false;

    private int cargoId;
    private int slot;
    private int priority;
    /// <summary>
    /// Index of the equivalence group assigned by AssignGroups; only meaningful after that call.
    /// </summary>
    private int groupIndex;

    private Phase matchMode;

    private RenroRo.Route.GroupingRules[] groups;
    private RouteSegment[] endpoints;

    private SortedTriple area;
    private object payload;
    private RouteTag tag;
    private string label;
    /// <summary>
    /// Bit n is set when stops of this candidate's group may share a vehicle with stops of group n.
    /// </summary>
    private ulong groupMask;

		/// <summary>
		/// Duplicate the contents of this zone port
		/// </summary>
		public RouteCandidate Duplicate() {
			// Groups are copied element by element into a new array, while endpoints get a new
			// array holding the same segment references. Area is rebuilt, the tag is cloned and
			// payload is shared. cached, groupIndex and groupMask are not copied, so the duplicate
			// evaluates CanShareWith from its rules.
			RouteCandidate copy = new RouteCandidate(cargoType, distance, weight, order);
			copy.cargoId = cargoId;
			copy.slot = slot;
			copy.matchMode = matchMode;
      copy.priority = priority;
			if (groups != null) {
				copy.groups = new RenroRo.Route.GroupingRules[groups.Length];
				for (int i = 0; i < groups.Length; i++) {
					copy.groups[i].CargoID = groups[i].CargoID;
					copy.groups[i].Rule = groups[i].Rule;
				}
			}
			if (endpoints != null) {
				copy.endpoints = new RouteSegment[endpoints.Length];
				for (int i = 0; i < endpoints.Length; i++) {
					copy.endpoints[i] = endpoints[i];
				}
			}
			if (area != null) {
				copy.area = new SortedTriple(area);
			}
			copy.payload = payload;
      if (tag != null) {
        copy.tag = tag.Clone();
      }
			return copy;
		}

		public override bool Equals(object obj) {
      RouteCandidate other = obj as RouteCandidate;
      if (other == null) {
        return false;
      }
			// Endpoints, Groups and Tag are compared by reference here, not by content.
			if (other.Endpoints == Endpoints && other.Tag == Tag && other.Slot == Slot && other.MatchMode == MatchMode && other.CargoId == CargoId && other.Label == Label && other.CargoType == CargoType && other.Priority == Priority && other.Order == Order && other.Groups == Groups && other.Groups == Groups) {
				// Areas match when both are null or when the other's area Equals this one.
				if (other.Area == null && Area == null || other.Area != null && other.Area.Equals(area)) {
					if (other.Payload == Payload && other.Weight == Weight) {
	          return other.Distance == Distance;
					}
				}
			}
      return false;
    }

		/// <summary>
		/// Determines whether this port has any restrictions 
		/// applied
		/// </summary>
    public bool IsConstrained {
      get {
        // A tag counts only if it has a non-empty id list; a non-Unlimited match mode or at least
        // one grouping rule also makes the candidate constrained.
        return (tag != null && tag.HasIds) || (matchMode != Phase.Unlimited) || (groups != null && groups.Length > 0);
      }
    }

    public ToggleState CargoType {
      get {
        return cargoType;
      }
      set {
        cargoType = value;
      }
    }

    public string Label {
      get {
        return label;
      }
      set {
        label = value;
      }
    }

    public int CargoId {
      get {
        return cargoId;
      }
      set {
        cargoId = value;
      }
    }

    public int Slot {
      get {
        return slot;
      }
      set {
        slot = value;
      }
    }

    public Phase MatchMode {
      get {
        return matchMode;
      }
      set {
        matchMode = value;
      }
    }

		/// <summary>
		/// Gets and sets the grouping rules
		/// </summary>
    public RenroRo.Route.GroupingRules[] Groups {
      get {
        return groups;
      }
      set {
        groups = value;
      }
    }

    public RouteSegment[] Endpoints {
      get {
        return endpoints;
      }
      set {
        endpoints = value;
      }
    }

    public int Priority {
      get {
        return priority;
      }
      set {
        priority = value;
      }
    }

    public SortedTriple Area {
      get {
        return area;
      }
      set {
        area = value;
      }
    }

    public object Payload {
      get {
        return payload;
      }
      set {
        payload = value;
      }
    }

    public RouteTag Tag {
      get {
        return tag;
      }
      set {
        tag = value;
      }
    }

    internal int GroupIndex {
      get {
        return groupIndex;
      }
      set {
        groupIndex = value;
      }
    }

    internal ulong GroupMask {
      get {
        return groupMask;
      }
      set {
        groupMask = value;
      }
    }

    public RouteCandidate() : base(0d, 0d, 0) {
      // The parameterless form starts with zero distance, weight and order and a cargo type of 0.
      cargoType = 0;
    }

    public RouteCandidate(ToggleState type, double distance, double weight, int order) : base(distance, weight, order) {
      cargoType = type;
    }

    /// <summary>
    /// Must run before the cached path of CanShareWith can be used, since it fills groupIndex,
    /// groupMask and cached for every stop.
    /// </summary>
    internal static void AssignGroups(RouteStop[] stops) { 
      bool[] done = new bool[stops.Length];
      int groupCount = 0;
      List<RouteCandidate> representatives = new List<RouteCandidate>();
      for (int i = 0; i < stops.Length; i++) {
        if (!done[i]) {
          // Stop i becomes the representative of a new group. Later stops that are EquivalentTo it
          // (ignoring endpoints and priority) join that group and are marked done so they start no
          // group of their own.
          RouteCandidate representative = stops[i].GetRestrictions();
          if (representative != null) {
            representatives.Add(representative);
            representative.groupIndex = groupCount;
            for (int j = i + 1; j < stops.Length; j++) {
              RouteCandidate other = stops[j].GetRestrictions();
              if (other != null) {
                // Compatibility must be symmetric. Tag checks in CanShareWith look only one way,
                // so mismatched tag lists or grouping rules surface here as an exception naming
                // both stop indexes.
                if (representative.CanShareWith(other) != other.CanShareWith(representative)) {
                  throw new RenroRo.Shared.InvalidOperationRouteException(StringTable.GetEntry793() + i + StringTable.CachedString638() + j + StringTable.GetEntry794());
                }
                if (!done[j] && representative.EquivalentTo(other, false, false)) {
                  other.groupIndex = groupCount;
                  done[j] = true;
                }
              }
            }
            groupCount++;
          }
        } 
      }
      // Group indexes become bit positions in the mask, so more than 63 groups is rejected. The
      // highest allowed index is then 62.
      if (groupCount > 63) {
        throw new RenroRo.Shared.InvalidOperationRouteException(StringTable.GetEntry795());
      }
      for (int i = 0; i < groupCount; i++) {
        RouteCandidate representative = representatives[i];
        // Built from the representative alone, which relies on the group members being equivalent.
        // Example: stops A and B form group 0, C forms group 1; if A can share with B and C, the
        // mask is 0b11, and it is stored on both A and B.
        ulong mask = 0;
        for (int j = 0; j < stops.Length; j++) {
          if (representative.CanShareWith(stops[j].GetRestrictions())) {
            mask |= (((ulong)1) << stops[j].GetRestrictions().groupIndex);
          }
        }
        for (int j = 0; j < stops.Length; j++) {
          if (stops[j].GetRestrictions().groupIndex == i) {
            stops[j].GetRestrictions().groupMask = mask;
          }
        }
      }
      // Marking happens only after every mask is complete, so the loops above still use the
      // rule-based path.
      for (int i = 0; i < stops.Length; i++) {
        stops[i].GetRestrictions().cached = true;
      }
    }

    public bool AllowsEndpoint(RouteSegment segment) {
      // Without a segment, the candidate is acceptable only when it restricts no endpoints.
      if (segment == null) {
        return endpoints == null;
      }
      RoutingTable table = segment.Location;
      // When both areas are known, the segment's table area must be at most the candidate's area.
      if (area != null && table != null && table.Area != null && !table.Area.IsAtMost(area)) {
        return false;
      }
      // A non-null endpoint list acts as an allow-list, matched by reference.
      if (endpoints != null) {
        bool found = false;
        for (int i = 0; i < endpoints.Length; i++) {
          if (endpoints[i] == segment) {
            found = true;
            break;
          }
        }
        if (!found) {
          return false;
        }
      }
      // -2 from FindRuleIndex means the zone has neither a default nor a rule for this tag.
      return table.FindRuleIndex(this) != -2;
    }

    /// <summary> Returns true if this port can be grouped in the same vehicle with the argument port </summary> 
    public bool CanShareWith(RouteCandidate another) {
			// Cached path: tests the other candidate's group bit in this candidate's mask.
			if (cached && another.cached) {
				return (((long) 1) << another.groupIndex & (long) groupMask) != 0; // use cached
		  }
			bool defgroup = true; // determines whether a fallback group assignment should be made if none found in grouping instructions in this port
			// Only the first rule naming the other side's cargo id counts. Deny ends with false,
			// NoGroup skips the slot checks below, and any other rule keeps them.
			if (groups != null) {
				for (int i = 0; i < groups.Length; i++) {
          if (groups[i].CargoID == another.cargoId) {
						if (groups[i].Rule == RenroRo.Route.GroupingRuleType.Deny) {
							return false;
						} else if (groups[i].Rule == RenroRo.Route.GroupingRuleType.NoGroup) {
							defgroup = false;
							break;
						}
						break;
					}
				}
			}
			// The same lookup from the other side, so a Deny on either side refuses sharing. A
			// NoGroup found earlier does not stop this check.
			if (another.groups != null) {
				for (int i = 0; i < another.groups.Length; i++) {
          if (another.groups[i].CargoID == cargoId) {
						if (another.groups[i].Rule == RenroRo.Route.GroupingRuleType.Deny) {
							return false;
						} else if (another.groups[i].Rule == RenroRo.Route.GroupingRuleType.NoGroup) {
							defgroup = false;
							break;
						}
						break;
			    }
		    }
			}
			// Default slot checks apply this candidate's match mode, then the other's mode if it
			// differs and is not Unlimited.
			if (defgroup) { // no rule, apply default
        if (matchMode != Phase.Unlimited) {
		      switch (matchMode) {
			      // Slot 0 acts as a wildcard here: slot 2 vs 0 passes, 2 vs 3 fails.
			      case Phase.Same:
						  if (another.slot != 0 && slot != 0) {
							  if (another.slot != slot) {
					        return false;
					      }
						  }
						  break;
			      // Slots must differ, with no wildcard: 0 vs 0 fails.
			      case Phase.Different:
						  if (another.slot == slot) {
				        return false;
				      }
				      break;
			      // Slots must be identical, with 0 treated as an ordinary value: 2 vs 0 fails.
			      case Phase.Exact:
						  if (another.slot != slot) {
				        return false;
				      }
				      break;
					  default:
						  throw new RenroRo.Shared.InvalidArgumentRouteException(StringTable.GetEntry796() + matchMode.ToString());
          }
        }
        // Skipped when both modes are equal, because the check above already applied that mode.
        if (another.matchMode != Phase.Unlimited && another.matchMode != matchMode) {
		      switch (another.matchMode) {
			      case Phase.Same:
						  if (another.slot != 0 && slot != 0) {
							  if (another.slot != slot) {
					        return false;
					      }
						  }
						  break;
			      case Phase.Different:
						  if (another.slot == slot) {
				        return false;
				      }
				      break;
			      case Phase.Exact:
						  if (another.slot != slot) {
				        return false;
				      }
				      break;
					  default:
						  throw new RenroRo.Shared.InvalidArgumentRouteException(StringTable.GetEntry796() + matchMode.ToString());
          }
        }
		  }
	    // Only the other candidate's tag list is checked against this tag's id; the reverse
	    // direction is covered by calling the method both ways.
	    if (another.tag != null && tag != null && !another.tag.Accepts(tag)) {
		    return false;
      }
	    return true;
	  }

    /// <summary>
    /// Determines whether the given port is equal to this one with regards to grouping information exclusively 
    /// </summary> 
    public bool EquivalentTo(RouteCandidate another, bool compareEndpoints, bool comparePriority) {
      // Match mode, cargo id and slot must match. Grouping rules are compared as sets of (cargo
      // id, rule) pairs of equal length, and tags by their id lists.
      if (another == this) {
        return true;
      }
      if (another.matchMode != matchMode) {
        return false;
      }
      if (another.cargoId != cargoId) {
        return false;
      }
      if (another.slot != slot) {
        return false;
      }
      // A null group list and a non-null one never match, even if the non-null list is empty.
      if ((another.groups == null) != (groups == null)) {
        return false;
      }
      if (comparePriority) {
        if (another.priority != priority) {
          return false;
        }
      }
      if (another.groups != null) {
        if (another.groups.Length != groups.Length) {
          return false;
        }
			  // Order does not matter: each of the other side's rules must appear somewhere in
			  // this list.
			  for (int i = 0; i < another.groups.Length; i++) {
				  bool found = false;
				  for (int j = 0; j < groups.Length; j++) {
					  if (another.groups[i].CargoID == groups[j].CargoID && another.groups[i].Rule == groups[j].Rule) {
						  found = true;
						  break;
					  }
				  }
				  if (!found) {
					  return false;
				  }
			  }
      }
      // compareEndpoints adds the endpoint sets, compared by reference; comparePriority adds
      // priority.
      if (compareEndpoints) {
        if ((another.endpoints == null) != (endpoints == null)) {
          return false;
        }
        if (another.endpoints != null) {
          if (another.endpoints.Length != endpoints.Length) {
            return false;
          }
          for (int i = 0; i < another.endpoints.Length; i++) {
            bool found = false;
            for (int j = 0; j < endpoints.Length; j++) {
              if (another.endpoints[i] == endpoints[j]) {
                found = true;
                break;
              }
            }
            if (!found) {
              return false;
            }
          }
        }
      }
      // A null tag counts as a tag with no ids.
      if (tag != null ? !tag.SameIds(another.tag) : (another.tag != null && another.tag.HasIds)) {
        return false;
      }
      return true;
    }

    public override string ToString() {
      return StringTable.GetEntry797() + (label != null ? label : StringTable.GetString113()) + StringTable.GetEntry798() + distance + StringTable.GetEntry799() + weight + StringTable.GetEntry800() + order + (tag != null ? StringTable.GetEntry801() + tag.Name : StringTable.GetString113());
    }
	}
   
  /// <summary>
  /// A cost range of its own (Lower, Upper, Depth) that replaces a zone's default for candidates
  /// carrying one of its tags.
  /// </summary>
  internal class RoutingRule : DepthRange {
    private BinaryMode zone;
    private SortedTriple area;
    private RouteTag[] tags;
    private string label;

    public BinaryMode Zone {
      get {
        return zone;
      }
      set {
        zone = value;
      }
    }

    public SortedTriple Area {
      get {
        return area;
      }
      set {
        area = value;
      }
    }

    public RouteTag[] Tags {
      get {
        return tags;
      }
      set {
        tags = value;
      }
    }
    
    public string Label {
      get {
        return label;
      }
      set {
        label = value;
      }
    }

    // empty
    public RoutingRule() {
    }

    /// <summary>
    /// The cost fields are assigned before the tag check, but a null or empty tag array raises an
    /// exception, so no rule without tags is returned.
    /// </summary>
    public RoutingRule(BinaryMode zone, RouteTag[] tags, double lower, double upper, int depth) : base() {
      Lower = lower;
      Upper = upper;
      Depth = depth;
      Zone = zone;
      if (tags == null || tags.Length == 0) {
        throw new RenroRo.Shared.InvalidArgumentRouteException(StringTable.GetEntry802());
      }
      Tags = tags;
    }

    /// <summary> Returns true if this vehicle class restriction is applicable to the supplied port</summary> 
    public bool Applies(RouteCandidate candidate) {
      if (candidate.Tag == null) {
        return false;
      }
      // Skipped when either area is null; otherwise the rule's area must be at most the
      // candidate's area.
      if (candidate.Area != null && Area != null && !Area.IsAtMost(candidate.Area)) {
        return false;
      }
      // Matches on tag id alone, so any listed id admits the candidate.
      for (int i = 0; i < Tags.Length; i++) {
        if (candidate.Tag.Id == Tags[i].Id) {
          return true;
        }
      } 
      return false;
    }

    public override string ToString() {
      return StringTable.GetEntry803() + Zone.ToString() + StringTable.GetEntry804() + Lower + StringTable.GetEntry805() + Upper + StringTable.GetEntry806() + Depth;
    } 
  } 

  /// <summary> Defines a zone </summary>
  internal class RoutingTable : DepthRange {
    /// <summary>
    /// Checked in order by FindRuleIndex; the first rule that applies wins.
    /// </summary>
    private RoutingRule[] rules;
    private SortedTriple area;
    private RouteTag[] tags;

    public RoutingRule[] Rules {
      get {
        return rules;
      }
      set {
        rules = value;
      }
    }

    public SortedTriple Area {
      get {
        return area;
      }
      set {
        area = value;
      }
    }

    public RouteTag[] Tags {
      get {
        return tags;
      }
      set {
        tags = value;
      }
    }

    // empty
    public RoutingTable() : base () {
    }

    public RoutingTable(double lower, double upper, int depth, SortedTriple area) : base() {
      Lower = lower;
      Upper = upper;
      Depth = depth;
      // The area is copied, so later changes to the caller's SortedTriple do not affect the table.
      if (area != null) {
        Area = new SortedTriple(area);
      }
    }

    public RoutingTable(double lower, double upper, int depth) : base() {
      Lower = lower;
      Upper = upper;
      Depth = depth;
      Area = null;
    }

    /// <summary>
    /// Returns null both for the default case (-1) and for refusal (-2); use FindRuleIndex to tell
    /// them apart.
    /// </summary>
    public RoutingRule RuleFor(RouteCandidate candidate) {
      int i = FindRuleIndex(candidate);
      if (i >= 0) {
        return Rules[i];
      }
      return null;
    }
 
    /// <summary>
    /// Example: Tags {5}, one rule with tag 7. Tag 5 gives -1, tag 7 gives 0 if the area check
    /// passes, and tag 9 gives -2.
    /// </summary>
    public int FindRuleIndex(RouteCandidate candidate) {
      if (candidate.Tag == null) {
        return -1;
      }
      // An untagged candidate, or a table with no tag lists at all, falls back to the table's
      // default range.
      if (Tags == null && Rules == null) {
        return -1;
      }
      // Tags listed on the table itself use the default range and are checked before any rule.
      if (Tags != null) {
        for (int i = 0; i < Tags.Length; i++) {
          if (Tags[i].Id == candidate.Tag.Id) {
            return -1;
          }
        }
      }
      if (Rules != null) {
        for (int i = 0; i < Rules.Length; i++) {
          if (Rules[i].Applies(candidate)) {
            return i;
          }
        }
      }
      // Tagged, but neither listed on the table nor covered by any rule.
      return -2;
    }

    /// <summary>
    /// Turns FindRuleIndex into a cost range. On refusal it returns false and sets all three
    /// outputs to -1.
    /// </summary>
    public bool TryGetCost(RouteCandidate candidate, out double lower, out double upper, out int depth) {
      int i = FindRuleIndex(candidate);
      if (i == -2) {
        lower = upper = -1;
        depth = -1;
        return false;
      }
      // -1 takes the table's own range; any index takes that rule's range.
      if (i == -1) {
        lower = Lower;
        upper = Upper;
        depth = Depth;
      } else {
        lower = Rules[i].Lower;
        upper = Rules[i].Upper;
        depth = Rules[i].Depth;
      }
      return true;
    }

    public override string ToString() {
      return StringTable.GetEntry807() + Lower + StringTable.GetEntry808() + Upper + StringTable.GetEntry809() + Depth + (Rules != null ? StringTable.GetEntry810() + Rules.Length : StringTable.GetString113());
    } 
  } 
}

namespace RenroRo.Route {
  /// <summary>
  /// A value type, so arrays of it hold copies; changing an element read from Groups does not alter
  /// the stored array.
  /// </summary>
  public struct GroupingRules {
    private int cargoId;
    private GroupingRuleType rule;
		public int CargoID {
			get {
				return cargoId;
			}
      set {
        cargoId = value;
      }

		}
    public GroupingRuleType Rule {
      get {
        return rule;
      }
			set {
				rule = value;
			}
    }
  }
}
