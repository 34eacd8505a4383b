/*
 * Models one vehicle route as a value type. Nodes holds indexes into options.Constraints in
 * driving order, and the struct keeps running cargo totals, per-compartment sums, group masks and
 * loading, unloading and cargo counts in step with that order. AddNode, AddNodes and RemoveNodes
 * change the order through AddCargo and RemoveCargo, and also rewrite the packed
 * route-and-position entries of FleetResult.NodeLocations. Feasibility checks (CanAllowCargo,
 * IsFeasibleRange, the position, precedence and schedule checks) and cost evaluators
 * (ComputeTotalCost, ComputeTimeline and the delta methods) feed the local search in
 * FindBestPosition, FindBestInsertion, TwoOptBest, RelocateBest and RelocateSegments, which
 * Optimize drives. A Cost of -1 means unknown and a cachedHash of uint.MaxValue means no hash yet,
 * so every mutator either adjusts or resets both.
 */
using System;
using App.Routing;
using Routing;
using FleetRouteCalculator = Routing.FleetRouteCalculator;
using RenroRo.Shared;

namespace RenroRo.FleetRoute
{
    /// <summary>
    /// Equality and hashing look only at the used part of Nodes, plus StopIndex for Equals, so two
    /// routes with different costs or totals can still compare equal. A plain assignment copies the
    /// references to Nodes and Compartments, so the two copies edit the same arrays; Copy, Clone
    /// and InsertNodeAt move the node list into another array.
    /// </summary>
    public struct FleetRoute
    {
        /// <summary>
        /// Only the first NodeCount entries are meaningful; the array is usually longer and grows
        /// through IncreaseNodeArraySize. A value of 0 is treated as a node with no cargo
        /// throughout. Other values index options.Constraints and, minus 1,
        /// EquipmentKind.GetStops().
        /// </summary>
        internal short[] Nodes;
        /// <summary>
        /// Cached route cost, where -1 means not computed. ComputeTotalCost only trusts a value
        /// above 0, so a cost of 0 is also recomputed. AddCost, AddNode, AddNodes and RemoveNodes
        /// add their delta only while it is not -1.
        /// </summary>
        internal double Cost;
        /// <summary>
        /// AND of the GroupMask of every cargo kept outside a compartment when BalanceLoad is set;
        /// all bits set means no restriction yet. With BalanceLoad, CanAllowCargo rejects cargo
        /// whose GroupIndex bit is cleared here. An AND cannot be undone, so RemoveCargo rebuilds
        /// this mask from the remaining nodes.
        /// </summary>
        private ulong groupMask;
        /// <summary>
        /// Running sum of cargo.Distance over cargo that has no compartment or sits in a Zone 0
        /// compartment. Loading cargo adds to it and other cargo subtracts. CanAllowCargo compares
        /// it against table.Lower.
        /// </summary>
        internal float TotalWeight;
        /// <summary>
        /// The same running sum for cargo.Weight, compared against table.Upper. PrepareCalculator
        /// also passes it on as the calculator's Weight.
        /// </summary>
        internal float TotalVolume;
        /// <summary>
        /// The same running sum for cargo.Order, compared against table.Depth.
        /// </summary>
        private int totalOrder;
        /// <summary>
        /// Hash of the route from GetRouteHash. uint.MaxValue means it must be recomputed, and each
        /// change to Nodes or Cost sets it back to that value.
        /// </summary>
        internal uint cachedHash;
        /// <summary>
        /// One entry per rule of the vehicle's RoutingTable, created on first use by AddCargo and
        /// null until then. ChangeCompartment adds cargo Distance, Weight and Order into X, Y and
        /// Index. With BalanceLoad, Key holds the AND of the group masks of that compartment's
        /// cargo.
        /// </summary>
        internal RoutePoint[] Compartments;
        /// <summary>
        /// Number of used entries in Nodes, both ends included; CanAllowCargo subtracts 2 to get
        /// the stop count.
        /// </summary>
        internal short NodeCount;
        /// <summary>
        /// Count of nodes whose constraint IsLoading(). A non-zero value moves most cost methods
        /// off the matrix-only fast path unless the cost setting is BasicCost.
        /// </summary>
        internal short LoadingCount;
        /// <summary>
        /// Count of IsUnloading() nodes. When it is non-zero, the matrix fast paths add service
        /// times to the cost, except under TravelCost.
        /// </summary>
        internal short UnloadingCount;
        /// <summary>
        /// Index into options.Vehicles, or -1 when the route has no vehicle. With -1, GetVehicle
        /// returns options.Cache and the cost and duration helpers fall back to option-wide values.
        /// </summary>
        internal short StopIndex;
        /// <summary>
        /// Count of nodes whose constraint HaveBaseType(options). When it is non-zero,
        /// IsFeasibleRange tracks load and unload peaks and the search methods run the range check.
        /// </summary>
        internal short CargoCount;
        /// <summary>
        /// Grows by the number of nodes added or removed. Optimize does nothing while Revision is
        /// below minRevision and sets it to 0 when it runs, so a route is optimized again only
        /// after enough edits.
        /// </summary>
        internal short Revision;

        //Initializes the route to an empty route.
        //A Cost of -1 means that the cost is still undetermined.
        internal FleetRoute(FleetCalculationOptions options)
        {
            Cost = -1;
            // Starting room for ten nodes. AddNode and AddNodes call IncreaseNodeArraySize when
            // the array runs out.
            Nodes = new short[10];
            NodeCount = 0;
            LoadingCount = 0;
            UnloadingCount = 0;
            CargoCount = 0;
            // A new route starts at 1000, so Optimize runs on it at once for any minRevision up to
            // 1000.
            Revision = 1000;
            cachedHash = uint.MaxValue;
            TotalWeight = 0;
            TotalVolume = 0;
            totalOrder = 0;
            Compartments = null;
            // All bits set: no cargo has narrowed the allowed groups yet.
            groupMask = ulong.MaxValue;
            // -1 means no vehicle is assigned, so GetVehicle falls back to options.Cache.
            StopIndex = -1;
        }

        //Resizes the node array so that nrNodesToAdd more nodes fit
        private void IncreaseNodeArraySize(FleetCalculationOptions options, int nrNodesToAdd)
        {
            // The array grows by 20% plus 2 over the needed size. A 10-entry array asked for 1
            // more becomes (10 + 1) * 1.2 + 2 = 15.2, truncated to 15.
            int newLength = (int)((Nodes.Length + nrNodesToAdd) * 1.2 + 2);

            if (newLength > options.Constraints.Length + 2)
                newLength = options.Constraints.Length + 2;//Its not possible to have more then this number of nodes

            // Array.Resize keeps the existing entries, so the route itself does not change.
            // NodeCount is not touched here.
            Array.Resize(ref Nodes, newLength);
        }

        /// <summary>
        /// Two routes are equal when they have the same StopIndex and the same first NodeCount node
        /// indexes. Cost, totals, counters and unused array slots are ignored. The cast unboxes
        /// obj, so anything other than a boxed FleetRoute throws instead of returning false.
        /// </summary>
        public override bool Equals(Object obj)
        {
            FleetRoute other = (FleetRoute)obj;

            if (other.StopIndex != StopIndex)
                return false;

            if (other.NodeCount != NodeCount)
                return false;

            for (int j = 0; j < NodeCount; j++)
                if (other.Nodes[j] != Nodes[j])
                    return false;

            return true;
        }

        /// <summary>
        /// Position-weighted sum of the used nodes, starting at 123. For Nodes {0, 3, 5, 0} it is
        /// 123 + 0 + 2*3 + 3*5 + 0 = 144. Routes that Equals treats as equal share their node
        /// prefix, so they get equal hashes. StopIndex is left out, which only allows more
        /// collisions. GetRouteHash is a separate hash.
        /// </summary>
        public override int GetHashCode()
        {
            int hash = 123;

            for (int j = 0; j < NodeCount; j++)
                hash += (j + 1) * Nodes[j];

            return hash;
        }

        /// <summary>
        /// Copies all value fields into dest, then gives dest its own Nodes array of the same
        /// length holding the used prefix, so later node edits on either route do not reach the
        /// other. With copyCompartments false, or with no compartments, dest.Compartments is null
        /// while the totals keep their values.
        /// </summary>
        public void Copy(ref FleetRoute dest, bool copyCompartments)
        {
            dest = this;
            dest.Nodes = new short[Nodes.Length];

            //We don't need to copy parts of the array not used.
            for (int i = 0; i < NodeCount; i++)
                dest.Nodes[i] = Nodes[i];

            if (copyCompartments && Compartments != null)
            {
                dest.Compartments = new RoutePoint[Compartments.Length];
                for (int i = 0; i < Compartments.Length; i++)
                    dest.Compartments[i] = Compartments[i];
            }
            else
                dest.Compartments = null;
        }

        /// <summary>
        /// Copies this route into dest but puts the nodes into the caller's buffer instead of a new
        /// array, so dest.Nodes is nodeBufferToUse itself. The buffer needs at least NodeCount
        /// entries, and its length becomes dest's capacity for AddNode. dest.Cost is set to -1 so
        /// the copy computes its own cost. Compartments are copied into a new array when present.
        /// </summary>
        public void Copy(ref FleetRoute dest, short[] nodeBufferToUse)
        {
            dest = this;
            dest.Cost = -1;
            cachedHash = uint.MaxValue;

            //We don't need to copy parts of the array not used.
            for (int i = 0; i < NodeCount; i++)
                nodeBufferToUse[i] = Nodes[i];

            dest.Nodes = nodeBufferToUse;

            if (Compartments != null)
            {
                dest.Compartments = new RoutePoint[Compartments.Length];
                for (int i = 0; i < Compartments.Length; i++)
                    dest.Compartments[i] = Compartments[i];
            }
        }

        /// <summary>
        /// Returns a copy with its own Nodes array (same length, used prefix copied) and its own
        /// Compartments array. Cost, hash and all counters keep this route's values.
        /// </summary>
        public FleetRoute Clone()
        {
            FleetRoute dest = this;

            dest.Nodes = new short[Nodes.Length];

            //We don't need to copy parts of the array not used.
            for (int i = 0; i < NodeCount; i++)
                dest.Nodes[i] = Nodes[i];

            if (Compartments != null)
            {
                dest.Compartments = new RoutePoint[Compartments.Length];
                for (int i = 0; i < Compartments.Length; i++)
                    dest.Compartments[i] = Compartments[i];
            }

            return dest;
        }

        /// <summary>
        /// Returns a new route value with nodeIndexToAdd placed before position appendIndex and
        /// leaves this route unchanged. The result is written into the caller's newNodeIndexes,
        /// which needs NodeCount + 1 entries. Example: Nodes {0, 4, 7, 0} with appendIndex 2 and
        /// node 9 give {0, 4, 9, 7, 0} and NodeCount 5. Of the counters only CargoCount changes;
        /// the totals, LoadingCount and UnloadingCount keep this route's values.
        /// </summary>
        internal FleetRoute InsertNodeAt(FleetCalculationOptions options, short[] newNodeIndexes,
                               short nodeIndexToAdd, int appendIndex)
        {
            FleetRoute result = this;

            if (options.Constraints[nodeIndexToAdd].HaveBaseType(options))
                result.CargoCount++;

            short count = 0;

            for (int i = 0; i < NodeCount; i++)
            {
                if (i == appendIndex)
                    newNodeIndexes[count++] = nodeIndexToAdd;

                newNodeIndexes[count++] = Nodes[i];
            }

            result.Nodes = newNodeIndexes;

            result.NodeCount = count;
            // The node order changed, so the cached hash and cost no longer apply.
            result.cachedHash = uint.MaxValue;
            result.Cost = -1;

            if (Compartments != null)
            {
                result.Compartments = new RoutePoint[Compartments.Length];
                for (int i = 0; i < Compartments.Length; i++)
                    result.Compartments[i] = Compartments[i];
            }

            return result;
        }

        /// <summary>
        /// Returns the message unchanged; ValidateRoute passes every failure text through it.
        /// </summary>
        private string FailReason(string message)
        {
            return message;
        }

        /// <summary>
        /// Two or fewer nodes leaves no stop between the two ends of the route.
        /// </summary>
        internal bool IsTrivial(FleetCalculationOptions options)
        {
            return NodeCount <= 2;
        }

        //Counts the nodes whose cargo goes into the given compartment
        internal int CountNodesInCompartment(FleetCalculationOptions options, int comp)
        {
            int count = 0;

            // Compartment indexes are only assigned when ForceFullSearch is set, because AddCargo
            // and RemoveCargo use -1 otherwise. Without it, no node is counted.
            if (!options.ForceFullSearch)
                return 0;

            RoutingTable table = GetVehicle(options);

            // Starts at 1 and skips 0 entries, which carry no cargo.
            for (int i = 1; i < NodeCount; i++)
            {
                if (Nodes[i] != 0 && table.FindRuleIndex(options.Constraints[Nodes[i]].cargo) == comp)
                    count++;
            }

            return count;
        }

        /// <summary>
        /// Adds or subtracts one cargo's Distance, Weight and Order into TotalWeight, TotalVolume
        /// and totalOrder. CanAllowCargo and GetNodeWeightFactor compare exactly these pairings
        /// against table.Lower, Upper and Depth, so every user must keep them the same. Float sums
        /// can leave a tiny residue after the same cargo is added and then subtracted.
        /// </summary>
        private void ChangeTotals(RouteCandidate cargo, bool add)
        {
            if (add)
            {
                TotalWeight += (float)cargo.Distance;
                TotalVolume += (float)cargo.Weight;
                totalOrder += cargo.Order;
            }
            else
            {
                TotalWeight -= (float)cargo.Distance;
                TotalVolume -= (float)cargo.Weight;
                totalOrder -= cargo.Order;
            }
        }

        /// <summary>
        /// Same as ChangeTotals for one compartment entry: Distance, Weight and Order go into X, Y
        /// and Index. Compartments must already be allocated.
        /// </summary>
        private void ChangeCompartment(int index, RouteCandidate cargo, bool add)
        {
            if (add)
            {
                Compartments[index].X += cargo.Distance;
                Compartments[index].Y += cargo.Weight;
                Compartments[index].Index += cargo.Order;
            }
            else
            {
                Compartments[index].X -= cargo.Distance;
                Compartments[index].Y -= cargo.Weight;
                Compartments[index].Index -= cargo.Order;
            }
        }

        /// <summary>
        /// Books one node's cargo into the route's sums and masks. Loading cargo is added and other
        /// cargo is subtracted, so the totals hold the net load. Cargo goes to a compartment only
        /// when ForceFullSearch is set and FindRuleIndex finds a rule for it; otherwise it counts
        /// towards the route totals and groupMask.
        /// </summary>
        private void AddCargo(FleetCalculationOptions options, short nodeIndex)
        {
            RouteCandidate cargo = options.Constraints[nodeIndex].cargo;
            int compartment = -1;
            RoutingTable table = GetVehicle(options);

            if (options.ForceFullSearch)
                compartment = table.FindRuleIndex(cargo);

            bool loading = cargo.CargoType == ToggleState.Off;

            if (compartment == -1)
            {
                if (options.BalanceLoad)
                    groupMask &= cargo.GroupMask;

                ChangeTotals(cargo, loading);
                return;
            }

            // Compartments are created lazily, sized to the table's rule count, with every Key set
            // to all ones so that no group is excluded yet.
            if (Compartments == null)
            {
                Compartments = new RoutePoint[table.Rules.Length];
                for (int i = 0; i < Compartments.Length; i++)
                    Compartments[i].Key = ulong.MaxValue;
            }

            if (options.BalanceLoad)
                Compartments[compartment].Key &= cargo.GroupMask;

            ChangeCompartment(compartment, cargo, loading);

            //Cargo in a shared compartment also counts for the route totals
            if (table.Rules[compartment].Zone == 0)
                ChangeTotals(cargo, loading);
        }

        /// <summary>
        /// This must run before the nodes leave the array, since it reads Nodes[startIndex] up to
        /// startIndex + nrNodesToRemove. Only every delta'th of them goes, as in RemoveNodes. Node
        /// 0 carries no cargo and is skipped.
        /// </summary>
        private void RemoveCargo(FleetCalculationOptions options, short startIndex, short nrNodesToRemove, short delta)
        {
            RoutingTable table = GetVehicle(options);

            for (short i = startIndex; i < startIndex + nrNodesToRemove; i++)
            {
                if (Nodes[i] != 0 && (i - startIndex) % delta == 0)
                {
                    RouteCandidate cargo = options.Constraints[Nodes[i]].cargo;
                    int compartment = -1;
                    if (options.ForceFullSearch)
                        compartment = table.FindRuleIndex(cargo);

                    bool loading = cargo.CargoType == ToggleState.Off;

                    if (compartment == -1)
                    {
                        // Uses the opposite sign to AddCargo: a removed loading cargo is
                        // subtracted and a removed unloading cargo is added back.
                        ChangeTotals(cargo, !loading);
                    }
                    else
                    {
                        ChangeCompartment(compartment, cargo, !loading);

                        if (table.Rules[compartment].Zone == 0)
                            ChangeTotals(cargo, !loading);
                    }
                }
            }

            // An AND of masks cannot be reversed for a single removed cargo, so the masks are
            // rebuilt from scratch.
            if (options.BalanceLoad)
            {
                //Set to all legal and rebuild from the remaining nodes
                groupMask = ulong.MaxValue;
                if (Compartments != null)
                {
                    for (int i = 0; i < Compartments.Length; i++)
                        Compartments[i].Key = ulong.MaxValue;
                }

                for (int i = 0; i < NodeCount; i++)
                {
                    // Keeps the nodes outside the removal range and, inside the range, those not
                    // on the delta step. These are exactly the positions the first loop left
                    // alone.
                    if (Nodes[i] != 0 && (i < startIndex || i >= startIndex + nrNodesToRemove || (i - startIndex) % delta != 0))
                    {
                        RouteCandidate cargo = options.Constraints[Nodes[i]].cargo;
                        int compartment = -1;
                        if (options.ForceFullSearch)
                            compartment = table.FindRuleIndex(cargo);

                        if (compartment == -1)
                            groupMask &= cargo.GroupMask;
                        else
                            Compartments[compartment].Key &= cargo.GroupMask;
                    }
                }
            }
        }

        /// <summary>
        /// Checks one measure (distance, weight or order) of one rule against its limit while
        /// IsFeasibleRange walks the route. Add returns false once the limit is passed. The tracker
        /// is not reset afterwards, so the caller stops at the first false.
        /// </summary>
        private struct LoadTracker
        {
            private double loaded;
            private double unloaded;
            private double peak;
            private readonly double limit;

            public LoadTracker(double limit)
            {
                loaded = 0d;
                unloaded = 0d;
                peak = 0d;
                this.limit = limit;
            }

            /// <summary>
            /// In tracked mode, loading and unloading are summed separately and peak holds the
            /// highest net load seen; the check is peak + unloaded against limit. Example with
            /// limit 10: load 4 gives peak 4 and 4 passes; unload 3 gives peak 4 and 4 + 3 = 7
            /// passes; load 5 gives net 6, peak 6 and 6 + 3 = 9 passes. Untracked, every amount is
            /// added regardless of direction. A zero amount passes without changing anything.
            /// </summary>
            public bool Add(double amount, bool loading, bool tracked)
            {
                if (amount == 0d)
                    return true;

                if (tracked)
                {
                    if (loading)
                        loaded += amount;
                    else
                        unloaded += amount;

                    if (peak < loaded - unloaded)
                        peak = loaded - unloaded;

                    return !(peak + unloaded > limit);
                }

                loaded += amount;
                return !(loaded > limit);
            }
        }

        /// <summary>
        /// Rule numbers are shifted by one: 0 stands for the vehicle-wide limits and r for
        /// table.Rules[r - 1]. Cargo counts for its own rule, and also for rule 0 when its rule has
        /// Zone 0. Cargo without a rule (FindRuleIndex -1) gives index 0 and counts for rule 0
        /// only; -2 gives -1 and counts nowhere. Example: FindRuleIndex 2 counts for rule 3, and
        /// for rule 0 as well if Rules[2].Zone is 0.
        /// </summary>
        private static bool CountsForRule(RoutingTable table, RouteCandidate cargo, int rule)
        {
            int index = table.FindRuleIndex(cargo) + 1;
            return index == rule || rule == 0 && index > 0 && table.Rules[index - 1].Zone == 0;
        }

        /// <summary>
        /// Feeds one cargo to the three trackers in order. The &amp;&amp; chain stops at the first
        /// failing measure, which is enough because the caller returns false at once.
        /// </summary>
        private static bool AddToTrackers(RouteCandidate cargo, bool tracked,
            ref LoadTracker distance, ref LoadTracker weight, ref LoadTracker order)
        {
            bool loading = cargo.CargoType == ToggleState.Off;
            return distance.Add(cargo.distance, loading, tracked)
                && weight.Add(cargo.weight, loading, tracked)
                && order.Add(cargo.order, loading, tracked);
        }

        //Checks the capacities of every compartment after removing the range
        //[removeStart; removeStart+removeLength) and inserting insertNode at insertPos
        internal bool IsFeasibleRange(FleetCalculationOptions options, short removeStart, short removeLength,
            short insertNode, short insertPos)
        {
            // The tolerance is added only to the distance and weight limits, so tiny rounding
            // excesses pass; the order limit is used as it is.
            double tolerance = 1e-07;
            ConstraintRule[] rules = options.Constraints;

            // With OptimizeDistance, capacity is not checked here, and CanAllowCargo turns its own
            // capacity check off too.
            if (options.OptimizeDistance)
                return true;

            RoutingTable table = GetVehicle(options);
            int ruleCount = table.Rules == null || table.Rules.Length == 0 ? 0 : table.Rules.Length;
            // Tracked mode (see LoadTracker) is used only when the route already holds base-type
            // cargo; otherwise every amount is summed.
            bool tracked = CargoCount > 0;

            // Pass 0 checks the vehicle-wide limits table.Lower, Upper and Depth, and each later
            // pass checks one compartment rule. A null or empty Rules array leaves only pass 0.
            for (int rule = 0; rule <= ruleCount; rule++)
            {
                LoadTracker distance, weight, order;

                if (rule == 0)
                {
                    distance = new LoadTracker(table.Lower + tolerance);
                    weight = new LoadTracker(table.Upper + tolerance);
                    order = new LoadTracker(table.Depth);
                }
                else
                {
                    RoutingRule routingRule = table.Rules[rule - 1];
                    distance = new LoadTracker(routingRule.Lower + tolerance);
                    weight = new LoadTracker(routingRule.Upper + tolerance);
                    order = new LoadTracker(routingRule.Depth);
                }

                // position runs up to NodeCount inclusive, so an insertion at the end (insertPos
                // == NodeCount) is still counted. Nodes[position] is only read below NodeCount,
                // and starting at 1 leaves out Nodes[0]. The inserted node is counted before the
                // node it displaces. A removeStart of -1 excludes nothing, and an insertPos of -1 never
                // matches.
                for (short position = 1; position <= NodeCount; position++)
                {
                    if (position == insertPos)
                    {
                        RouteCandidate cargo = rules[insertNode].cargo;
                        if (CountsForRule(table, cargo, rule) &&
                            !AddToTrackers(cargo, tracked, ref distance, ref weight, ref order))
                            return false;
                    }

                    if (position < NodeCount && (position < removeStart || position >= removeStart + removeLength) && Nodes[position] != 0)
                    {
                        RouteCandidate cargo = rules[Nodes[position]].cargo;
                        if (CountsForRule(table, cargo, rule) &&
                            !AddToTrackers(cargo, tracked, ref distance, ref weight, ref order))
                            return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Returns false when nodeToAdd may not join or stay on this route, by endpoint, stop
        /// count, compartment, area, vehicle type, group or capacity. Node 0 is always allowed.
        /// operation decides how capacity is checked. position is where a range check looks, and
        /// is negative when there is none.
        /// </summary>
        internal bool CanAllowCargo(FleetCalculationOptions options, RoutingTable table,
            short nodeToAdd, bool checkCapacity, bool haveLoadingScheme, CargoAllowedOperations operation, short position)
        {
            if (nodeToAdd == 0)
                return true;

            bool needsRangeCheck = false;
            bool useRangeCheck = false;

            // Without a vehicle (StopIndex -1), the endpoint and stop-count checks receive null.
            RouteSegment vehicle = StopIndex < 0 ? null : options.Vehicles[StopIndex];
            RouteCandidate cargo = options.Constraints[nodeToAdd].cargo;

            // The cargo can be null here, and only non-null cargo is tested against the vehicle's
            // endpoint.
            if (cargo != null && !cargo.AllowsEndpoint(vehicle))
                return false;

            int stopCount = NodeCount - 2;//SetUp and Takedown is always there

            // vehicle.Order caps the stop count when adding: with Order 3 and NodeCount 5 (3
            // stops), a new node is refused. An Order of -1 disables the test.
            if (haveLoadingScheme && operation == CargoAllowedOperations.NodeAddCheck && vehicle != null && vehicle.Order != -1 && vehicle.Order <= stopCount)
                return false;

            if (checkCapacity)
            {
                // needsRangeCheck tells whether the route holds cargo nodes after the operation,
                // and so whether the full range check is needed.
                if (operation == CargoAllowedOperations.NodeAddCheck)
                {
                    needsRangeCheck = CargoCount > 0 || options.Constraints[nodeToAdd].HaveBaseType(options);
                }
                else if (operation == CargoAllowedOperations.NodeRemoveCheck)
                {
                    //nodeToAdd is the node to remove
                    if (CargoCount > 0)
                    {
                        short remaining = CargoCount;

                        if (options.Constraints[nodeToAdd].HaveBaseType(options))
                            remaining--;

                        needsRangeCheck = remaining > 0;
                    }
                    else
                        needsRangeCheck = false;
                }
                else if (operation == CargoAllowedOperations.ExistingNodeCheck)
                {
                    needsRangeCheck = CargoCount > 0;
                }
                else
                    throw new InvalidArgumentRouteException(Resources.StringTable.GetString148() + operation.ToString());
            }

            // A range check needs a position. When it would be needed and position is negative,
            // capacity is not checked at all. OptimizeDistance also turns it off.
            if (options.OptimizeDistance || needsRangeCheck && position < 0)
                checkCapacity = false;

            // A removal that leaves no cargo nodes cannot break a capacity limit, so capacity is
            // not checked.
            if (operation == CargoAllowedOperations.NodeRemoveCheck && !needsRangeCheck)
                checkCapacity = false;

            // useRangeCheck selects IsFeasibleRange. Otherwise only NodeAddCheck has the
            // incremental check below, and the other operations pass.
            useRangeCheck = (checkCapacity && !(position < 0)) & needsRangeCheck;

            RoutingRule rule = null;
            // A table passed by the caller is reused; CheckLegalCargo and ValidateRoute pass
            // GetVehicle's result once for all nodes.
            if (table == null)
                table = GetVehicle(options);
            // FindRuleIndex gives the cargo's compartment rule. -1 means the cargo belongs to no
            // rule, so the vehicle-wide Area and limits apply; -2 is refused outright.
            int ruleIndex = table.FindRuleIndex(cargo);

            if (ruleIndex == -2)
                return false;

            // The area, vehicle type and group checks run only with haveLoadingScheme; the
            // capacity check does not depend on it.
            if (haveLoadingScheme)
            {
                SortedTriple area;
                if (ruleIndex == -1)
                {
                    area = table.Area;
                }
                else
                {
                    rule = table.Rules[ruleIndex];
                    area = rule.Area;
                }

                // The cargo's Area must be at least the rule's or the vehicle's Area. A null on
                // either side skips the test.
                if (area != null && cargo.Area != null && !cargo.Area.IsAtLeast(area))
                    return false;

                // A typed node may join only if every other typed node on the route has the same
                // type; untyped nodes (type 0) mix with anything. Example: existing types {0, 2,
                // 2} accept type 2 and refuse type 3.
                if (options.Constraints[nodeToAdd].integerVehicleType != 0)
                {
                    for (int i = 1; i < NodeCount; i++)
                    {
                        if (options.Constraints[Nodes[i]].integerVehicleType != 0
                            && options.Constraints[Nodes[i]].integerVehicleType != options.Constraints[nodeToAdd].integerVehicleType)
                            return false;
                    }
                }

                // Group test: bit GroupIndex must still be set in the mask. With GroupIndex 3 the
                // bit is 1L << 3 = 8, so a mask of 0xF7 left by earlier cargo refuses the cargo.
                // Compartment cargo must also satisfy the rule's Applies and that compartment's
                // Key.
                if (options.BalanceLoad)
                {
                    int compIndex = table.FindRuleIndex(cargo);
                    if (compIndex < 0)
                    {
                        if (((1L << cargo.GroupIndex) & (long)groupMask) == 0L)
                            return false;
                    }
                    else
                    {
                        if (!table.Rules[compIndex].Applies(cargo))
                            return false;
                        if (Compartments != null && ((1L << cargo.GroupIndex) & (long)Compartments[compIndex].Key) == 0L)
                            return false;
                    }
                }
            }

            if (checkCapacity)
            {
                if (useRangeCheck)
                {
                    // The range check asks IsFeasibleRange about the route after the operation:
                    // nodeToAdd inserted at position, the single node at position dropped, or the
                    // route kept as it is.
                    if (operation == CargoAllowedOperations.NodeAddCheck)
                    {
                        if (!IsFeasibleRange(options, -1, -1, nodeToAdd, position))
                            return false;
                    }
                    else if (operation == CargoAllowedOperations.NodeRemoveCheck)
                    {
                        if (!IsFeasibleRange(options, position, 1, -1, -1))
                            return false;
                    }
                    else if (!IsFeasibleRange(options, -1, -1, -1, -1))
                        return false;
                }
                else if (operation == CargoAllowedOperations.NodeAddCheck)
                {
                    if (ruleIndex == -1)
                    {
                        if (TotalVolume + cargo.weight > table.Upper)
                            return false;
                        if (TotalWeight + cargo.distance > table.Lower)
                            return false;
                        if (totalOrder + cargo.order > table.Depth)
                            return false;
                    }
                    else
                    {
                        if (rule == null)
                            rule = table.Rules[ruleIndex];

                        if (rule == null)
                            return false;

                        // Compartment sums count as zero while Compartments is still null.
                        if (rule.Upper < cargo.weight + (Compartments == null ? 0d : Compartments[ruleIndex].Y))
                            return false;
                        if (rule.Lower < cargo.distance + (Compartments == null ? 0d : Compartments[ruleIndex].X))
                            return false;
                        if (rule.Depth < cargo.order + (Compartments == null ? 0 : Compartments[ruleIndex].Index))
                            return false;

                        //Always check the total as well..
                        if (rule.Zone == 0)
                        {
                            if (TotalVolume + cargo.weight > table.Upper)
                                return false;
                            if (TotalWeight + cargo.distance > table.Lower)
                                return false;
                            if (totalOrder + cargo.order > table.Depth)
                                return false;
                        }
                    }
                }
                else
                {
                    // Existing-node and removal checks have no incremental form, so they pass when
                    // the range check is not used.
                    return true;
                }
            }
            return true;
        }

        /// <summary>
        /// Priorities must not rise along the route, with 0 ignored. The sequence 5, 0, 3, 3, 1
        /// passes, while 3 followed by 5 fails. A node whose cargo is null is skipped.
        /// </summary>
        internal bool HasValidPriorities(FleetCalculationOptions options)
        {
            int wantedPriority = 0;
            ConstraintRule[] constraints = options.Constraints;

            for (int i = 0; i < NodeCount; i++)
            {
                RouteCandidate cargo = constraints[Nodes[i]].cargo;
                if (cargo != null && cargo.Priority != 0)
                {
                    if (wantedPriority != 0 && cargo.Priority > wantedPriority)
                        return false;

                    wantedPriority = cargo.Priority;
                }
            }
            return true;
        }

        //Verifies that the priorities to the left are not lower and to the right not higher
        //than the priority of node placed at pos
        internal bool CheckPrecedence(FleetCalculationOptions options, int node, int pos, int count, bool inserting)
        {
            ConstraintRule[] constraints = options.Constraints;

            if (node == 0)
                return true;

            RouteCandidate cargo = constraints[node].cargo;

            if (cargo != null && cargo.Priority != 0)
            {
                int priority = cargo.Priority;
                // Left scan from pos - 1 down to 1: the nearest node with a priority must have one
                // at least as high. Example: with priority 4 at pos - 2 and 0 at pos - 1, a node
                // of priority 3 passes and a node of priority 5 fails.
                int p = pos;

                while (--p > 0)
                {
                    if (constraints[Nodes[p]].cargo.Priority != 0)
                    {
                        if (constraints[Nodes[p]].cargo.Priority >= priority)
                            break;
                        return false;
                    }
                }

                //When inserting, the node currently at pos moves to the right
                p = inserting ? pos - 1 : pos;

                // Right scan: the nearest later node with a non-zero priority must have one no
                // higher. The scan skips 0 entries and stops at NodeCount.
                while (++p < NodeCount)
                {
                    if (Nodes[p] != 0 && constraints[Nodes[p]].cargo.Priority != 0)
                    {
                        if (constraints[Nodes[p]].cargo.Priority <= priority)
                            break;
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Checks the neighbour of a removed range [pos, pos + length) against a route shortened by
        /// length. At pos 1, the node after the gap becomes the first stop and is tested at
        /// position 1. Otherwise the node before the gap stays at pos - 1 and is tested again,
        /// which matters for Last and NotLast because the last position moves. Example: NodeCount
        /// 8, pos 3, length 2 tests Nodes[2] at 2 with count 6, where the last stop is 4.
        /// </summary>
        internal bool CheckAdjacentPrecedence(FleetCalculationOptions options, int pos, int length)
        {
            if (pos == 1 && !CheckPositionRule(options, Nodes[pos + length], pos, NodeCount - length, false))
                return false;

            if (pos > 1 && !CheckPositionRule(options, Nodes[pos - 1], pos - 1, NodeCount - length, false))
                return false;

            return true;
        }

        /// <summary>
        /// Tests each of two nodes at the other's position with the full count. TwoOptBest uses it
        /// for the ends of a reversed range, which are the only nodes a reversal can move onto or
        /// off position 1 or the last stop.
        /// </summary>
        internal bool CheckSwapPrecedence(FleetCalculationOptions options, int first, int second)
        {
            if (!CheckPositionRule(options, Nodes[second], first, NodeCount, false) ||
                !CheckPositionRule(options, Nodes[first], second, NodeCount, false))
                return false;

            return true;
        }

        /// <summary>
        /// Applies a node's cargoFlow rule at position pos in a route of count nodes, where the
        /// last stop is count - 2; node 0 passes. When inserting, the route will grow by one, so
        /// the last stop is last + 1, and the new node may not push an existing First node off
        /// position 1 or be placed after an existing Last node. Example: count 6 gives last 4, and
        /// a Last node passes at 4 when checked in place and at 5 when inserting.
        /// </summary>
        internal bool CheckPositionRule(FleetCalculationOptions options, int node, int pos, int count, bool inserting)
        {
            if (node == 0)
                return true;

            int last = count - 2;
            ConstraintRule[] constraints = options.Constraints;

            if (inserting)
            {
                if (pos == 1 && Nodes[1] != node && constraints[Nodes[1]].cargoFlow == ScanMode.First)
                    return false;
                if (pos == last + 1 && constraints[Nodes[last]].cargoFlow == ScanMode.Last)
                    return false;
            }

            if (constraints[node].cargoFlow != ScanMode.None)
            {
                switch (constraints[node].cargoFlow)
                {
                    case ScanMode.First:
                        if (pos != 1)
                            return false;
                        break;
                    case ScanMode.Last:
                        if (inserting)
                        {
                            if (pos != last + 1)
                                return false;
                        }
                        else if (pos != last)
                            return false;
                        break;
                    case ScanMode.NotFirst:
                        if (pos == 1)
                            return false;
                        break;
                    case ScanMode.NotLast:
                        if (inserting)
                        {
                            if (pos == last + 1)
                                return false;
                        }
                        else if (pos == last)
                            return false;
                        break;
                    // A cargoFlow value outside the four handled ones throws, with text from the
                    // resource table.
                    default:
                        throw new InvalidArgumentRouteException(Resources.StringTable.GetString149() + constraints[node].cargoFlow.ToString());
                }
            }
            return true;
        }

        /// <summary>
        /// Checks each used position, both ends included, with the route's own count; 0 entries
        /// pass at once.
        /// </summary>
        internal bool CheckAllPositionRules(FleetCalculationOptions options)
        {
            for (int i = 0; i < NodeCount; i++)
            {
                if (!CheckPositionRule(options, Nodes[i], i, NodeCount, false))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// With checkCapacity false, this covers only the endpoint, compartment rule, area, vehicle
        /// type and group tests, because the stop-count cap applies to adds alone. 0 entries are
        /// skipped.
        /// </summary>
        internal bool CheckLegalCargo(FleetCalculationOptions options)
        {
            RoutingTable table = GetVehicle(options);

            for (int i = 0; i < NodeCount; i++)
            {
                if (Nodes[i] > 0 && !CanAllowCargo(options, table, Nodes[i], false, true, CargoAllowedOperations.ExistingNodeCheck, -1))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Routes without a vehicle, or whose vehicle has no Location, use options.Cache as their
        /// table.
        /// </summary>
        internal RoutingTable GetVehicle(FleetCalculationOptions options)
        {
            RouteSegment vehicle = StopIndex < 0 ? null : options.Vehicles[StopIndex];

            if (vehicle == null || vehicle.Location == null)
                return options.Cache;

            return vehicle.Location;
        }

        //Returns null when the route is consistent, otherwise a description of the problem
        internal string ValidateRoute(FleetCalculationOptions options, bool detailed)
        {
            // These counters are rebuilt from Nodes and compared with LoadingCount, UnloadingCount
            // and CargoCount at the end.
            int loads = 0;
            int unloads = 0;
            int cargoNodes = 0;
            int priority = 0;
            int group = 0;
            RoutingTable table = GetVehicle(options);

            // The MaxCost check is part of IsValid only for routes with more than 3 nodes.
            if (!IsValidExceptCost(options, NodeCount > 3))
                return FailReason(Resources.StringTable.GetString150());

            for (short i = 0; i < NodeCount; i++)
            {
                short node = Nodes[i];
                if (node != 0)
                {
                    // group takes the first non-zero vehicle type met; a later node with a
                    // different non-zero type fails.
                    if (options.Constraints[node].integerVehicleType != 0 && group != 0 && options.Constraints[node].integerVehicleType != group)
                        return FailReason(Resources.StringTable.GetString151());

                    if (group == 0)
                        group = options.Constraints[node].integerVehicleType;

                    if (!CheckPositionRule(options, node, i, NodeCount, false))
                        return FailReason(Resources.StringTable.GetString152());

                    if (!CheckPrecedence(options, node, i, NodeCount, false))
                        return FailReason(Resources.StringTable.GetString153());

                    // The range check has no node or position arguments, so each iteration checks
                    // the whole route.
                    if (!IsFeasibleRange(options, -1, -1, -1, -1))
                        return FailReason(Resources.StringTable.GetString154());

                    if (!CanAllowCargo(options, table, node, false, true, CargoAllowedOperations.ExistingNodeCheck, -1))
                        return FailReason(Resources.StringTable.GetString155());

                    RouteCandidate cargo = options.Constraints[node].cargo;

                    // The same rule as HasValidPriorities: a later non-zero priority may not be
                    // higher than the last one seen.
                    if (priority != 0 && cargo.Priority != 0 && priority < cargo.Priority)
                        return FailReason(Resources.StringTable.GetString156());

                    if (cargo.Priority != 0)
                        priority = cargo.Priority;

                    // The area test uses the rule of the cargo's compartment, or the vehicle
                    // table's Area when the cargo has no compartment.
                    int compIndex = table.FindRuleIndex(cargo);
                    if (compIndex >= 0)
                    {
                        RoutingRule rule = table.Rules[compIndex];
                        if (rule == null)
                            return FailReason(Resources.StringTable.GetString157());

                        if (cargo.Area != null && rule.Area != null && !cargo.Area.IsAtLeast(rule.Area))
                            return FailReason(Resources.StringTable.GetString158());
                    }
                    else if (cargo.Area != null && table != null && table.Area != null && !cargo.Area.IsAtLeast(table.Area))
                    {
                        return FailReason(Resources.StringTable.GetString159());
                    }
                }

                // These counts include 0 entries too, because AddNode and AddNodes count every
                // node they insert.
                if (options.Constraints[node].IsLoading())
                    loads++;
                if (options.Constraints[node].IsUnloading())
                    unloads++;
                if (options.Constraints[node].HaveBaseType(options))
                    cargoNodes++;
            }

            if (cargoNodes != CargoCount)
                return FailReason(Resources.StringTable.GetString160());
            if (loads != LoadingCount)
                return FailReason(Resources.StringTable.GetString161());
            if (unloads != UnloadingCount)
                return FailReason(Resources.StringTable.GetString162());

            // null marks a consistent route.
            return null;
        }

        /// <summary>
        /// An unknown cost stays unknown, and a known cost is shifted by the change. The hash is
        /// reset either way.
        /// </summary>
        internal void AddCost(double costChange)
        {
            if (Cost != -1d)
                Cost += costChange;

            cachedHash = uint.MaxValue;
        }

        /// <summary>
        /// Whole-route capacity check, switched off by OptimizeDistance.
        /// </summary>
        internal bool HasCapacity(FleetCalculationOptions options)
        {
            if (options.OptimizeDistance)
                return true;

            return IsFeasibleRange(options, -1, -1, -1, -1);
        }

        /// <summary>
        /// Runs the schedule check at each position in turn and stops at the first failure.
        /// </summary>
        internal bool CheckConstraints(FleetCalculationOptions options)
        {
            for (int i = 0; i < NodeCount; i++)
            {
                if (!CheckConstraintAt(options, i))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Invokes options.Schedule with a calculator built for this node's stop, where node - 1
        /// indexes GetStops() because PrepareCalculator maps 0 entries to the depot. With skip set,
        /// the calculator's stop list leaves out position pos. Node 0 passes without a call.
        /// </summary>
        internal bool CheckConstraint(FleetCalculationOptions options, int node, int pos, bool skip)
        {
            if (node == 0)
                return true;

            return options.Schedule.Invoke(PrepareCalculator(null, options, node - 1, pos, skip));
        }

        /// <summary>
        /// Passes without calling the schedule when there is none or the entry is 0. The
        /// short-circuit keeps a null Schedule from being invoked.
        /// </summary>
        internal bool CheckConstraintAt(FleetCalculationOptions options, int pos)
        {
            return options.Schedule == null || Nodes[pos] == 0 || CheckConstraint(options, Nodes[pos], pos, true);
        }

        /// <summary>
        /// MoneyCost returns the route cost plus the vehicle's cost limit. Otherwise a time figure
        /// and a travel figure are taken from other cost settings, depending on Solver, and
        /// TimeCostOf prices them with the vehicle's profile. Under TimeBased, the TravelCost
        /// result is scaled by 60/3600 for time and the TotalCost result is used for travel as it
        /// is. Under other solvers, the BasicCost result is used for time and, scaled by 3600/60,
        /// for travel.
        /// </summary>
        internal double GetTotalCost(FleetCalculationOptions options)
        {
            if (options.TimeWindowCost == TimeWindowCostOptions.MoneyCost)
                return ComputeTotalCost(options) + GetMaxCostLimit(options);

            double timeCost = options.Solver == ComputeMode.TimeBased
                ? ComputeCostByOption(options, TimeWindowCostOptions.TravelCost) * 60d / 3600d
                : ComputeCostByOption(options, TimeWindowCostOptions.BasicCost);
            double travelCost = options.Solver == ComputeMode.TimeBased
                ? ComputeCostByOption(options, TimeWindowCostOptions.TotalCost)
                : ComputeCostByOption(options, TimeWindowCostOptions.BasicCost) * 3600d / 60d;

            return TimeCostOf(options, travelCost, timeCost) + GetMaxCostLimit(options);
        }

        /// <summary>
        /// Fills the calculator (a new one when null) with this route's state for the schedule
        /// check: totals, splitting flag, vehicle segment, the start stop for stopIndex, and
        /// Vehicles as the route's stops in order. 0 entries become the depot, and position skipPos
        /// is left out when skip is set. Example: NodeCount 5, skip true and skipPos 2 give four
        /// stops, from positions 0, 1, 3 and 4. The Vehicles array is reused when its length fits.
        /// </summary>
        private FleetRouteCalculator PrepareCalculator(FleetRouteCalculator calculator, FleetCalculationOptions options,
            int stopIndex, int skipPos, bool skip)
        {
            if (calculator == null)
                calculator = new FleetRouteCalculator(options);

            calculator.Route = this;
            calculator.Weight = TotalVolume;

            // Stats is created once and then overwritten on later calls.
            if (calculator.Stats == null)
            {
                calculator.Stats = new Measurement(TotalWeight, TotalVolume, totalOrder);
            }
            else
            {
                calculator.Stats.Distance = TotalWeight;
                calculator.Stats.Weight = TotalVolume;
                calculator.Stats.Order = totalOrder;
            }

            calculator.UseCapacity = skip;
            calculator.UseSplitting = UnloadingCount > 0 || LoadingCount > 0;

            if (options.Vehicles != null && StopIndex >= 0)
                calculator.Segment = options.Vehicles[StopIndex];
            else
                calculator.Segment = null;

            calculator.StartVehicle = options.EquipmentKind.GetStops()[stopIndex];

            int count = skip ? NodeCount - 1 : NodeCount;

            if (calculator.Vehicles == null || count != calculator.Vehicles.Length)
                calculator.Vehicles = new RouteStop[count];

            int filled = 0;
            for (int i = 0; i < NodeCount; i++)
            {
                if (!skip || i != skipPos)
                {
                    if (Nodes[i] == 0)
                        calculator.Vehicles[filled] = options.EquipmentKind.GetDepot();
                    else
                        calculator.Vehicles[filled] = options.EquipmentKind.GetStops()[Nodes[i] - 1];

                    filled++;
                }
            }

            calculator.SetStartIndexAndCount(skipPos);
            return calculator;
        }

        /// <summary>
        /// Returns the array itself, not a copy. Only the first NrNodes entries are meaningful, and
        /// writes through it change the route without resetting Cost or the hash.
        /// </summary>
        public short[] NodeIndexes
        {
            get { return Nodes; }
        }

        public int NrNodes
        {
            get { return NodeCount; }
        }

        /// <summary>
        /// Runs the checks selected by the flags in a fixed order and stops at the first failure.
        /// One timeline run serves both MaxCost and TimeWindows.
        /// </summary>
        internal bool IsValid(FleetCalculationOptions options, IsValidChecks checks)
        {
            if ((checks & IsValidChecks.MaxCost) == IsValidChecks.MaxCost ||
                (checks & IsValidChecks.TimeWindows) == IsValidChecks.TimeWindows)
            {
                bool feasible;
                double travel, wait, service, lateness, restTime, extraCost, slack;

                // All -1 arguments give the timeline of the route as it is, with no insertion,
                // reversal or skip.
                ComputeTimeline(options, options.UseTimeWindows, -1, -1, -1, -1, -1, -1,
                    out feasible, out travel, out wait, out service, out lateness, out restTime, out extraCost, out slack);

                if ((checks & IsValidChecks.MaxCost) == IsValidChecks.MaxCost)
                {
                    // MaxCost checks travel + wait + service against the vehicle's duration limit,
                    // and travel against MaxLoad when MaxLoad is positive.
                    if (!IsWithinDurationSum(options, travel, wait, service))
                        return false;

                    if (options.MaxLoad > 0d && travel > options.MaxLoad)
                        return false;
                }

                if ((checks & IsValidChecks.TimeWindows) == IsValidChecks.TimeWindows)
                {
                    // TimeWindows checks total waiting against MaxDuration when MaxDuration is
                    // positive, and fails on any missed deadline unless overtime is allowed.
                    if (options.MaxDuration > 0d && wait > options.MaxDuration)
                        return false;

                    if (!options.AllowOvertime && !feasible)
                        return false;
                }
            }

            if ((checks & IsValidChecks.Capacity) == IsValidChecks.Capacity && !HasCapacity(options))
                return false;

            // The constraint, position and priority checks run only when their option is active: a
            // Schedule, UseCache and AllowSplitDelivery respectively.
            if ((checks & IsValidChecks.Constraints) == IsValidChecks.Constraints && options.Schedule != null && !CheckConstraints(options))
                return false;

            if ((checks & IsValidChecks.Positions) == IsValidChecks.Positions && options.UseCache && !CheckAllPositionRules(options))
                return false;

            if ((checks & IsValidChecks.Positions) == IsValidChecks.Positions && options.AllowSplitDelivery && !HasValidPriorities(options))
                return false;

            if ((checks & IsValidChecks.LegalCargo) == IsValidChecks.LegalCargo && !CheckLegalCargo(options))
                return false;

            return true;
        }

        /// <summary>
        /// Runs all checks, leaving out MaxCost when checkCost is false. Example: All is 63, and
        /// clearing MaxCost (2) leaves 61.
        /// </summary>
        internal bool IsValidExceptCost(FleetCalculationOptions options, bool checkCost)
        {
            IsValidChecks checks = IsValidChecks.All;

            if (!checkCost)
                checks &= ~IsValidChecks.MaxCost;

            return IsValid(options, checks);
        }

        /// <summary>
        /// SegmentBased solvers take the limit from the vehicle's profile, or from the fleet's
        /// default profile when there is no vehicle or profile. Other solvers use
        /// options.MaxTimeCost.
        /// </summary>
        internal double GetMaxCostLimit(FleetCalculationOptions options)
        {
            if (options.Solver == ComputeMode.SegmentBased)
            {
                if (StopIndex < 0 || options.Vehicles[StopIndex].Profile == null)
                    return options.Fleet.DefaultProfile().MaxCost();

                return options.Vehicles[StopIndex].Profile.MaxCost();
            }
            return options.MaxTimeCost;
        }

        /// <summary>
        /// Divides a travel value by the vehicle's Duration, or by options.StartOffset when there
        /// is no vehicle, and only for TimeBased and SegmentBased solvers. A factor of 1 is
        /// skipped. Example: value 120 with Duration 1.5 gives 80. Every caller in this struct
        /// applies it only when ReportProgress is set.
        /// </summary>
        internal void ScaleByCompartment(FleetCalculationOptions options, ref double value)
        {
            if (options.Solver != ComputeMode.TimeBased && options.Solver != ComputeMode.SegmentBased)
                return;

            if (StopIndex >= 0)
            {
                if (options.Vehicles[StopIndex].Duration != 1d)
                    value = value / options.Vehicles[StopIndex].Duration;
            }
            else if (options.StartOffset != 1d)
            {
                value = value / options.StartOffset;
            }
        }

        /// <summary>
        /// Prices distance and time with the vehicle's profile, or with the fleet's default profile
        /// when there is no vehicle or it has no profile.
        /// </summary>
        internal double TimeCostOf(FleetCalculationOptions options, double distance, double time)
        {
            return (StopIndex >= 0 && options.Vehicles[StopIndex].Profile != null
                    ? options.Vehicles[StopIndex].Profile
                    : options.Fleet.DefaultProfile())
                .ComputeCost(distance, time, false, options.Observer);
        }

        /// <summary>
        /// The vehicle's Distance is the duration limit; a value of -1 or no vehicle falls back to
        /// options.MinTimeCost.
        /// </summary>
        internal double GetDurationLimit(FleetCalculationOptions options)
        {
            if (StopIndex < 0 || options.Vehicles[StopIndex].Distance == -1d)
                return options.MinTimeCost;

            return options.Vehicles[StopIndex].Distance;
        }

        /// <summary>
        /// Compares one duration with the same limit as GetDurationLimit. A limit of 0 or less
        /// means no limit.
        /// </summary>
        internal bool IsWithinDuration(FleetCalculationOptions options, double duration)
        {
            double limit = StopIndex >= 0 && options.Vehicles[StopIndex].Distance != -1d
                ? options.Vehicles[StopIndex].Distance
                : options.MinTimeCost;

            if (limit > 0d && duration > limit)
                return false;

            return true;
        }

        /// <summary>
        /// Same as IsWithinDuration, but on travel + wait + service.
        /// </summary>
        internal bool IsWithinDurationSum(FleetCalculationOptions options, double travel, double wait, double service)
        {
            double limit = StopIndex >= 0 && options.Vehicles[StopIndex].Distance != -1d
                ? options.Vehicles[StopIndex].Distance
                : options.MinTimeCost;

            if (limit > 0d && travel + wait + service > limit)
                return false;

            return true;
        }

        internal bool IsCostUnset()
        {
            return Cost == -1d;
        }

        /// <summary>
        /// Returns the cached Cost when it is above 0; otherwise computes and stores it. The fast
        /// path sums matrix legs and applies when the setting is BasicCost or there is no loading
        /// node, with no Evaluator and a solver other than SegmentBased. Every other case runs
        /// ComputeTimeline and CombineCost.
        /// </summary>
        internal double ComputeTotalCost(FleetCalculationOptions options)
        {
            if (Cost > 0d)
                return Cost;

            if ((options.TimeWindowCost == TimeWindowCostOptions.BasicCost || LoadingCount == 0) &&
                options.Evaluator == null && options.Solver != ComputeMode.SegmentBased)
            {
                double[][] costMatrix = options.CostMatrix;
                // Reads Nodes[1], so this path needs at least two nodes.
                Cost = costMatrix[Nodes[0]][Nodes[1]];

                // Service times are added only when there are unloading nodes and the setting is
                // not TravelCost. The loop then adds the service of each node a leg reaches, from
                // Nodes[1] to the last node. Example: legs 10, 20 and 5 with service 3 at nodes 1
                // and 2 and 0 at the end give 35 + 6 = 41.
                if (UnloadingCount == 0 || options.TimeWindowCost == TimeWindowCostOptions.TravelCost)
                {
                    for (int j = 1; j < NodeCount - 1; j++)
                        Cost += costMatrix[Nodes[j]][Nodes[j + 1]];

                    if (options.ReportProgress)
                        ScaleByCompartment(options, ref Cost);
                }
                else
                {
                    ConstraintRule[] constraints = options.Constraints;
                    double serviceTotal = constraints[Nodes[1]].serviceTime;

                    for (int j = 1; j < NodeCount - 1; j++)
                    {
                        Cost += costMatrix[Nodes[j]][Nodes[j + 1]];
                        serviceTotal += constraints[Nodes[j + 1]].serviceTime;
                    }

                    // Scaling applies to the legs only; service is added afterwards.
                    if (options.ReportProgress)
                        ScaleByCompartment(options, ref Cost);

                    Cost += serviceTotal;
                }
                return Cost;
            }

            bool feasible;
            double travel, wait, service, lateness, restTime, extraCost, slack;
            double total = ComputeTimeline(options, options.UseTimeWindows, -1, -1, -1, -1, -1, -1,
                out feasible, out travel, out wait, out service, out lateness, out restTime, out extraCost, out slack);

            // The timeline result is stored in Cost as well as returned, so an infeasible route
            // stores the 1e+100 marker as its cost.
            return Cost = CombineCost(options, options.TimeWindowCost, false, total, feasible,
                travel, wait, service, lateness, restTime, extraCost);
        }

        /// <summary>
        /// Uses the cost matrix when there is one, and X of the segment entry otherwise.
        /// </summary>
        private static double LegCost(double[][] costMatrix, Coordinate[][] segments, short from, short to)
        {
            return costMatrix == null ? segments[from][to].X : costMatrix[from][to];
        }

        /// <summary>
        /// Evaluates the route under a cost setting other than the configured one without touching
        /// Cost. For the configured setting it returns ComputeTotalCost, which caches. The
        /// fast-path test and sums mirror ComputeTotalCost but read legs through LegCost.
        /// </summary>
        internal double ComputeCostByOption(FleetCalculationOptions options, TimeWindowCostOptions costSetting)
        {
            if (options.TimeWindowCost != costSetting)
            {
                if ((costSetting == TimeWindowCostOptions.BasicCost || LoadingCount == 0) &&
                    options.Evaluator == null && options.Solver != ComputeMode.SegmentBased)
                {
                    double[][] costMatrix = options.CostMatrix;
                    Coordinate[][] segments = options.SegmentMatrix;
                    double total = LegCost(costMatrix, segments, Nodes[0], Nodes[1]);

                    if (UnloadingCount == 0 || costSetting == TimeWindowCostOptions.TravelCost)
                    {
                        for (int j = 1; j < NodeCount - 1; j++)
                            total += LegCost(costMatrix, segments, Nodes[j], Nodes[j + 1]);

                        if (options.ReportProgress)
                            ScaleByCompartment(options, ref total);
                    }
                    else
                    {
                        ConstraintRule[] constraints = options.Constraints;
                        double serviceTotal = constraints[Nodes[1]].serviceTime;

                        for (int j = 1; j < NodeCount - 1; j++)
                        {
                            total += LegCost(costMatrix, segments, Nodes[j], Nodes[j + 1]);
                            serviceTotal += constraints[Nodes[j + 1]].serviceTime;
                        }

                        if (options.ReportProgress)
                            ScaleByCompartment(options, ref total);

                        total += serviceTotal;
                    }
                    return total;
                }

                bool feasible;
                double travel, wait, service, lateness, restTime, extraCost, slack;
                double timeline = ComputeTimeline(options, options.UseTimeWindows, -1, -1, -1, -1, -1, -1,
                    out feasible, out travel, out wait, out service, out lateness, out restTime, out extraCost, out slack);

                return CombineCost(options, costSetting, false, timeline, feasible,
                    travel, wait, service, lateness, restTime, extraCost);
            }
            return ComputeTotalCost(options);
        }

        /// <summary>
        /// Runs the timeline only to report its total waiting time.
        /// </summary>
        internal double GetWaitTime(FleetCalculationOptions options)
        {
            bool feasible;
            double travel, wait, service, lateness, restTime, extraCost, slack;

            ComputeTimeline(options, options.UseTimeWindows, -1, -1, -1, -1, -1, -1,
                out feasible, out travel, out wait, out service, out lateness, out restTime, out extraCost, out slack);

            return wait;
        }

        //Cost of the route when the segment [start; start+length) is skipped
        internal double CostOfSegmentMove(FleetCalculationOptions options, short start, short length)
        {
            if ((options.TimeWindowCost == TimeWindowCostOptions.BasicCost || LoadingCount == 0) &&
                options.Evaluator == null && options.Solver != ComputeMode.SegmentBased)
            {
                double[][] costMatrix = options.CostMatrix;
                ConstraintRule[] constraints = options.Constraints;
                double total = 0d;
                int prev = 0;
                int next = 1;
                bool addService = UnloadingCount > 0 && options.TimeWindowCost != TimeWindowCostOptions.TravelCost;
                double serviceTotal = 0d;

                // prev and next walk the route, and when next reaches start it jumps past the
                // range, so the next leg bridges the gap. Example: NodeCount 6, start 2 and length
                // 2 give legs 0-1, 1-4 and 4-5, with service from nodes 1, 4 and 5.
                while (prev < NodeCount - 1)
                {
                    if (next == start)
                        next = start + length;
                    else if (prev == start)
                        prev = start + length;

                    // A range that runs to the end leaves no node to bridge to, so the walk stops.
                    if (next >= NodeCount)
                        break;

                    total += costMatrix[Nodes[prev]][Nodes[next]];

                    if (addService)
                        serviceTotal += constraints[Nodes[next]].serviceTime;

                    prev = next;
                    next = prev + 1;
                }

                if (options.ReportProgress)
                    ScaleByCompartment(options, ref total);

                if (addService)
                    total += serviceTotal;

                return total;
            }

            bool feasible;
            double travel, wait, service, lateness, restTime, extraCost, slack;
            // The timeline path passes start and length as its skip range.
            double timeline = ComputeTimeline(options, options.UseTimeWindows, -1, -1, -1, -1, start, length,
                out feasible, out travel, out wait, out service, out lateness, out restTime, out extraCost, out slack);

            return CombineCost(options, options.TimeWindowCost, false, timeline, feasible,
                travel, wait, service, lateness, restTime, extraCost);
        }

        /// <summary>
        /// Turns one timeline run into a cost for costSetting, or into the 1e+100 marker when a
        /// hard limit is broken.
        /// </summary>
        private double CombineCost(FleetCalculationOptions options, TimeWindowCostOptions costSetting, bool checkDuration,
            double total, bool feasible, double travel, double wait, double service, double lateness,
            double restTime, double extraCost)
        {
            // Any of these gives the 1e+100 marker: an infeasible timeline without overtime, a
            // wait above MaxDuration or travel above MaxLoad. A limit of 0 or less is no limit.
            if (!feasible && !options.AllowOvertime || (options.MaxDuration > 0d && wait > options.MaxDuration || options.MaxLoad > 0d && travel > options.MaxLoad))
                return 1e+100;

            // With checkDuration, going over the vehicle's duration limit on travel + wait +
            // service also gives the marker.
            if (checkDuration && !IsWithinDurationSum(options, travel, wait, service))
                return 1e+100;

            // BasicCost is travel plus service; TotalCost is the finish time plus lateness minus
            // rest; TravelCost is lateness plus travel; MoneyCost is the profile's price of all
            // time spent together with the extra cost. Any other value throws.
            switch (costSetting)
            {
                case TimeWindowCostOptions.BasicCost:
                    return travel + service;
                case TimeWindowCostOptions.TotalCost:
                    return total + lateness - restTime;
                case TimeWindowCostOptions.TravelCost:
                    return lateness + travel;
                case TimeWindowCostOptions.MoneyCost:
                    return TimeCostOf(options, travel + wait + service + lateness, extraCost);
                default:
                    throw new InvalidOperationException(Resources.StringTable.GetString163() + (int)costSetting);
            }
        }

        //Cost of the route when the nodes between start and end (both including) are reversed
        internal double CostOfReversal(FleetCalculationOptions options, short start, short end, bool checkDuration)
        {
            if ((options.TimeWindowCost == TimeWindowCostOptions.BasicCost || LoadingCount == 0) &&
                options.Evaluator == null && options.Solver != ComputeMode.SegmentBased)
            {
                double[][] costMatrix = options.CostMatrix;
                double total = 0d;
                bool addService = !(UnloadingCount == 0 || options.TimeWindowCost == TimeWindowCostOptions.TravelCost);
                ConstraintRule[] constraints = options.Constraints;
                double serviceTotal = 0d;

                // Positions inside [start, end] are mirrored to start + end - i. With start 2 and
                // end 4, position 2 reads Nodes[4], 3 reads Nodes[3] and 4 reads Nodes[2]. The
                // route itself is not changed.
                for (int i = 0; i < NodeCount - 1; i++)
                {
                    int from = i >= start && i <= end ? start - (i - end) : i;
                    int to = i + 1 >= start && i + 1 <= end ? start - (i + 1 - end) : i + 1;

                    total += costMatrix[Nodes[from]][Nodes[to]];

                    if (addService)
                        serviceTotal += constraints[Nodes[to]].serviceTime;
                }

                if (options.ReportProgress)
                    ScaleByCompartment(options, ref total);

                if (addService)
                    total += serviceTotal;

                // The duration test here is on the whole total, including service when it was
                // added.
                if (checkDuration && !IsWithinDuration(options, total))
                    return 1e+100;

                return total;
            }

            bool feasible;
            double travel, wait, service, lateness, restTime, extraCost, slack;
            double timeline = ComputeTimeline(options, options.UseTimeWindows, -1, -1, start, end, -1, -1,
                out feasible, out travel, out wait, out service, out lateness, out restTime, out extraCost, out slack);

            return CombineCost(options, options.TimeWindowCost, checkDuration, timeline, feasible,
                travel, wait, service, lateness, restTime, extraCost);
        }

        //Cost of the route when node is inserted at position pos
        private double CostWithInsertion(FleetCalculationOptions options, short node, short pos, bool checkDuration)
        {
            double[][] costMatrix = options.CostMatrix;

            // The matrix fast path needs no Evaluator and no overtime, and then either the
            // BasicCost setting, or a route and node without loading on a solver other than
            // SegmentBased.
            if (options.Evaluator == null && !options.AllowOvertime)
            {
                if (options.TimeWindowCost == TimeWindowCostOptions.BasicCost ||
                    LoadingCount == 0 && !options.Constraints[node].IsLoading() && options.Solver != ComputeMode.SegmentBased)
                {
                    double total = 0d;
                    double serviceTotal = 0d;
                    bool addService = UnloadingCount > 0 && options.TimeWindowCost != TimeWindowCostOptions.TravelCost;

                    for (int i = 0; i < NodeCount - 1; i++)
                    {
                        if (i == pos - 1)
                        {
                            // i is advanced here so that the replaced leg Nodes[pos - 1] to
                            // Nodes[pos] is not counted. The leg after it is added here because
                            // the loop's own step skips it. Example with pos 2 and NodeCount 4:
                            // the legs are 0-1, 1-new, new-2 and 2-3. As on the other paths, each
                            // leg adds the service of the node it reaches.
                            total += costMatrix[Nodes[i++]][node] + costMatrix[node][Nodes[i]];

                            if (i < NodeCount - 1)
                                total += costMatrix[Nodes[i]][Nodes[i + 1]];

                            if (addService)
                                serviceTotal += options.Constraints[node].serviceTime + options.Constraints[Nodes[i]].serviceTime;
                        }
                        else
                        {
                            total += costMatrix[Nodes[i]][Nodes[i + 1]];
                        }

                        if (addService && i < NodeCount - 1)
                            serviceTotal += options.Constraints[Nodes[i + 1]].serviceTime;
                    }

                    if (options.ReportProgress)
                        ScaleByCompartment(options, ref total);

                    // serviceTotal stays 0 unless addService is set, so this adds nothing in that
                    // case.
                    total += serviceTotal;

                    // As in CostOfReversal, the duration test covers the whole sum.
                    if (checkDuration && !IsWithinDuration(options, total))
                        return 1e+100;

                    return total;
                }
            }

            bool feasible;
            double travel, wait, service, lateness, restTime, extraCost, slack;
            double timeline = ComputeTimeline(options, options.UseTimeWindows, node, pos, -1, -1, -1, -1,
                out feasible, out travel, out wait, out service, out lateness, out restTime, out extraCost, out slack);

            return CombineCost(options, options.TimeWindowCost, checkDuration, timeline, feasible,
                travel, wait, service, lateness, restTime, extraCost);
        }

        //Simulates driving the route. The route can be modified on the fly by inserting
        //insertNode at insertPos, reversing [reverseStart; reverseEnd] or skipping
        //[skipStart; skipStart+skipLength). Returns the finishing time.
        internal double ComputeTimeline(FleetCalculationOptions options, bool trackSlack,
            short insertNode, short insertPos, short reverseStart, short reverseEnd, short skipStart, short skipLength,
            out bool feasible, out double travel, out double wait, out double service,
            out double lateness, out double restTime, out double extraCost, out double slack)
        {
            // time is the clock along the route, starting at 0, and shift is how far the start has
            // been pushed later. carry, restCredit and drivenSinceBreak carry Evaluator state
            // across legs.
            double time = 0d;
            double leg, gap;
            double drivenSinceBreak = 0d;
            double driveEnd, driveStart, serviceTime;
            double breakTime = 0d;
            double breakStart;
            double shift = 0d;
            double carry = 0d;
            double restCredit = 0d;
            double[][] costMatrix = options.CostMatrix;
            Coordinate[][] segments = options.SegmentMatrix;
            ConstraintRule[] constraints = options.Constraints;
            short from, to;
            short prevIndex = 0;
            short nextIndex = 1;
            // An insertion adds one leg.
            short legCount = insertNode >= 0 ? NodeCount : (short)(NodeCount - 1);
            float deadline, opening;
            RouteSchedule.StepKind step;
            RouteSchedule.StepPlacement placement;
            bool legCounted = false;
            // With shiftStart, waiting before the first on-time arrival is absorbed by starting
            // later; for this run it replaces plain slack tracking.
            bool shiftStart = options.TrackStatistics & trackSlack;
            bool leading = true;

            // MaxValue means no deadline has limited the slack yet; GetSlack turns it into 0.
            slack = double.MaxValue;

            if (shiftStart)
                trackSlack = false;

            travel = wait = service = lateness = restTime = extraCost = 0d;
            feasible = true;

            for (short k = 0; k < legCount; k++)
            {
                if (insertNode >= 0)
                {
                    // Insertion trace with insertPos 2 and NodeCount 4: k 0 is leg N0-N1, k 1 is
                    // N1-new, and k 2 is new-N2, which then clears insertPos and steps k back so
                    // that k 2 runs again as N2-N3; at k 3 the loop breaks. An insertPos equal to
                    // NodeCount ends the route with a final leg to the new node.
                    if (k == insertPos - 1)
                    {
                        from = Nodes[k];
                        to = insertNode;
                    }
                    else if (insertPos == k)
                    {
                        from = insertNode;
                        to = Nodes[k];
                        insertPos = -1;
                        k--;
                    }
                    else
                    {
                        if (k == NodeCount - 1)
                            break;

                        from = Nodes[k];
                        to = Nodes[k + 1];
                    }
                }
                else if (reverseStart >= 0)
                {
                    // Reversal uses the same mirroring as CostOfReversal.
                    if (k >= reverseStart && k <= reverseEnd)
                        from = Nodes[reverseStart - (k - reverseEnd)];
                    else
                        from = Nodes[k];

                    if (k + 1 >= reverseStart && k + 1 <= reverseEnd)
                        to = Nodes[reverseStart - (k + 1 - reverseEnd)];
                    else
                        to = Nodes[k + 1];
                }
                else if (skipStart >= 0)
                {
                    // Skip mode walks prevIndex and nextIndex, which advance at the end of each
                    // leg, and jumps over [skipStart, skipStart + skipLength) as CostOfSegmentMove
                    // does. Here k only bounds the number of legs.
                    if (nextIndex == skipStart)
                        nextIndex = (short)(skipStart + skipLength);
                    if (prevIndex == skipStart)
                        prevIndex = (short)(skipStart + skipLength);
                    if (nextIndex >= NodeCount)
                        break;

                    from = Nodes[prevIndex];
                    to = Nodes[nextIndex];
                }
                else
                {
                    from = Nodes[k];
                    to = Nodes[k + 1];
                }

                // SegmentBased solvers read the leg from X and add Y to extraCost; other solvers
                // read the cost matrix.
                if (options.Solver == ComputeMode.SegmentBased)
                {
                    leg = segments[from][to].X;
                    extraCost = extraCost + segments[from][to].Y;
                }
                else
                {
                    leg = costMatrix[from][to];
                }

                // A leg of 1e+100 or more is closed, and without overtime the run ends at once
                // with the marker.
                if (leg >= 1e+100 && !options.AllowOvertime)
                {
                    feasible = false;
                    return 1e+100;
                }

                // driveStart and driveEnd are the leg's times minus shift; only the Evaluator
                // reads them.
                driveStart = time - shift;

                if (options.ReportProgress)
                    ScaleByCompartment(options, ref leg);

                time += leg;
                travel = travel + leg;
                driveEnd = time - shift;

                deadline = constraints[to].endTime;
                opening = constraints[to].startTime;

                //Time windows that repeat every day are moved forward to the next day
                if (deadline < time && constraints[to].repeatsDaily && constraints[to].hasDeadline)
                {
                    // Each step adds 86400 to the deadline, and also to the opening when
                    // shiftsOpening is set, until the deadline is no longer before time. Example:
                    // deadline 3600 and time 100000 need two steps, which give 176400.
                    do
                    {
                        deadline += 86400f;
                        if (constraints[to].shiftsOpening)
                            opening += 86400f;
                    } while (deadline < time);
                }

                // An arrival before opening means waiting. While shiftStart is set and the route
                // is still leading, the gap instead pushes the start later, capped by slack;
                // otherwise a gap above MaxDistance makes the route infeasible. In either case
                // wait grows and time jumps to opening.
                if (opening > time)
                {
                    gap = opening - time;
                    if (shiftStart & leading)
                    {
                        shift += gap;
                        if (shift > slack)
                            shift = slack;
                    }
                    else if (gap > options.MaxDistance)
                    {
                        feasible = false;
                        return 1e+100;
                    }

                    wait = wait + gap;
                    time = opening;
                }
                else
                {
                    // The first arrival inside the window ends the leading part; after it, waits
                    // no longer shift the start.
                    leading = false;
                }

                serviceTime = constraints[to].serviceTime;

                // With an Evaluator, break steps run until it reports None. The shift is taken off
                // time, wait and opening first and put back afterwards. Service is added before
                // the steps and subtracted together with the breaks after them, and the same
                // amount is added back after the deadline test, so the deadline is tested before
                // service and breaks.
                if (options.Evaluator != null)
                {
                    breakTime = 0d;

                    if (shiftStart)
                    {
                        time -= shift;
                        wait = wait - shift;
                        opening -= (float)shift;
                    }

                    time += serviceTime;
                    double waitingBreak = 0d;

                    do
                    {
                        double previousRest = restTime;
                        double credit;

                        step = options.Evaluator.ComputeStep(shift, constraints[to].shiftsOpening ? opening : -1f, driveStart,
                            ref driveEnd, ref time, ref drivenSinceBreak, ref legCounted, ref restTime, ref wait, ref carry,
                            out breakStart, out placement, out credit);

                        restCredit += credit;

                        if (step != RouteSchedule.StepKind.None)
                        {
                            // During-breaks count into breakTime and Waiting-breaks into
                            // waitingBreak, each measured as the growth of restTime in that step.
                            if (placement == RouteSchedule.StepPlacement.During)
                                breakTime += restTime - previousRest;
                            else if (placement == RouteSchedule.StepPlacement.Waiting)
                                waitingBreak += restTime - previousRest;
                        }
                    } while (step != RouteSchedule.StepKind.None);

                    time -= serviceTime + breakTime - restCredit;

                    if (shiftStart)
                    {
                        // A break taken while waiting, before the first on-time arrival, reduces
                        // the start shift, but not below 0.
                        if (waitingBreak > 0d & leading)
                        {
                            shift -= waitingBreak;
                            if (shift < 0d)
                                shift = 0d;
                        }

                        time += shift;
                        wait = wait + shift;
                        opening += (float)shift;
                        leading = false;
                    }
                }

                // A late arrival makes the route infeasible. With overtime the lateness is priced
                // and the run continues; otherwise it ends with the marker.
                if (constraints[to].hasDeadline)
                {
                    if (deadline < time)
                    {
                        feasible = false;

                        if (options.AllowOvertime)
                            AddLateness(options, deadline, time, ref lateness, ref slack);
                        else
                            return 1e+100;
                    }

                    // Slack is the smallest room left before a deadline, wait included, floored at
                    // 0; leg is reused as a temporary here. Example: wait 20, deadline 500 and
                    // time 490 give 30.
                    if (trackSlack || shiftStart & leading)
                    {
                        leg = wait + deadline - time;
                        if (leg < slack)
                            slack = leg < 0d ? 0d : leg;
                    }
                }

                // Service, breaks and rest credit move the clock after the deadline test.
                time += serviceTime + breakTime - restCredit;
                service = service + serviceTime;

                prevIndex = nextIndex;
                nextIndex++;
            }

            // With slack tracking or a shifted start, TotalCost and MoneyCost runs move the start
            // later by the slack to cut waiting. The amount removed cannot exceed the total wait,
            // and 0.01 is kept back. Example: slack 30 and wait 50 leave wait 20 and make the
            // finish time earlier by 29.99.
            if (trackSlack | shiftStart)
            {
                if (shiftStart)
                    slack = shift;

                //Start later so that the waiting time is reduced
                if ((options.TimeWindowCost == TimeWindowCostOptions.TotalCost || options.TimeWindowCost == TimeWindowCostOptions.MoneyCost) &&
                    (slack != double.MaxValue && slack != 0d))
                {
                    if (slack > wait)
                    {
                        slack = wait;
                        wait = 0d;
                    }
                    else
                    {
                        wait = wait - slack;
                    }

                    if (slack > 0.01)
                        slack = slack - 0.01;

                    time -= slack;
                }
            }
            else if (options.DistanceWeight != 1d && wait > 0d)
            {
                time -= wait - wait * options.DistanceWeight;
            }

            return time;
        }

        /// <summary>
        /// Any lateness sets slack to 0 and adds the overrun times MaxWaitSeconds to lateness.
        /// Example: being 120 late with MaxWaitSeconds 2 adds 240.
        /// </summary>
        private static void AddLateness(FleetCalculationOptions options, double deadline, double time,
            ref double lateness, ref double slack)
        {
            slack = 0d;
            lateness = lateness + (time - deadline) * options.MaxWaitSeconds;
        }

        /// <summary>
        /// Returns the route's slack with slack tracking forced on, or 0 when time windows are off
        /// or no deadline limited it.
        /// </summary>
        internal double GetSlack(FleetCalculationOptions options)
        {
            if (!options.UseTimeWindows)
                return 0d;

            bool feasible;
            double travel, wait, service, lateness, restTime, extraCost, slack;

            ComputeTimeline(options, true, -1, -1, -1, -1, -1, -1,
                out feasible, out travel, out wait, out service, out lateness, out restTime, out extraCost, out slack);

            if (slack != double.MaxValue)
                return slack;

            return 0d;
        }

        /// <summary>
        /// Feasibility of the current route's timeline.
        /// </summary>
        internal bool HasValidNodes(FleetCalculationOptions options)
        {
            return IsTimelineFeasible(options, Nodes, NodeCount);
        }

        /// <summary>
        /// Returns the feasible flag of a plain timeline run over the route.
        /// </summary>
        private bool IsTimelineFeasible(FleetCalculationOptions options, short[] nodes, int count)
        {
            bool feasible;
            double travel, wait, service, lateness, restTime, extraCost, slack;

            ComputeTimeline(options, options.UseTimeWindows, -1, -1, -1, -1, -1, -1,
                out feasible, out travel, out wait, out service, out lateness, out restTime, out extraCost, out slack);

            return feasible;
        }

        //Cost change when the nodes [start; start+length) are removed (step 1)
        //or every step'th node from start is removed
        internal double EvaluateRemove(FleetCalculationOptions options, short start, short length, int step)
        {
            double change;
            double[][] costMatrix = options.CostMatrix;

            // The matrix path needs BasicCost or no loading node, no Evaluator, and a setting
            // other than MoneyCost.
            if ((options.TimeWindowCost == TimeWindowCostOptions.BasicCost || LoadingCount == 0) &&
                options.Evaluator == null && options.TimeWindowCost != TimeWindowCostOptions.MoneyCost)
            {
                bool addService = UnloadingCount > 0 && options.TimeWindowCost != TimeWindowCostOptions.TravelCost;

                if (step == 1)
                {
                    // Contiguous case: drop the leg into start, bridge from start - 1 to start +
                    // length when a node follows, and drop the leg out of the range and every leg
                    // inside it. Example on a, b, c, d, e with start 1 and length 2: -ab + ad - cd
                    // - bc.
                    change = -costMatrix[Nodes[start - 1]][Nodes[start]];

                    if (start + length < NodeCount)
                        change += costMatrix[Nodes[start - 1]][Nodes[start + length]] - costMatrix[Nodes[start + length - 1]][Nodes[start + length]];

                    if (addService)
                    {
                        // The service of each removed node is subtracted after scaling.
                        double serviceTotal = options.Constraints[Nodes[start]].serviceTime;

                        for (int i = start + 1; i < length + start; i++)
                        {
                            change -= costMatrix[Nodes[i - 1]][Nodes[i]];
                            serviceTotal += options.Constraints[Nodes[i]].serviceTime;
                        }

                        if (options.ReportProgress)
                            ScaleByCompartment(options, ref change);

                        change -= serviceTotal;
                    }
                    else
                    {
                        for (int i = start + 1; i < length + start; i++)
                            change -= costMatrix[Nodes[i - 1]][Nodes[i]];

                        if (options.ReportProgress)
                            ScaleByCompartment(options, ref change);
                    }
                    return change;
                }

                _ = length / step;
                double removedService = 0d;
                change = 0d;

                // Stepped case: each removed node i is priced against its present neighbours i - 1
                // and i + 1. With start 2, length 4 and step 2, that is nodes 2 and 4. A node at
                // the last position only loses its incoming leg.
                for (int i = start; i < start + length; i += step)
                {
                    change -= costMatrix[Nodes[i - 1]][Nodes[i]];

                    if (i < NodeCount - 1)
                    {
                        change -= costMatrix[Nodes[i]][Nodes[i + 1]];
                        change += costMatrix[Nodes[i - 1]][Nodes[i + 1]];
                    }

                    if (addService)
                        removedService += options.Constraints[Nodes[i]].serviceTime;
                }

                if (options.ReportProgress)
                    ScaleByCompartment(options, ref change);

                change -= removedService;
                return change;
            }

            // Other settings price a contiguous skip of length nodes from start through
            // CostOfSegmentMove, whatever step is, and return the difference from the route's
            // cost. A result at or above 9.5e+99 is returned as 1e+100.
            double moved = CostOfSegmentMove(options, start, length);

            if (moved >= 9.5e+99)
                return 1e+100;

            if (Cost == -1d)
                ComputeTotalCost(options);

            return moved - Cost;
        }

        //Removes every delta'th node from nodeIndex, nrNodesToRemove positions in total
        //costChange = how to change the Cost
        public void RemoveNodes(FleetResult res, short routeIndex, short nodeIndex, short nrNodesToRemove, short delta, double costChange)
        {
            // nextRemoval is the next position to drop and steps by delta inside [nodeIndex;
            // nodeIndex + nrNodesToRemove). Example: nodeIndex 2, nrNodesToRemove 4 and delta 2 drop
            // positions 2 and 4.
            short i;
            short nextRemoval = nodeIndex;
            short kept = nodeIndex;
            short removedCount = 0;

            FleetCalculationOptions options = res.Options;
            ConstraintRule[] constraints = options.Constraints;

            RemoveCargo(options, nodeIndex, nrNodesToRemove, delta);

            // Compaction in a single pass: positions chosen for removal update the counters, and
            // the other entries are copied down to kept. The counters are only decremented while
            // positive.
            for (i = nodeIndex; i < NodeCount; i++)
            {
                if (i == nextRemoval && nextRemoval < nodeIndex + nrNodesToRemove)
                {
                    nextRemoval += delta;

                    if (LoadingCount > 0 && constraints[Nodes[i]].IsLoading())
                        LoadingCount--;
                    if (UnloadingCount > 0 && constraints[Nodes[i]].IsUnloading())
                        UnloadingCount--;
                    if (CargoCount > 0 && constraints[Nodes[i]].HaveBaseType(options))
                        CargoCount--;

                    removedCount++;
                }
                else
                {
                    Nodes[kept] = Nodes[i];

                    // Moved nodes get their new position in the packed table entry routeIndex |
                    // (position << 16). A routeIndex of -1 leaves the table alone, which
                    // RelocateSegments uses for its trial routes.
                    if (res.NodeLocations != null && routeIndex >= 0 && Nodes[kept] != 0)
                        res.NodeLocations[Nodes[kept]] = routeIndex | (kept << 16);

                    kept++;
                }
            }

            NodeCount -= removedCount;
            // Revision counts removed nodes as edits for Optimize.
            Revision += removedCount;

            if (Cost != -1)
                Cost += costChange;

            cachedHash = uint.MaxValue;
        }

        /// <summary>
        /// Writes routeIndex | (position &lt;&lt; 16) for each non-zero node, allocating the table
        /// on first use with one entry per constraint. Example: route 3 at position 5 gives 3 + 5 *
        /// 65536 = 327683. Routes stay apart only while routeIndex fits in 16 bits. Entry 0 is set
        /// to -1 because 0 entries are never recorded.
        /// </summary>
        internal void SetRouteIndices(int routeIndex, FleetResult res)
        {
            if (res.NodeLocations == null)
                res.NodeLocations = new int[res.Options.Constraints.Length];

            for (int i = 0; i < NodeCount; i++)
            {
                if (Nodes[i] != 0)
                    res.NodeLocations[Nodes[i]] = routeIndex | (i << 16);
            }

            res.NodeLocations[0] = -1;
        }

        /// <summary>
        /// Product of headroom ratios, limit / (current total + this cargo), for distance, weight
        /// and order. A ratio stays 1 when the combined load is 0 or less. Example: Lower 100 with
        /// TotalWeight 40 and cargo distance 10 gives 2, so with the other factors at 1 the result
        /// is 2. Values below 1 mean the cargo would exceed a limit.
        /// </summary>
        internal double GetNodeWeightFactor(FleetCalculationOptions options, short nodeIndex)
        {
            RoutingTable table = GetVehicle(options);
            RouteCandidate cargo = options.Constraints[nodeIndex].cargo;
            double distanceFactor = 1d;
            double weightFactor = 1d;
            double orderFactor = 1d;

            double load = cargo.distance + TotalWeight;
            if (load > 0d)
                distanceFactor = table.Lower / load;

            load = cargo.weight + TotalVolume;
            if (load > 0d)
                weightFactor = table.Upper / load;

            if (cargo.order + totalOrder > 0)
                orderFactor = (double)table.Depth / (cargo.order + totalOrder);

            return distanceFactor * weightFactor * orderFactor;
        }

        /// <summary>
        /// Largest share of a limit used: travel cost over MaxLoad and total cost over MinTimeCost,
        /// each only when that limit is positive and below 1e+100. Example: travel 80 with MaxLoad
        /// 100 and cost 30 with MinTimeCost 60 give 0.8.
        /// </summary>
        internal double GetLoadRatio(FleetCalculationOptions options)
        {
            double ratio = 0d;

            if (options.MaxLoad < 1e+100 && options.MaxLoad > 0d)
                ratio = ComputeCostByOption(options, TimeWindowCostOptions.TravelCost) / options.MaxLoad;

            if (options.MinTimeCost < 1e+100 && options.MinTimeCost > 0d)
                ratio = Math.Max(ratio, ComputeTotalCost(options) / options.MinTimeCost);

            return ratio;
        }

        /// <summary>
        /// Product of the used fractions of the distance, weight and order limits; a limit of 0 or
        /// less gives a factor of 1. Example: 40/100, 10/20 and 3/3 give 0.4 * 0.5 * 1 = 0.2.
        /// </summary>
        internal double GetCapacityUsage(FleetCalculationOptions options)
        {
            RoutingTable table = GetVehicle(options);
            double distanceUsage = 1d;
            double weightUsage = 1d;
            double orderUsage = 1d;

            if (table.Lower > 0d)
                distanceUsage = TotalWeight / table.Lower;

            if (table.Upper > 0d)
                weightUsage = TotalVolume / table.Upper;

            if (table.Depth > 0)
                orderUsage = (double)totalOrder / table.Depth;

            return distanceUsage * weightUsage * orderUsage;
        }

        /// <summary>
        /// Inserts nrNodesToAdd entries from nodeArr, starting at offSet, into positions from
        /// startIndex on, and shifts the tail right. Each node's cargo and counters are booked, and
        /// positions are recorded when there is a table and routeIndex is 0 or more. Cost moves by
        /// costChange only when known, the hash is reset, and Revision grows by the number added.
        /// </summary>
        public void AddNodes(FleetResult res, short routeIndex, short[] nodeArr, int offSet, short nrNodesToAdd, short startIndex, double costChange)
        {
            FleetCalculationOptions options = res.Options;

            // The test keeps at least one spare slot after the new constraints.
            if (Nodes == null || Nodes.Length <= NodeCount + nrNodesToAdd)
                IncreaseNodeArraySize(options, nrNodesToAdd);

            if (res.NodeLocations != null && routeIndex >= 0)
            {
                // Shifting runs from the end backwards so that the moved range does not overwrite
                // itself. Moved constraints get their new positions in the table.
                for (int i = NodeCount + nrNodesToAdd - 1; i >= startIndex + nrNodesToAdd; i--)
                {
                    Nodes[i] = Nodes[i - nrNodesToAdd];
                    if (Nodes[i] != 0)
                        res.NodeLocations[Nodes[i]] = routeIndex | (i << 16);
                }
            }
            else
            {
                for (int i = NodeCount + nrNodesToAdd - 1; i >= startIndex + nrNodesToAdd; i--)
                    Nodes[i] = Nodes[i - nrNodesToAdd];
            }

            ConstraintRule[] constraints = options.Constraints;

            for (int i = 0; i < nrNodesToAdd; i++)
            {
                Nodes[i + startIndex] = nodeArr[i + offSet];
                AddCargo(options, nodeArr[i + offSet]);
                if (constraints[nodeArr[i + offSet]].IsLoading())
                    LoadingCount++;
                if (constraints[nodeArr[i + offSet]].IsUnloading())
                    UnloadingCount++;
                if (constraints[nodeArr[i + offSet]].HaveBaseType(options))
                    CargoCount++;

                if (res.NodeLocations != null && routeIndex >= 0)
                    res.NodeLocations[nodeArr[i + offSet]] = routeIndex | ((i + startIndex) << 16);
            }

            NodeCount += nrNodesToAdd;
            Revision += nrNodesToAdd;

            if (Cost != -1)
                Cost += costChange;

            cachedHash = uint.MaxValue;
        }

        /// <summary>
        /// Inserts one node before position nodeIndex with a known cost delta: the tail shifts
        /// right, the node's cargo and counters are booked, and Cost moves by costChange when
        /// known. Example: Nodes {0, 4, 7, 0} with node 9 at 2 gives {0, 4, 9, 7, 0}.
        /// </summary>
        public void AddNode(FleetResult res, short routeIndex, short node, short nodeIndex, double costChange)
        {
            if (Nodes == null || Nodes.Length <= NodeCount)
                IncreaseNodeArraySize(res.Options, 1);

            if (res.NodeLocations != null && routeIndex >= 0)
            {
                // Shifting from the back moves each entry before its slot is overwritten. Moved
                // nodes get their new positions in the table.
                for (int i = NodeCount; i >= nodeIndex + 1; i--)
                {
                    Nodes[i] = Nodes[i - 1];
                    if (Nodes[i] != 0)
                        res.NodeLocations[Nodes[i]] = routeIndex | (i << 16);
                }
            }
            else
            {
                for (int i = NodeCount; i >= nodeIndex + 1; i--)
                    Nodes[i] = Nodes[i - 1];
            }

            Nodes[nodeIndex] = node;
            NodeCount++;

            ConstraintRule[] constraints = res.Options.Constraints;
            AddCargo(res.Options, node);
            if (constraints[node].IsLoading())
                LoadingCount++;
            if (constraints[node].IsUnloading())
                UnloadingCount++;
            if (constraints[node].HaveBaseType(res.Options))
                CargoCount++;

            //Since we are just moving around an existing route
            //We can update the cost very easily..
            if (Cost != -1)
                Cost += costChange;

            cachedHash = uint.MaxValue;

            if (res.NodeLocations != null && routeIndex >= 0)
                res.NodeLocations[node] = routeIndex | (nodeIndex << 16);

            Revision++;
        }

        //Insert node at a given position
        //res = needed for the NodeLocations table
        //routeIndex = the route index of this route
        //node = the node to be added
        //nodeIndex = position in the route
        public void AddNode(FleetResult res, short routeIndex, short node, int nodeIndex)
        {
            if (Nodes == null || Nodes.Length <= NodeCount)
                IncreaseNodeArraySize(res.Options, 1);

            ConstraintRule[] constraints = res.Options.Constraints;
            // Cargo is booked before the shift. AddCargo reads only the node's constraint, the
            // options, the vehicle and the sums, not Nodes, so the order does not matter.
            AddCargo(res.Options, node);

            if (res.NodeLocations != null && routeIndex >= 0)
            {
                for (int i = NodeCount; i >= nodeIndex + 1; i--)
                {
                    Nodes[i] = Nodes[i - 1];
                    if (Nodes[i] != 0)
                        res.NodeLocations[Nodes[i]] = routeIndex | (i << 16);
                }
            }
            else
            {
                for (int i = NodeCount; i >= nodeIndex + 1; i--)
                    Nodes[i] = Nodes[i - 1];
            }

            Nodes[nodeIndex] = node;

            NodeCount++;

            if (constraints[node].IsLoading())
                LoadingCount++;
            if (constraints[node].IsUnloading())
                UnloadingCount++;
            if (constraints[node].HaveBaseType(res.Options))
                CargoCount++;

            Cost = -1;//Update the cost after our change
            cachedHash = uint.MaxValue;
            Revision++;

            if (res.NodeLocations != null && routeIndex >= 0)
                res.NodeLocations[node] = routeIndex | (nodeIndex << 16);
        }

        //removed = cost change of taking out [start; start+length), segment = cost inside that range
        internal void GetReversalDeltas(FleetCalculationOptions options, short start, short length, out double removed, out double segment)
        {
            double[][] costMatrix = options.CostMatrix;
            double total;

            // Whole-route case, when the range covers every stop and there is no vehicle: removed
            // is minus the full cost, and segment is the cost without the two end legs, or 0 for a
            // single stop.
            if (length == NodeCount - 2 && StopIndex == -1)
            {
                if (NodeCount == 3)
                {
                    removed = -ComputeTotalCost(options);
                    segment = 0d;
                    return;
                }

                total = ComputeTotalCost(options);
                double ends = costMatrix[Nodes[0]][Nodes[1]] + costMatrix[Nodes[NodeCount - 2]][Nodes[NodeCount - 1]];
                removed = -total;
                segment = total - ends;
                return;
            }

            segment = 0d;
            // General case: removed = -(leg in) - (inner legs) + (bridge) - (leg out), and segment
            // is the sum of the inner legs. Example on a, b, c, d with start 1, length 2, legs a-b
            // 5, b-c 3, c-d 4 and bridge a-d 9: segment is 3 and removed is -5 - 3 + 9 - 4 = -3.
            removed = -costMatrix[Nodes[start - 1]][Nodes[start]];

            // With unloading nodes, the segment's service times are added to segment and taken
            // from removed. Scaling applies to removed only and happens before the service is
            // taken off.
            if (UnloadingCount > 0)
            {
                total = 0d;
                for (int i = start; i < start + length - 1; i++)
                {
                    segment = segment + costMatrix[Nodes[i]][Nodes[i + 1]];
                    total += options.Constraints[Nodes[i]].serviceTime;
                }
                total += options.Constraints[Nodes[start + length - 1]].serviceTime;

                removed = removed - segment;

                if (start + length < NodeCount)
                    removed = removed + (costMatrix[Nodes[start - 1]][Nodes[start + length]] - costMatrix[Nodes[start + length - 1]][Nodes[start + length]]);

                if (options.ReportProgress)
                    ScaleByCompartment(options, ref removed);

                segment = segment + total;
                removed = removed - total;
                return;
            }

            for (int i = start; i < start + length - 1; i++)
                segment = segment + costMatrix[Nodes[i]][Nodes[i + 1]];

            removed = removed - segment;

            if (start + length < NodeCount)
                removed = removed + (costMatrix[Nodes[start - 1]][Nodes[start + length]] - costMatrix[Nodes[start + length - 1]][Nodes[start + length]]);

            if (options.ReportProgress)
                ScaleByCompartment(options, ref removed);
        }

        /// <summary>
        /// True when both legs around an inserted node are open under the active solver.
        /// </summary>
        private static bool LegsOpen(FleetCalculationOptions options, double[][] costMatrix, Coordinate[][] segments,
            short from, short node, short to)
        {
            // 1e+100 marks a closed leg. The segment-based solver reads X of the segment matrix.
            return options.Solver == ComputeMode.SegmentBased && segments[from][node].X != 1e+100 && segments[node][to].X != 1e+100
                || options.Solver != ComputeMode.SegmentBased && costMatrix[from][node] != 1e+100 && costMatrix[node][to] != 1e+100;
        }

        /// <summary>
        /// Passes when there is no Schedule. The calculator is filled from this route on the first
        /// call only, tracked by prepared, and may be created then if it was null. Each call sets
        /// the tested position with SetStartIndexAndCount(pos) before invoking the schedule; this
        /// follows the 123 that PrepareCalculator was given.
        /// </summary>
        private bool AcceptedBySchedule(FleetCalculationOptions options, short node, int pos,
            ref FleetRouteCalculator calculator, ref bool prepared)
        {
            if (options.Schedule == null)
                return true;

            if (!prepared)
            {
                calculator = PrepareCalculator(calculator, options, node - 1, 123, false);
                prepared = true;
            }

            calculator.SetStartIndexAndCount(pos);
            return options.Schedule.Invoke(calculator);
        }

        //Finds the best position for node next to the node at pos (before or after it)
        internal double FindBestInsertion(FleetCalculationOptions options, short node, short pos,
            FleetRouteCalculator calculator, double maxCost, out short position)
        {
            // The search starts at 9e+99, so any real cost wins. If no candidate wins, position
            // stays -1 and the result is 1e+100.
            double best = 9e+99;
            double cost;
            bool prepared = false;
            double[][] costMatrix = options.CostMatrix;
            Coordinate[][] segments = options.SegmentMatrix;
            // simple selects matrix deltas; otherwise each candidate is priced with a full
            // CostWithInsertion minus the current cost.
            bool simple = (options.TimeWindowCost == TimeWindowCostOptions.BasicCost || LoadingCount == 0 && !options.Constraints[node].IsLoading())
                && options.Evaluator == null && !(options.TimeWindowCost == TimeWindowCostOptions.MoneyCost);
            // Capacity is checked only when some cargo is involved and OptimizeDistance is off.
            bool checkRange = !options.OptimizeDistance && (CargoCount > 0 || options.Constraints[node].HaveBaseType(options));
            double toCurrent, toPrevious, toNext;
            // -1 marks a missing neighbour at either end, and the toPrevious and toNext distances
            // then read -1.
            short previous = pos == 0 ? (short)(-1) : Nodes[pos - 1];
            short next = pos == NodeCount - 1 ? (short)(-1) : Nodes[pos + 1];
            short current = Nodes[pos];

            if (options.Solver == ComputeMode.SegmentBased)
            {
                toCurrent = segments[node][current].X;
                toPrevious = previous == -1 ? -1d : segments[node][previous].X;
                toNext = next == -1 ? -1d : segments[node][next].X;
            }
            else
            {
                toCurrent = costMatrix[node][current];
                toPrevious = previous == -1 ? -1d : costMatrix[node][previous];
                toNext = next == -1 ? -1d : costMatrix[node][next];
            }

            position = -1;

            if (simple)
            {
                // Only the two slots next to pos are tried. The slot before current is tried when
                // node is at least as close to current as to previous, or previous is 0. The slot
                // after it is tried when node is closer to current than to next, or next is 0.
                if (toPrevious >= toCurrent || previous == 0)
                {
                    if (!options.UseCache || CheckPositionRule(options, node, pos, NodeCount, true))
                    {
                        if (!options.AllowSplitDelivery || CheckPrecedence(options, node, pos, NodeCount, true))
                        {
                            // Insertion delta c(previous, node) + c(node, current) - c(previous,
                            // current); for example 5 + 4 - 6 = 3.
                            if (pos < NodeCount)
                                cost = costMatrix[previous][node] - costMatrix[previous][current] + costMatrix[node][current];
                            else
                                cost = costMatrix[previous][node];

                            if (cost < best)
                            {
                                if (!checkRange || IsFeasibleRange(options, -1, -1, node, pos))
                                {
                                    if (AcceptedBySchedule(options, node, pos, ref calculator, ref prepared))
                                    {
                                        position = pos;
                                        best = cost;
                                    }
                                }
                            }
                        }
                    }
                }

                if (toNext > toCurrent || next == 0)
                {
                    if (!options.UseCache || CheckPositionRule(options, node, pos + 1, NodeCount, true))
                    {
                        if (!options.AllowSplitDelivery || CheckPrecedence(options, node, pos + 1, NodeCount, true))
                        {
                            if (pos + 1 < NodeCount)
                                cost = costMatrix[current][node] - costMatrix[current][next] + costMatrix[node][next];
                            else
                                cost = costMatrix[current][node];

                            if (!checkRange || IsFeasibleRange(options, -1, -1, node, (short)(pos + 1)))
                            {
                                if (cost < best)
                                {
                                    if (AcceptedBySchedule(options, node, pos + 1, ref calculator, ref prepared))
                                    {
                                        position = (short)(pos + 1);
                                        best = cost;
                                    }
                                }
                            }
                        }
                    }
                }

                // After the choice, the cost is scaled, the service time of node is added unless
                // the setting is TravelCost, and with maxCost above 0 a placement whose known
                // route cost plus this delta exceeds maxCost is refused.
                if (position >= 0)
                {
                    if (options.ReportProgress)
                        ScaleByCompartment(options, ref best);

                    // The route's travel after insertion may not pass MaxLoad, as in CombineCost.
                    if (options.MaxLoad > 0d && options.MaxLoad < 1e+100 && ComputeCostByOption(options, TimeWindowCostOptions.TravelCost) + best > options.MaxLoad)
                        position = -1;

                    if (options.TimeWindowCost != TimeWindowCostOptions.TravelCost)
                        best += options.Constraints[node].serviceTime;

                    if (maxCost > 0d)
                    {
                        if (Cost == -1d)
                            ComputeTotalCost(options);

                        if (Cost + best > maxCost)
                        {
                            position = -1;
                            best = 1e+100;
                        }
                    }
                }
            }
            else
            {
                // Outside the simple path, closed legs are ruled out first, unless overtime is
                // allowed, before the costlier checks and the full timeline.
                if (toPrevious >= toCurrent || previous == 0)
                {
                    if (options.AllowOvertime || LegsOpen(options, costMatrix, segments, previous, node, current))
                    {
                        if (!options.UseCache || CheckPositionRule(options, node, pos, NodeCount, true))
                        {
                            if (!options.AllowSplitDelivery || CheckPrecedence(options, node, pos, NodeCount, true))
                            {
                                if (!checkRange || IsFeasibleRange(options, -1, -1, node, pos))
                                {
                                    cost = CostWithInsertion(options, node, pos, true);
                                    if (cost < 9.5e+99)
                                    {
                                        if (Cost == -1d)
                                            ComputeTotalCost(options);

                                        // The full cost of the changed route minus the current
                                        // cost gives the insertion delta.
                                        cost -= Cost;

                                        if (cost < best && AcceptedBySchedule(options, node, pos, ref calculator, ref prepared))
                                        {
                                            position = pos;
                                            best = cost;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                if (toNext > toCurrent || next == 0)
                {
                    if (options.AllowOvertime || LegsOpen(options, costMatrix, segments, current, node, next))
                    {
                        if (!options.UseCache || CheckPositionRule(options, node, pos + 1, NodeCount, true))
                        {
                            if (!options.AllowSplitDelivery || CheckPrecedence(options, node, pos + 1, NodeCount, true))
                            {
                                if (!checkRange || IsFeasibleRange(options, -1, -1, node, (short)(pos + 1)))
                                {
                                    cost = CostWithInsertion(options, node, (short)(pos + 1), true);
                                    if (cost < 9.5e+99)
                                    {
                                        if (Cost == -1d)
                                            ComputeTotalCost(options);

                                        cost -= Cost;

                                        if (cost < best && AcceptedBySchedule(options, node, pos + 1, ref calculator, ref prepared))
                                        {
                                            position = (short)(pos + 1);
                                            best = cost;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            if (position == -1)
                return 1e+100;

            return best;
        }

        //Finds the cheapest position in the route for node
        internal double FindBestPosition(FleetCalculationOptions options, short node,
            FleetRouteCalculator calculator, double maxCost, out short position)
        {
            double best = 9e+99;
            bool simple = (options.TimeWindowCost == TimeWindowCostOptions.BasicCost || LoadingCount == 0 && !options.Constraints[node].IsLoading())
                && options.Evaluator == null && !(options.TimeWindowCost == TimeWindowCostOptions.MoneyCost);
            position = -1;
            double cost;
            ConstraintRule[] constraints = options.Constraints;
            bool checkRange = !options.OptimizeDistance && (CargoCount > 0 || constraints[node].HaveBaseType(options));
            bool accepted = true;
            bool prepared = false;
            double[][] costMatrix = options.CostMatrix;
            Coordinate[][] segments = options.SegmentMatrix;
            // Candidates are positions 1 to NodeCount - 1, each before the node now there, so the
            // last candidate puts node just before the final entry.
            short last = (short)(NodeCount - 1);
            short first = 1;

            if (simple)
            {
                for (short k = first; k <= last; k++)
                {
                    if (!options.UseCache || CheckPositionRule(options, node, k, NodeCount, true))
                    {
                        if (!options.AllowSplitDelivery || CheckPrecedence(options, node, k, NodeCount, true))
                        {
                            // Example: a-b costing 6, with a-node 5 and node-b 4, gives a delta of
                            // 3.
                            if (k < NodeCount)
                                cost = costMatrix[Nodes[k - 1]][node] - costMatrix[Nodes[k - 1]][Nodes[k]] + costMatrix[node][Nodes[k]];
                            else
                                cost = costMatrix[Nodes[k - 1]][node];

                            if (cost < best)
                            {
                                // The schedule is asked before the range check, and only for a
                                // candidate that already beats the best.
                                accepted = AcceptedBySchedule(options, node, k, ref calculator, ref prepared);

                                if (accepted)
                                {
                                    if (checkRange)
                                    {
                                        if (IsFeasibleRange(options, -1, -1, node, k))
                                        {
                                            position = k;
                                            best = cost;
                                        }
                                    }
                                    else
                                    {
                                        position = k;
                                        best = cost;
                                    }
                                }
                            }
                        }
                    }
                }

                if (position >= 0)
                {
                    if (options.ReportProgress)
                        ScaleByCompartment(options, ref best);

                    // The route's travel after insertion may not pass MaxLoad, as in CombineCost.
                    if (options.MaxLoad > 0d && options.MaxLoad < 1e+100 && ComputeCostByOption(options, TimeWindowCostOptions.TravelCost) + best > options.MaxLoad)
                        position = -1;

                    if (options.TimeWindowCost != TimeWindowCostOptions.TravelCost)
                        best += constraints[node].serviceTime;

                    if (maxCost > 0d)
                    {
                        if (Cost == -1d)
                            ComputeTotalCost(options);

                        if (Cost + best > maxCost)
                        {
                            position = -1;
                            best = 1e+100;
                        }
                    }
                }
            }
            else
            {
                for (short k = first; k <= last; k++)
                {
                    if (options.AllowOvertime || LegsOpen(options, costMatrix, segments, Nodes[k - 1], node, Nodes[k]))
                    {
                        if (!options.UseCache || CheckPositionRule(options, node, k, NodeCount, true))
                        {
                            if (!options.AllowSplitDelivery || CheckPrecedence(options, node, k, NodeCount, true))
                            {
                                cost = CostWithInsertion(options, node, k, true);
                                // Values above 9.5e+99 are the infeasible marker from
                                // CostWithInsertion.
                                if (!(cost > 9.5e+99))
                                {
                                    if (Cost == -1d)
                                        ComputeTotalCost(options);

                                    cost -= Cost;

                                    accepted = AcceptedBySchedule(options, node, k, ref calculator, ref prepared);

                                    if (accepted && cost < best)
                                    {
                                        if (checkRange)
                                        {
                                            if (IsFeasibleRange(options, -1, -1, node, k))
                                            {
                                                position = k;
                                                best = cost;
                                            }
                                        }
                                        else
                                        {
                                            position = k;
                                            best = cost;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            if (position == -1)
                return 1e+100;

            return best;
        }

        //Moves the single node that gives the largest saving to its best position
        private double RelocateBest(FleetCalculationOptions options)
        {
            double[][] costMatrix = options.CostMatrix;
            // best starts at SearchConstants.Tolerance, so a move is taken only when its change is
            // below that value.
            double best = SearchConstants.Tolerance;
            double insertCost, removeGain, cheapest;
            int from = -1;
            int to = -1;
            int last = NodeCount - 1;
            int count = NodeCount;

            // Four or fewer nodes leave at most two stops, and nothing is relocated.
            if (NodeCount <= 4)
                return 0d;

            for (int k = 1; k < last; k++)
            {
                double[] row = costMatrix[Nodes[k]];
                // removeGain is what taking Nodes[k] out saves: c(k-1, k) + c(k, k+1) - c(k-1,
                // k+1).
                removeGain = costMatrix[Nodes[k - 1]][Nodes[k]] + row[Nodes[k + 1]] - costMatrix[Nodes[k - 1]][Nodes[k + 1]];
                cheapest = double.MaxValue;
                int target = 0;

                for (int j = 1; j < count; j++)
                {
                    // Targets j from k - 1 to k + 1 are skipped. The others are priced on the
                    // route as it is, with node k still in it.
                    if (k < j - 1 || k > j + 1)
                    {
                        // Example: c(j-1, k) 3 + c(k, j) 4 - c(j-1, j) 5 = 2, and against a
                        // removeGain of 6 the move changes the cost by -4.
                        insertCost = costMatrix[Nodes[j - 1]][Nodes[k]] + row[Nodes[j]] - costMatrix[Nodes[j - 1]][Nodes[j]];
                        if (insertCost < cheapest)
                        {
                            cheapest = insertCost;
                            target = j;
                        }
                    }
                }

                if (cheapest - removeGain < best)
                {
                    from = k;
                    to = target;
                    best = cheapest - removeGain;
                }
            }

            // The move is applied as a delete and a reinsert. Removing from shifts later positions
            // left, so a target after it is decreased by one. Example: from 2 and to 5 put the
            // node at 4 of the shortened list, between the nodes originally at 4 and 5.
            if (from >= 0)
            {
                // The counters, totals and Revision stay as they are, since the same nodes stay on
                // the route.
                if (Cost != -1d)
                    Cost += best;

                cachedHash = uint.MaxValue;

                short node = Nodes[from];

                for (int k = from; k < NodeCount - 1; k++)
                    Nodes[k] = Nodes[k + 1];

                if (from < to)
                    to--;

                for (int k = NodeCount - 2; k >= to; k--)
                    Nodes[k + 1] = Nodes[k];

                Nodes[to] = node;
                return best;
            }
            return 0d;
        }

        //Applies the best 2-opt move (reversal of a part of the route)
        private double TwoOptBest(FleetCalculationOptions options)
        {
            double best = 0d;
            double delta;
            double[][] costMatrix = options.CostMatrix;
            bool found;
            // ValidateInput selects the closed-form matrix delta; without it, each candidate is
            // priced with CostOfReversal minus the current cost.
            bool useMatrix = options.ValidateInput;
            int from = 0;
            int to = 0;
            int limit = NodeCount - 3;
            int end = NodeCount - 1;
            double[] fromRow = null;
            double[] nextRow = null;

            if (NodeCount <= 4)
                return 0d;

            found = false;

            // i runs to NodeCount - 4 and j from i + 2 to NodeCount - 2. The reversed range is [i
            // + 1, j], so the first and last entries do not move.
            for (short i = 0; i < limit; i++)
            {
                if (useMatrix)
                {
                    fromRow = costMatrix[Nodes[i]];
                    nextRow = costMatrix[Nodes[i + 1]];
                }

                for (short j = (short)(i + 2); j < end; j++)
                {
                    if (!options.UseCache || CheckSwapPrecedence(options, i + 1, j))
                    {
                        if (useMatrix)
                        {
                            // Replaces legs i to i + 1 and j to j + 1 with legs i to j and i + 1
                            // to j + 1; the formula prices only these four end legs. Example:
                            // removing 4 + 6 and adding 3 + 5 gives -2.
                            delta = -fromRow[Nodes[i + 1]] + -costMatrix[Nodes[j]][Nodes[j + 1]] + fromRow[Nodes[j]] + nextRow[Nodes[j + 1]];
                        }
                        else
                        {
                            if (Cost == -1d)
                                ComputeTotalCost(options);

                            delta = CostOfReversal(options, (short)(i + 1), j, true) - Cost;
                        }

                        // best starts at 0, so only a negative delta lower than any found before
                        // is kept.
                        if (delta < best)
                        {
                            from = i;
                            to = j;
                            best = delta;
                            found = true;
                        }
                    }
                }
            }

            if (found)
            {
                short tmp;

                // Swaps inward from both ends to reverse [from + 1, to]. Example with from 0 and
                // to 3: entries 1 and 3 swap, then both indexes reach 2 and the loop stops.
                if (from < to)
                {
                    while (++from < to)
                    {
                        tmp = Nodes[from];
                        Nodes[from] = Nodes[to];
                        Nodes[to--] = tmp;
                    }
                }
                else
                {
                    while (++to < from)
                    {
                        tmp = Nodes[to];
                        Nodes[to] = Nodes[from];
                        Nodes[from--] = tmp;
                    }
                }

                if (Cost != -1d)
                    Cost += best;

                cachedHash = uint.MaxValue;
                return best;
            }
            return 0d;
        }

        /// <summary>
        /// Improves the route in place and returns the summed cost change. A route with fewer edits
        /// than minRevision since its last run is skipped, and a run resets Revision to 0.
        /// </summary>
        internal double Optimize(FleetResult result, SampleBuffer buffer, bool quick, bool repeat, short minRevision)
        {
            if (Revision < minRevision)
                return 0d;

            Revision = 0;

            FleetCalculationOptions options = result.Options;
            // complex is set by loading under a non-basic setting, cargo, split delivery, a
            // schedule, an evaluator, UseCache, the SegmentBased solver or ReportProgress. Such
            // routes go to RelocateSegments, whose reinsertion runs the rule checks. Other routes
            // use TwoOptBest and RelocateBest, and their loop is always repeated.
            bool complex = options.TimeWindowCost != TimeWindowCostOptions.BasicCost && LoadingCount > 0
                || (CargoCount > 0 || options.AllowSplitDelivery || options.Schedule != null || options.Evaluator != null
                    || options.UseCache || options.Solver == ComputeMode.SegmentBased)
                || options.ReportProgress;

            if (!complex)
                repeat = true;

            double total = 0d;
            double change;

            do
            {
                if (complex)
                {
                    // 2-opt is left out whenever there is cargo, a schedule or split delivery,
                    // since TwoOptBest checks none of capacity, schedule or priorities.
                    if (CargoCount > 0 || options.Schedule != null || options.AllowSplitDelivery)
                        change = 0d;
                    else
                        change = TwoOptBest(options);

                    if (change == 0d)
                        change += RelocateSegments(result, buffer, true);
                }
                else
                {
                    change = TwoOptBest(options);

                    if (change == 0d)
                        change += RelocateBest(options);
                }

                if (change != 0d)
                    total += change;
            } while (repeat && change < SearchConstants.Tolerance);

            return total;
        }

        //Removes segments of the route and reinserts their nodes one by one at their best positions
        private double RelocateSegments(FleetResult result, SampleBuffer buffer, bool limitLength)
        {
            FleetCalculationOptions options = result.Options;
            double best = SearchConstants.Tolerance;
            double delta, cost;
            short start, maxLength, i, k, length, pos;
            // last is the last stop index. Segments start from 1 to last, have 2 to 4 nodes when
            // limitLength is set, and end before last. Example: NodeCount 8 gives last 6, lengths
            // 2 to 4 at start 1 and only length 2 at start 4.
            short last = (short)(NodeCount - 2);
            bool found = false;
            // Cost of the unchanged route; each trial is measured against it.
            double baseCost = ComputeTotalCost(options);
            // When positive, the vehicle duration limit serves as maxCost for FindBestPosition, so
            // a reinsertion that would push the route's cost past it finds no position.
            double durationLimit = GetDurationLimit(options);
            FleetRouteCalculator calculator = null;
            FleetRoute trial = default(FleetRoute);

            if (NodeCount <= 4)
                return 0d;

            // A calculator is needed only for schedule checks, and one is shared by all trials.
            if (options.Schedule != null)
                calculator = new FleetRouteCalculator(options);

            for (start = 1; start <= last; start++)
            {
                maxLength = (short)(last - start);

                if (limitLength && maxLength > 4)
                    maxLength = 4;

                for (length = 2; length <= maxLength; length++)
                {
                    // The trial copies this route into buffer.PrimaryShorts, so the trial's Nodes
                    // is that buffer and this route's own Nodes stays untouched during the search.
                    Copy(ref trial, buffer.PrimaryShorts);
                    // routeIndex -1 leaves the NodeLocations table unchanged for the trial. The -1
                    // cost change is not applied, since Copy left the trial's cost unknown.
                    trial.RemoveNodes(result, -1, start, length, 1, -1d);
                    // Reinsertion is tried only while the change from the removal alone is below
                    // best.
                    delta = trial.ComputeTotalCost(options) - baseCost;

                    if (!(delta >= best))
                    {
                        // The removed nodes are read from this route's unchanged array and
                        // reinserted from the last to the first, each at its cheapest legal
                        // position in the trial. The loop breaks at the first node with no
                        // position, which leaves k at 0 or above.
                        for (k = (short)(length - 1); k >= 0; k--)
                        {
                            cost = trial.FindBestPosition(options, Nodes[k + start], calculator, durationLimit, out pos);
                            delta += cost;

                            if (pos < 0)
                                break;

                            trial.AddNode(result, -1, Nodes[k + start], pos, cost);
                        }

                        // A full reinsertion leaves k at -1. An accepted trial's buffer is swapped
                        // into TertiaryShorts, so the next Copy writes into the other array and
                        // the best order survives.
                        if (delta < best && k == -1)
                        {
                            if (!options.UseCache || trial.CheckAllPositionRules(options))
                            {
                                if (!options.AllowSplitDelivery || trial.HasValidPriorities(options))
                                {
                                    found = true;
                                    best = delta;

                                    short[] swap = buffer.TertiaryShorts;
                                    buffer.TertiaryShorts = buffer.PrimaryShorts;
                                    buffer.PrimaryShorts = swap;
                                }
                            }
                        }
                    }
                }
            }

            if (found)
            {
                // All nodes were put back, so NodeCount is unchanged and the best order is copied
                // from TertiaryShorts; entry 0 is not copied.
                for (i = 1; i < NodeCount; i++)
                    Nodes[i] = buffer.TertiaryShorts[i];

                if (Cost != -1d)
                    Cost += best;

                cachedHash = uint.MaxValue;
            }

            if (!found)
                return 0d;

            return best;
        }

        /// <summary>
        /// Checksums the used nodes through options.Checksummer and adds StopIndex, so the same
        /// order on another vehicle usually hashes differently; the uint addition wraps. The value
        /// is cached until a change resets cachedHash to uint.MaxValue.
        /// </summary>
        internal uint GetRouteHash(FleetCalculationOptions options)
        {
            if (cachedHash != uint.MaxValue)
                return cachedHash;

            cachedHash = options.Checksummer.Compute(Nodes, NodeCount);

            if (StopIndex >= 0)
                cachedHash += (uint)StopIndex;

            return cachedHash;
        }

        /// <summary>
        /// Joins Cost, NodeCount and TotalVolume with label texts from the resource table.
        /// </summary>
        public override string ToString()
        {
            return Resources.StringTable.GetString164() + Cost + Resources.StringTable.GetString165() + NodeCount + Resources.StringTable.GetString166() + TotalVolume;
        }

        /// <summary>
        /// Tells CanAllowCargo how to judge capacity: for a node already on the route, a node about
        /// to be added at a position, or a node about to be removed from a position.
        /// </summary>
        public enum CargoAllowedOperations
        {
            ExistingNodeCheck = 0,
            NodeAddCheck = 1,
            NodeRemoveCheck = 2
        }

        /// <summary>
        /// Flags for IsValid. All is the OR of the six checks: 1 + 2 + 4 + 8 + 16 + 32 = 63.
        /// </summary>
        [Flags]
        public enum IsValidChecks
        {
            TimeWindows = 1,
            MaxCost = 2,
            Constraints = 4,
            Capacity = 8,
            Positions = 16,
            LegalCargo = 32,
            All = 63
        }
    }
}
