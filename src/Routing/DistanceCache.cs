/*
 * Caches travel costs between road-graph node pairs so repeated matrix requests for the same stops
 * can be answered without recomputing, and wraps a set of route chains as a list with fleet-wide
 * totals. DistanceCache keeps one ProfileCache per distinct network and option set. Each request
 * finds or creates that profile and checks that every ordered stop pair is stored; it then either
 * builds the matrix from stored entries or asks the calculator and records what comes back.
 * Entries are appended unsorted and only sorted and deduplicated on the next lookup, and trimming
 * against MaxEntries drops the oldest profiles first. RouteList holds its own copy of the chains
 * and recomputes per-route sums on each property read.
 */
using System;
using System.Collections.Generic;
using Resources;
using RenroRo.FleetRoute;
using RenroRo.Network;

namespace Routing
{
#pragma warning disable 1591
    
    /// <summary>
    /// Lookups can sort and rebuild a profile's entry list, so even read-style calls change state
    /// here.
    /// </summary>
    internal class DistanceCache
    {
        /// <summary>
        /// One stored cost for a directed node pair; -1 in Distance or Time marks a value that was
        /// not supplied, as when only one of the two is computed for the active route kind.
        /// </summary>
        private struct MatrixEntry
        {
            public double Distance;
            public double Time;
            public int From;
            public int To;
            /// <summary>
            /// Leaves both costs at -1, the not-known marker used across the cache.
            /// </summary>
            public MatrixEntry(int from, int to)
            {
                From = from;
                To = to;
                Time = -1;
                Distance = -1;
            }
            public MatrixEntry(int from, int to,double distance,double time)
            :this(from,to)
            {
                Time = time;
                Distance = distance;
            }
        }
        
        /// <summary>
        /// Holds the entries for one network and option set as a flat list kept in (From, To) order
        /// after Normalize, so lookups are binary searches over that list.
        /// </summary>
        private class ProfileCache
        {
            
            private List<MatrixEntry> entries;
            
            private EntryComparer comparer;
            
            /// <summary>
            /// True only while entries is sorted and free of repeated pairs; every Store clears it,
            /// and the next TryGet or Contains restores it.
            /// </summary>
            private bool sorted;
            
            public RouteOptions Options;
            
            public App.Routing.RoadGraph Network;
            
            /// <summary>
            /// Reused scratch value for Store and the searches; MatrixEntry is a struct, so adding
            /// it to the list copies it, and later edits to probe do not alter stored entries.
            /// </summary>
            private MatrixEntry probe = new MatrixEntry(0, 0);
            
            public ProfileCache(App.Routing.FleetRouteCalculator calculator)
            {
                // This clone is the key that GetProfile later compares with Equals.
                Options = calculator.Options.Clone();
                Network = calculator.Network;
                entries = new List<MatrixEntry>();
                comparer = new EntryComparer();
            }

            
            /// <summary>
            /// Orders by From, then To, and ignores costs, so two entries for the same pair compare
            /// equal. EntryComparer applies the same order to BinarySearch, and the two must stay
            /// in step or searches will miss entries in the sorted list.
            /// </summary>
            private int CompareEntries(MatrixEntry a, MatrixEntry b)
            {
                if (a.From < b.From)
                {
                    return -1;
                }
                if (a.From > b.From)
                {
                    return 1;
                }
                if (a.To < b.To)
                {
                    return -1;
                }
                if (a.To > b.To)
                {
                    return 1;
                }
                return 0;
            }

            
            private bool HasDuplicates
            {
                get
                {
                    for (int i = 0; i < entries.Count - 1; i++)
                    {
                        if (entries[i].To == entries[i + 1].To && entries[i].From == entries[i + 1].From)
                        {
                            return true;
                        }
                    }
                    return false;
                }
            }

            
            /// <summary>
            /// Sorts, then keeps one entry per pair by skipping over each run of equal pairs and
            /// taking its last element. Example: (1,2),(3,1),(1,2) sorts to (1,2),(1,2),(3,1); at
            /// i=0 the while loop moves to i=1 and adds that entry, then i=2 adds (3,1), leaving
            /// two entries. List.Sort is not stable, so which of two costs stored for one pair
            /// survives is not tied to the order they were stored in.
            /// </summary>
            public void Normalize()
            {
                if (!sorted)
                {
                    entries.Sort(new Comparison<MatrixEntry>(CompareEntries));

                    List<MatrixEntry> unique = new List<MatrixEntry>();
                    for (int i = 0; i < entries.Count; i++)
                    {
                        while (i < entries.Count - 1 &&
                               (entries[i].To == entries[i + 1].To && entries[i].From == entries[i + 1].From))
                        {
                            i++;
                        }
                        unique.Add(entries[i]);
                    }
                    entries = unique;
                    sorted = true;
                }
            }

            
            public int EntryCount
            {
                get { return entries.Count; }
            }

            
            /// <summary>
            /// Self pairs are never stored, because TryGet and Contains answer them directly.
            /// Appending without a search keeps stores cheap; duplicates are removed later by
            /// Normalize.
            /// </summary>
            public void Store(int from, int to, double distance, double time)
            {
                if (from == to) return;
                probe.From = from;
                probe.To = to;
                probe.Time = time;
                probe.Distance = distance;
                entries.Add(probe);
                sorted = false;
            }

            
            /// <summary>
            /// A pair of equal nodes yields zero distance and time without a search. A missing pair
            /// yields -1 for both and false, and a found entry can still hold -1 in whichever cost
            /// was not stored.
            /// </summary>
            public bool TryGet(int from, int to, out double distance, out double time)
            {
                if (from == to)
                {
                    distance = time = 0;
                    return true;
                }
                if (!sorted)
                {
                    Normalize();
                }
                probe.From = from;
                probe.To = to;

                // Only From and To of probe matter to the comparer, so costs left in probe by
                // earlier calls have no effect.
                int index = entries.BinarySearch(probe, comparer);
                if (index < 0)
                {
                    distance = time = -1;
                    return false;
                }
                time = entries[index].Time;
                distance = entries[index].Distance;
                return true;
            }

            
            /// <summary>
            /// Checks presence only; the matching entry may hold -1 for either cost.
            /// </summary>
            public bool Contains(int from, int to)
            {
                if (from == to) return true;

                if (!sorted)
                {
                    Normalize();
                }
                probe.From = from;
                probe.To = to;
                probe.Time = -1;
                probe.Distance = -1;

                int index = entries.BinarySearch(probe, comparer);
                if (index < 0)
                {
                    return false;
                }
                return true;
            }

            
            /// <summary>
            /// The index refers to the list's current order, which is sorted only if Normalize has
            /// run since the last Store.
            /// </summary>
            public void RemoveEntry(int index)
            {
                entries.RemoveAt(index);
            }

            
            /// <summary>
            /// Trim uses this on the tail of the list. The sorted flag is left alone because
            /// removing a range from a sorted, duplicate-free list keeps it that way.
            /// </summary>
            public void RemoveRange(int index, int count)
            {
                entries.RemoveRange(index, count);
            }
            
            internal class EntryComparer : IComparer<MatrixEntry>
            {
                public int Compare(MatrixEntry a, MatrixEntry b)
                {
                    if (a.From < b.From)
                    {
                        return -1;
                    }
                    if (a.From > b.From)
                    {
                        return 1;
                    }
                    if (a.To < b.To)
                    {
                        return -1;
                    }
                    if (a.To > b.To)
                    {
                        return 1;
                    }
                    return 0;
                }
            }
        }
        
        /// <summary>
        /// Profiles in creation order; Trim relies on index 0 being the oldest one still held.
        /// </summary>
        private List<ProfileCache> profiles;
        
        /// <summary>
        /// Limit on the summed entry count of all profiles, enforced by Trim; ten million unless
        /// the constructor sets another value.
        /// </summary>
        private int maxEntries = 10000000;
        
        /// <summary>
        /// When false, GetMatrix and GetDistanceMatrix call the calculator directly and neither
        /// read nor write profiles.
        /// </summary>
        private bool useCache = true;

        
        public int MaxEntries
        {
            get { return maxEntries; }
        }
        
        public bool UseCache
        {
            get { return useCache; }
            set { useCache = value; }
        }

        
        public DistanceCache()
        {
            profiles = new List<ProfileCache>();
        }

        
        public DistanceCache(int maxEntries)
            :
                this()
        {
            this.maxEntries = maxEntries;
        }
        
        /// <summary>
        /// Checks both directions for each pair of stops, because stored entries are directional.
        /// With n stops this makes n(n-1) Contains calls, for example 12 with four stops, and the
        /// first call may also run Normalize. Zero or one stop passes at once.
        /// </summary>
        private bool HasAllPairs(App.Routing.FleetRouteCalculator calculator, RouteStop[] stops, ProfileCache profile)
        {
            for (int i = 0; i < stops.Length - 1; i++)
            {
                for (int j = i + 1; j < stops.Length; j++)
                {
                    var forward = profile.Contains(stops[i].NodeIndex, stops[j].NodeIndex);
                    var backward = profile.Contains(stops[j].NodeIndex, stops[i].NodeIndex);

                    if (!forward || !backward)
                    {
                        return false;
                    }
                }
            }
            return true;
        }
        
        /// <summary>
        /// Asks the calculator for the full matrix and records each off-diagonal cell. Under the
        /// Distance route kind a cell is stored as distance, under Shortest as time, and under any
        /// other kind it is not stored. A null matrix is returned without storing anything.
        /// </summary>
        private double[][] ComputeDistanceMatrix(App.Routing.FleetRouteCalculator calculator, RouteStop[] stops, ProfileCache profile)
        {
            var matrix = calculator.GetAccuracyMatrix(stops, DistanceMatrixAccuracy.Accurate);
            if (matrix == null) return null;
            for (int i = 0; i < matrix.Length; i++)
            {
                for (int j = 0; j < matrix[i].Length; j++)
                {
                    if (i == j)
                    {
                        continue;
                    }
                    if (calculator.Options.GetRouteKind() == ComputeMode.Distance)
                    {
                        profile.Store(stops[i].NodeIndex, stops[j].NodeIndex, matrix[i][j], -1d);
                    }
                    else
                    {
                        if (calculator.Options.GetRouteKind() == ComputeMode.Shortest)
                        {
                            profile.Store(stops[i].NodeIndex, stops[j].NodeIndex, -1d, matrix[i][j]);
                        }
                    }
                }
            }
            return matrix;
        }
        
        /// <summary>
        /// Each Coordinate cell carries distance in X and time in Y, the layout BuildPairMatrix
        /// reads back. Cells are stored only under the Best route kind.
        /// </summary>
        private Coordinate[][] ComputePairMatrix(App.Routing.FleetRouteCalculator calculator, RouteStop[] stops, ProfileCache profile)
        {
            var matrix = calculator.GetCostPairMatrixForRouteAccuracy(stops, DistanceMatrixAccuracy.Accurate);
            if (matrix == null) return null;
            for (int i = 0; i < matrix.Length; i++)
            {
                for (int j = 0; j < matrix[i].Length; j++)
                {
                    if (i == j)
                    {
                        continue;
                    }
                    if (calculator.Options.GetRouteKind() == ComputeMode.Best)
                    {
                        profile.Store(stops[i].NodeIndex, stops[j].NodeIndex, matrix[i][j].X, matrix[i][j].Y);
                    }
                }
            }
            return matrix;
        }
        
        /// <summary>
        /// Matches on a reference-equal network and on Equals of the options. The loop does not
        /// stop early, so if several profiles match, the last one wins. A miss creates and appends
        /// a new profile, which becomes the newest and so the last to be trimmed.
        /// </summary>
        private ProfileCache GetProfile(App.Routing.FleetRouteCalculator calculator)
        {
            ProfileCache profile = null;
            for (int i = 0; i < profiles.Count; i++)
            {
                if (profiles[i].Network == calculator.Network && calculator.Options.Equals(profiles[i].Options))
                {
                    profile = profiles[i];
                }
            }
            if (profile == null)
            {
                profile = new ProfileCache(calculator);
                profiles.Add(profile);
            }
            return profile;
        }
        
        /// <summary>
        /// Fills an n-by-n matrix from stored entries, and diagonal cells come out as 0 from
        /// TryGet. Under Distance each cell is the stored distance, and under Shortest the stored
        /// time. For any other mode cells keep the 0 they were allocated with.
        /// </summary>
        private double[][] BuildDistanceMatrix(ComputeMode mode, ProfileCache profile, RouteStop[] stops)
        {
            var result = new double[stops.Length][];
            {
                double distance, time;
                
                for (int i = 0; i < result.Length; i++)
                {
                    result[i] = new double[stops.Length];
                    for (int j = 0; j < result[i].Length; j++)
                    {
                        profile.TryGet(stops[i].NodeIndex, stops[j].NodeIndex, out distance, out time);
                        if (mode == ComputeMode.Distance)
                        {
                            result[i][j] = distance;
                        }
                        else if (mode == ComputeMode.Shortest)
                        {
                            result[i][j] = time;
                        }
                    }
                }
            }
            return result;
        }
        
        /// <summary>
        /// Writes distance to X and time to Y, the layout ComputePairMatrix stores from; diagonal
        /// cells get 0 for both.
        /// </summary>
        private Coordinate[][] BuildPairMatrix(ProfileCache profile, RouteStop[] stops)
        {
            var result = new Coordinate[stops.Length][];
            {
                double distance, time;
                
                for (int i = 0; i < result.Length; i++)
                {
                    result[i] = new Coordinate[stops.Length];
                    for (int j = 0; j < result[i].Length; j++)
                    {
                        profile.TryGet(stops[i].NodeIndex, stops[j].NodeIndex, out distance, out time);

                        result[i][j].X = distance;
                        result[i][j].Y = time;
                    }
                }
            }
            return result;
        }

        
        /// <summary>
        /// Recomputed by scanning every profile on each read.
        /// </summary>
        private int TotalEntries
        {
            get
            {
                int total = 0;
                for (int i = 0; i < profiles.Count; i++)
                {
                    total += profiles[i].EntryCount;
                }
                return total;
            }
        }

        
        /// <summary>
        /// Trims until the summed entry count is at most MaxEntries, always taking from
        /// profiles[0], the earliest-created profile still held. When the excess is larger than
        /// that profile, the whole profile is dropped. Otherwise only that many entries are removed
        /// from the end of its current list. Example: with a limit of 10, a total of 14 and a first profile
        /// holding 3, that profile is dropped (total 11), then the next profile loses its last
        /// entry.
        /// </summary>
        private void Trim()
        {
            int count = TotalEntries;

            while (count > maxEntries)
            {
                // Each pass lowers count either by the whole first profile or by exactly the
                // excess, so the loop ends once count is at most maxEntries.
                int excess = count - maxEntries;
                if (excess > profiles[0].EntryCount)
                {
                    count -= profiles[0].EntryCount;
                    profiles.RemoveAt(0);
                }
                else
                {
                    // When excess equals the profile's whole size, this branch empties the profile
                    // but keeps it in the list.
                    profiles[0].RemoveRange(profiles[0].EntryCount - excess, excess);
                    count -= excess;
                }
            }
        }
        
        /// <summary>
        /// Returns the distance and time pair matrix for the stops in their given order. Stored
        /// entries are used only when the route kind is Best and every ordered pair is present.
        /// Otherwise the calculator computes the matrix, and ComputePairMatrix records it when the
        /// kind is Best.
        /// </summary>
        public Coordinate[][] GetMatrix(App.Routing.FleetRouteCalculator calculator, RouteStop[] stops)
        {
            if (!useCache)
            {
                return calculator.GetCostPairMatrixForRouteAccuracy(stops, DistanceMatrixAccuracy.Accurate);
            }

            var profile = GetProfile(calculator);
            if (!HasAllPairs(calculator, stops, profile) || calculator.Options.GetRouteKind() != ComputeMode.Best)
            {
                return ComputePairMatrix(calculator, stops, profile);
            }
            var matrix = BuildPairMatrix(profile, stops);
            // Trimming runs only when the matrix was served from stored entries. A computed matrix
            // returns earlier, so its new entries are trimmed on a later cache hit.
            Trim();
            return matrix;

        }

        
        /// <summary>
        /// The matrix is served from stored entries only for the Distance and Shortest route kinds,
        /// which are the two kinds ComputeDistanceMatrix records. For other kinds it is computed
        /// afresh on every call.
        /// </summary>
        public double[][] GetDistanceMatrix(App.Routing.FleetRouteCalculator calculator, RouteStop[] stops)
        {
            if (!useCache)
            {
                return calculator.GetAccuracyMatrix(stops, DistanceMatrixAccuracy.Accurate);
            }

            var profile = GetProfile(calculator);
            if (!HasAllPairs(calculator, stops, profile) ||
                (calculator.Options.GetRouteKind() != ComputeMode.Distance && calculator.Options.GetRouteKind() != ComputeMode.Shortest))
            {
                return ComputeDistanceMatrix(calculator, stops, profile);
            }
            var matrix = BuildDistanceMatrix(calculator.Options.GetRouteKind(), profile, stops);
            Trim();
            return matrix;
        }
        
        /// <summary>
        /// Puts start at row and column 0 with the stops after it, so the result has stops.Length +
        /// 1 rows and stop k sits at index k + 1.
        /// </summary>
        public Coordinate[][] GetMatrixFrom(App.Routing.FleetRouteCalculator calculator, RouteStop start, RouteStop[] stops)
        {
            List<RouteStop> all = new List<RouteStop>();
            all.Add(start);
            all.AddRange(stops);
            return GetMatrix(calculator, all.ToArray());
        }
        
        /// <summary>
        /// Uses the same layout as GetMatrixFrom, for single-value matrices.
        /// </summary>
        public double[][] GetDistanceMatrixFrom(App.Routing.FleetRouteCalculator calculator, RouteStop start, RouteStop[] stops)
        {
            List<RouteStop> all = new List<RouteStop>();
            all.Add(start);
            all.AddRange(stops);
            return GetDistanceMatrix(calculator, all.ToArray());
        }
    }
    
    /// <summary>
    /// List of route chains that also carries the search result, cost model, options and distance
    /// matrix. Totals are recomputed from the chains on each read.
    /// </summary>
    internal class RouteList : IList<RouteChain>
    {
        private List<RouteChain> routes;

        /// <summary>
        /// Returns a new array on each read, so writes to it do not reach the list.
        /// </summary>
        public RouteChain[] RouteArray
        {
            get { return routes.ToArray(); }
        }

        /// <summary>
        /// Joins string-table text with the route count, with TotalCost after it. When there are no
        /// routes another table entry takes the count's place, and the break count is appended only
        /// when it is above zero.
        /// </summary>
        public override string ToString()
        {
            string text = "" + StringTable.GetString194() + (routes == null || routes.Count == 0 ? StringTable.GetString195() : routes.Count.ToString()) +
                         StringTable.GetString196() + TotalCost;

            if (TotalBreaks > 0)
            {
                text += StringTable.GetString197() + TotalBreaks;
            }
            return text;
        }

        public FleetResult Result
        {
            get { return result; }
            internal set { result = value; }
        }

        public App.Routing.FleetSearch CostModel
        {
            get { return costModel; }
            internal set { costModel = value; }
        }

        /// <summary>
        /// Returns true as soon as any chain reports a flagged segment.
        /// </summary>
        public bool HasFaults()
        {
            for (int i = 0; i < routes.Count; i++)
            {
                if (routes[i].HasFlaggedSegment())
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True when no chain fails IsValid, including when there are no chains.
        /// </summary>
        public bool AllFeasible()
        {
            foreach (var r in routes)
            {
                if (!r.IsValid())
                {
                    return false;
                }
            }
            return true;
        }

        public App.Routing.FleetRouteCalculator.FleetRouteOptions Mode
        {
            get { return mode; }
        }

        public double[][] Distances
        {
            get { return distances; }
        }

        /// <summary>
        /// Sum of ReserveDuration over the chains; zero when there are none.
        /// </summary>
        public TimeSpan TravelTime
        {
            get
            {
                TimeSpan total = TimeSpan.Zero;
                if (routes == null || routes.Count == 0)
                {
                    return total;
                }
                for (int s = 0; s < routes.Count; s++)
                {
                    total += routes[s].ReserveDuration();
                }
                return total;
            }
        }

        public TimeSpan Duration
        {
            get { return GetDuration(false); }
        }

        /// <summary>
        /// Sums each chain's TotalDistance(). The TotalDistance property further down sums
        /// TotalPenalty() instead, so the two are different figures.
        /// </summary>
        public double TotalCost
        {
            get
            {
                if (routes == null || routes.Count == 0)
                {
                    return 0d;
                }
                double total = 0d;
                for (int s = 0; s < routes.Count; s++)
                {
                    total += routes[s].TotalDistance();
                }
                return total;
            }
        }

        public double TotalSeconds
        {
            get
            {
                if (routes == null || routes.Count == 0)
                {
                    return 0d;
                }
                double total = 0d;
                for (int s = 0; s < routes.Count; s++)
                {
                    total += routes[s].WeightedSeconds();
                }
                return total;
            }
        }

        /// <summary>
        /// Sum of BaseDuration over the chains; AverageSpeed divides by this.
        /// </summary>
        public TimeSpan ServiceTime
        {
            get
            {
                TimeSpan total = TimeSpan.Zero;
                if (routes == null || routes.Count == 0)
                {
                    return total;
                }
                for (int s = 0; s < routes.Count; s++)
                {
                    total += routes[s].BaseDuration();
                }
                return total;
            }
        }

        /// <summary>
        /// The reversed flag is passed to each chain's ComputeDuration; the Duration property uses
        /// false.
        /// </summary>
        public TimeSpan GetDuration(bool reversed)
        {
            TimeSpan total = TimeSpan.Zero;
            if (routes == null || routes.Count == 0)
            {
                return total;
            }
            for (int s = 0; s < routes.Count; s++)
            {
                total += routes[s].ComputeDuration(reversed);
            }
            return total;
        }

        /// <summary>
        /// Converts TotalDistance from the network's ElevationUnit to kilometres, divides by
        /// ServiceTime in hours, and converts the km/h result to the network's speed measure.
        /// Example: 120 km over two hours of service time gives 60 km/h before the last conversion.
        /// Returns -1 when there are no chains.
        /// </summary>
        public double AverageSpeed
        {
            get
            {
                if (routes == null || routes.Count == 0)
                {
                    return -1d;
                }
                App.Routing.RoadGraph network = Vehicle;
                var km = network.DistanceGrid.ConvertDistance(TotalDistance, network.ElevationUnit, Unit.Kilometer);
                var hours = ServiceTime.TotalSeconds / 3600d;
                return network.DistanceGrid.ConvertSpeed(km / hours, SpeedUnit.KmPerHour, network.SpeedMeasure());
            }
        }

        public double TotalDistance
        {
            get
            {
                if (routes == null || routes.Count == 0)
                {
                    return 0d;
                }
                double total = 0d;
                for (int s = 0; s < routes.Count; s++)
                {
                    total += routes[s].TotalPenalty();
                }
                return total;
            }
        }

        public double GetCost(SearchLimits limits)
        {
            if (routes == null || routes.Count == 0)
            {
                return 0d;
            }
            double cost = 0d;
            for (int s = 0; s < routes.Count; s++)
            {
                cost += routes[s].ComputeCost(limits);
            }
            return cost;
        }

        /// <summary>
        /// Built from TotalSeconds, so it reflects each chain's WeightedSeconds rather than the
        /// TimeSpan sums above.
        /// </summary>
        public TimeSpan TotalTime
        {
            get { return TimeSpan.FromSeconds(TotalSeconds); }
        }

        /// <summary>
        /// One segment list per chain, in list order.
        /// </summary>
        public RoadDescriptionList[] GetStops()
        {
            RoadDescriptionList[] stops = new RoadDescriptionList[Count];
            for (int s = 0; s < routes.Count; s++)
            {
                stops[s] = routes[s].Segments();
            }
            return stops;
        }

        /// <summary>
        /// Network of the first non-null chain; null when there is none.
        /// </summary>
        public App.Routing.RoadGraph Vehicle
        {
            get
            {
                if (routes == null || routes.Count == 0)
                {
                    return null;
                }
                for (int i = 0; i < routes.Count; i++)
                {
                    if (routes[i] != null)
                    {
                        return routes[i].Network();
                    }
                }
                return null;
            }
        }

        public int TotalStops
        {
            get
            {
                if (routes == null || routes.Count == 0)
                {
                    return 0;
                }
                int total = 0;
                for (int s = 0; s < routes.Count; s++)
                {
                    total += routes[s].TotalItems();
                }
                return total;
            }
        }

        public int TotalUnserved
        {
            get
            {
                if (routes == null || routes.Count == 0)
                {
                    return 0;
                }
                int total = 0;
                for (int s = 0; s < routes.Count; s++)
                {
                    total += routes[s].TotalNodes();
                }
                return total;
            }
        }

        /// <summary>
        /// Sum of each chain's flagged count; ToString shows it only when it is above zero.
        /// </summary>
        public int TotalBreaks
        {
            get
            {
                int total = 0;
                foreach (var r in routes)
                {
                    total += r.FlaggedCount();
                }
                return total;
            }
        }

        #region IList<RouteChain> Members

        /// <summary>
        /// These IList members forward straight to the inner list, so indices and exceptions are
        /// those of List&lt;RouteChain&gt;.
        /// </summary>
        public int IndexOf(RouteChain item)
        {
            return routes.IndexOf(item);
        }

        public void Insert(int index, RouteChain item)
        {
            routes.Insert(index, item);
        }

        public void RemoveAt(int index)
        {
            routes.RemoveAt(index);
        }

        public RouteChain this[int index]
        {
            get { return routes[index]; }
            set { routes[index] = value; }
        }

        #endregion

        #region ICollection<RouteChain> Members

        public void Add(RouteChain item)
        {
            routes.Add(item);
        }

        public void Clear()
        {
            routes.Clear();
        }

        public bool Contains(RouteChain item)
        {
            return routes.Contains(item);
        }

        public void CopyTo(RouteChain[] array, int arrayIndex)
        {
            routes.CopyTo(array, arrayIndex);
        }

        public int Count
        {
            get { return routes.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public bool Remove(RouteChain item)
        {
            return routes.Remove(item);
        }

        #endregion

        #region IEnumerable<RouteChain> Members

        public IEnumerator<RouteChain> GetEnumerator()
        {
            return routes.GetEnumerator();
        }

        #endregion

        #region IEnumerable Members

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return ((System.Collections.IEnumerable) routes).GetEnumerator();
        }

        #endregion

        private FleetResult result;
        private App.Routing.FleetSearch costModel;
        private App.Routing.FleetRouteCalculator.FleetRouteOptions mode;
        private double[][] distances;

        /// <summary>
        /// Copies the chains into a new List, so later changes to the passed array do not show
        /// here. The mode and distances are kept as the references given.
        /// </summary>
        public RouteList(RouteChain[] routes, App.Routing.FleetRouteCalculator.FleetRouteOptions mode, double[][] distances)
        {
            this.routes = new List<RouteChain>(routes);
            this.mode = mode;
            this.distances = distances;
        }
    }
}
