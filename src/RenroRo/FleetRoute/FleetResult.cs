using System;
using Routing;
using RenroRo.Shared;

namespace RenroRo.FleetRoute
{
    /// <summary>
    /// One plan of the fleet search: the routes, each from depot (node 0) to depot, and their
    /// total cost. TotalCost is the sum of every route's cost and fixed cost (GetMaxCostLimit);
    /// moves keep it up to date through AddToCost and RemoveRoute, and UpdateTotals recomputes it.
    /// NodeLocations gives for each node its route in the low 16 bits and its position above them.
    /// The parameterless constructor is for ObjectPool; CloneResult fills such an object.
    /// </summary>
    public class FleetResult
    {
        private FleetCalculationOptions options;

        private FleetRoute[] routes = new FleetRoute[0];

        private double totalCost;

        private int[] nodeLocations;

        private SampleBuffer cache;

        public FleetResult()
        {
        }

        /// <summary>
        /// An empty plan. capacity is the number of plans the search may record; a plan keeps
        /// no record of its own, so it is not stored.
        /// </summary>
        internal FleetResult(FleetCalculationOptions options, int capacity)
        {
            this.options = options;
        }

        internal FleetCalculationOptions Options
        {
            get { return options; }
        }

        /// <summary>
        /// Setting the routes does not recompute the totals: call Refresh or UpdateTotals.
        /// </summary>
        public FleetRoute[] Routes
        {
            get { return routes; }
            set { routes = value ?? new FleetRoute[0]; }
        }

        public short NrRoutes
        {
            get { return (short)routes.Length; }
        }

        public int[] NodeLocations
        {
            get { return nodeLocations; }
            set { nodeLocations = value; }
        }

        public double TotalCost
        {
            get { return totalCost; }
        }

        /// <summary>
        /// Work buffer for optimizing the routes in Refresh(true). It stays with this object when
        /// the object is cloned into or reused from a pool.
        /// </summary>
        internal SampleBuffer Cache
        {
            get { return cache; }
            set { cache = value; }
        }

        /// <summary>
        /// Stops on routes that have no vehicle while vehicles are given.
        /// </summary>
        public int UnassignedCount
        {
            get
            {
                if (options == null || options.Vehicles == null || options.Vehicles.Length == 0)
                    return 0;
                int count = 0;
                for (int r = 0; r < routes.Length; r++)
                {
                    if (routes[r].StopIndex < 0)
                    {
                        for (int i = 0; i < routes[r].NodeCount; i++)
                        {
                            if (routes[r].Nodes[i] != 0)
                                count++;
                        }
                    }
                }
                return count;
            }
        }

        /// <summary>
        /// True when every route keeps its deadlines.
        /// </summary>
        public bool IsWithinTimeWindows
        {
            get
            {
                for (int r = 0; r < routes.Length; r++)
                {
                    if (!routes[r].HasValidNodes(options))
                        return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Every stop is on a route and, unless partial service is allowed, every stop has a
        /// vehicle and the route count is within a set VehicleCount.
        /// </summary>
        public bool IsComplete()
        {
            bool[] seen = new bool[options.Constraints.Length];
            int count = 0;
            for (int r = 0; r < routes.Length; r++)
            {
                for (int i = 0; i < routes[r].NodeCount; i++)
                {
                    short node = routes[r].Nodes[i];
                    if (node != 0 && !seen[node])
                    {
                        seen[node] = true;
                        count++;
                    }
                }
            }
            if (count != options.Constraints.Length - 1)
                return false;
            if (options.AllowPartialService)
                return true;
            return UnassignedCount == 0 && (options.VehicleCount <= 0 || routes.Length <= options.VehicleCount);
        }

        /// <summary>
        /// Copy with routes of its own, taken from pool when it has one. NodeLocations is copied
        /// only with copyLocations; without it the copy has none.
        /// </summary>
        internal FleetResult CloneResult(ObjectPool<FleetResult> pool, bool copyLocations)
        {
            FleetResult copy = pool == null ? null : pool.Take();
            if (copy == null)
                copy = new FleetResult();
            copy.options = options;
            copy.totalCost = totalCost;
            copy.routes = new FleetRoute[routes.Length];
            for (int r = 0; r < routes.Length; r++)
                copy.routes[r] = routes[r].Clone();
            copy.nodeLocations = copyLocations && nodeLocations != null ? (int[])nodeLocations.Clone() : null;
            return copy;
        }

        internal void AddToCost(double costChange)
        {
            totalCost += costChange;
        }

        /// <summary>
        /// Drops route index; costChange is what that does to the total. The routes after it move
        /// down one place.
        /// </summary>
        internal void RemoveRoute(short index, double costChange)
        {
            FleetRoute[] rest = new FleetRoute[routes.Length - 1];
            Array.Copy(routes, 0, rest, 0, index);
            Array.Copy(routes, index + 1, rest, index, routes.Length - index - 1);
            routes = rest;
            totalCost += costChange;
            if (nodeLocations != null)
            {
                for (int r = index; r < routes.Length; r++)
                    routes[r].SetRouteIndices(r, this);
            }
        }

        /// <summary>
        /// True when the two routes stay valid with their vehicles exchanged; the cost limits are
        /// checked only with checkCost.
        /// </summary>
        internal bool CanSwapRoutes(short first, short second, bool checkCost)
        {
            return WithVehicle(first, routes[second].StopIndex).IsValidExceptCost(options, checkCost)
                && WithVehicle(second, routes[first].StopIndex).IsValidExceptCost(options, checkCost);
        }

        /// <summary>
        /// Exchanges the vehicles of the two routes; loads and costs are worked out again.
        /// </summary>
        internal void SwapRoutes(short first, short second)
        {
            FleetRoute a = WithVehicle(first, routes[second].StopIndex);
            FleetRoute b = WithVehicle(second, routes[first].StopIndex);
            totalCost -= RouteTotal(ref routes[first]) + RouteTotal(ref routes[second]);
            routes[first] = a;
            routes[second] = b;
            totalCost += RouteTotal(ref routes[first]) + RouteTotal(ref routes[second]);
        }

        // The nodes of route r on a new route with the given vehicle.
        private FleetRoute WithVehicle(short r, short vehicle)
        {
            FleetRoute route = new FleetRoute(options);
            route.StopIndex = vehicle;
            route.AddNodes(this, -1, routes[r].Nodes, 0, routes[r].NodeCount, 0, 0d);
            return route;
        }

        private double RouteTotal(ref FleetRoute route)
        {
            return route.ComputeTotalCost(options) + route.GetMaxCostLimit(options);
        }

        public void UpdateNodeLocations()
        {
            nodeLocations = new int[options.Constraints.Length];
            for (int r = 0; r < routes.Length; r++)
                routes[r].SetRouteIndices(r, this);
            nodeLocations[0] = -1;
        }

        /// <summary>
        /// Improves the routes changed at least minRevision times since their last optimization
        /// (FleetRoute.Optimize, with buffer as work space) and books the gain. Returns the
        /// change of the total, negative for a gain.
        /// </summary>
        internal double CalculateCostIncludingPenalty(SampleBuffer buffer, bool quick, bool repeat, short minRevision)
        {
            double change = 0d;
            for (short r = 0; r < routes.Length; r++)
            {
                double routeChange = routes[r].Optimize(this, buffer, quick, repeat, minRevision);
                if (routeChange != 0d)
                {
                    change += routeChange;
                    if (nodeLocations != null)
                        routes[r].SetRouteIndices(r, this);
                }
            }
            totalCost += change;
            return change;
        }

        /// <summary>
        /// Sum over the routes of their cost by costSetting, with their fixed costs when
        /// includeFixed.
        /// </summary>
        internal double GetTotalCost(TimeWindowCostOptions costSetting, bool includeFixed)
        {
            double total = 0d;
            for (int r = 0; r < routes.Length; r++)
            {
                total += routes[r].ComputeCostByOption(options, costSetting);
                if (includeFixed)
                    total += routes[r].GetMaxCostLimit(options);
            }
            return total;
        }

        /// <summary>
        /// Recomputes the total; with recomputeRoutes each route's cached cost is dropped first.
        /// NodeLocations is rebuilt when present.
        /// </summary>
        internal void UpdateTotals(bool recomputeRoutes)
        {
            totalCost = 0d;
            for (int r = 0; r < routes.Length; r++)
            {
                if (recomputeRoutes)
                    routes[r].Cost = -1d;
                totalCost += RouteTotal(ref routes[r]);
            }
            if (nodeLocations != null)
                UpdateNodeLocations();
        }

        internal void Refresh()
        {
            Refresh(false);
        }

        /// <summary>
        /// Brings costs, total and NodeLocations up to date; with optimize every route is first
        /// improved on its own.
        /// </summary>
        internal void Refresh(bool optimize)
        {
            if (optimize)
            {
                if (cache == null || cache.PrimaryShorts.Length < options.Constraints.Length + 2)
                    cache = new SampleBuffer(options.Constraints.Length + 2);
                for (int r = 0; r < routes.Length; r++)
                    routes[r].Optimize(this, cache, false, true, 1);
            }
            UpdateTotals(false);
            UpdateNodeLocations();
        }
    }
}
