using System;
using RenroRo.Network;

namespace Routing
{
    /// <summary>
    /// Money cost of driving: a price per distance unit, a price per hour and a fixed price per
    /// route. Distances handed to it are in its own distance unit. (Not the delegate
    /// RouteOptions.CostFunction, which prices single links.)
    /// </summary>
    internal class CostFunction
    {
        private Unit distanceUnit;

        private double distancePrice;

        private double timePrice;

        private double fixedPrice;

        private double maxCost;

        private CostFunction()
        {
            this.distanceUnit = Unit.Kilometer;
            this.maxCost = double.MaxValue;
        }

        /// <summary>
        /// Example: Kilometer, 0.5 and 30 price 100 km in 2 hours at 50 + 60 = 110.
        /// </summary>
        public CostFunction(Unit distanceUnit, double distancePrice, double timePrice) : this()
        {
            this.distanceUnit = distanceUnit;
            this.distancePrice = distancePrice;
            this.timePrice = timePrice;
        }

        /// <summary>Price per distance unit.</summary>
        public double DistancePrice
        {
            get { return this.distancePrice; }
            set { this.distancePrice = value; }
        }

        /// <summary>Price per hour.</summary>
        public double TimePrice
        {
            get { return this.timePrice; }
            set { this.timePrice = value; }
        }

        /// <summary>Price charged once per route.</summary>
        public double FixedPrice
        {
            get { return this.fixedPrice; }
            set { this.fixedPrice = value; }
        }

        public Unit GetDistanceUnit()
        {
            return this.distanceUnit;
        }

        public double GetCostPerDistance()
        {
            return this.distancePrice;
        }

        public double GetCostPerHour()
        {
            return this.timePrice;
        }

        /// <summary>
        /// The highest cost one route may reach; no limit unless a loaded file sets one.
        /// </summary>
        public double MaxCost()
        {
            return this.maxCost;
        }

        /// <summary>
        /// Cost of driving the given seconds and distance (in this function's unit), with the fixed
        /// price when includeFixed is set. With limits, the hours beyond limits.TimeLimit cost
        /// limits.Threshold times the hourly price, and limits.Ratio is added on top as a share of
        /// the cost. Example: 10 h and 0 km at 30 per hour with the default limits (8 h, 2, 0):
        /// 8 × 30 + 2 × 60 = 360.
        /// </summary>
        public double GetCost(double seconds, double distance, bool includeFixed, SearchLimits limits = null)
        {
            double cost = distance * this.distancePrice + seconds / 3600.0 * this.timePrice;
            if (limits != null && seconds > limits.TimeLimit.TotalSeconds)
                cost += (seconds - limits.TimeLimit.TotalSeconds) / 3600.0 * this.timePrice * (limits.Threshold - 1.0);
            if (includeFixed)
                cost += this.fixedPrice;
            if (limits != null)
                cost += cost * limits.Ratio;
            return cost;
        }

        /// <summary>
        /// GetCost with distance first, as the fleet search passes its legs.
        /// </summary>
        public double ComputeCost(double distance, double seconds, bool includeFixed, SearchLimits limits)
        {
            return this.GetCost(seconds, distance, includeFixed, limits);
        }

        public CostFunction Clone()
        {
            return (CostFunction)this.MemberwiseClone();
        }

        public bool IsEqual(CostFunction other)
        {
            return other != null && other.distanceUnit == this.distanceUnit && other.distancePrice == this.distancePrice &&
                   other.timePrice == this.timePrice && other.fixedPrice == this.fixedPrice && other.maxCost == this.maxCost;
        }
    }
}
