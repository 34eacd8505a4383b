using System;

namespace Routing
{
    /// <summary>
    /// Turn costs, charged in the time unit of the search at junctions. Each turn (left, right,
    /// straight on) has a plain cost and, for road-size aware searches, an Up cost for turning
    /// onto a larger road and a Down cost for turning onto a smaller one. A U-turn has one cost.
    /// </summary>
    internal class CostModel
    {
        private double leftCost;
        private double leftCostUp;
        private double leftCostDown;
        private double rightCost;
        private double rightCostUp;
        private double rightCostDown;
        private double straightCost;
        private double straightCostUp;
        private double straightCostDown;
        private double uTurnCost;

        public CostModel(double leftCost, double leftCostUp, double leftCostDown, double rightCost, double rightCostUp, double rightCostDown, double straightCost, double straightCostUp, double straightCostDown, double uTurnCost)
        {
            this.leftCost = leftCost;
            this.leftCostUp = leftCostUp;
            this.leftCostDown = leftCostDown;
            this.rightCost = rightCost;
            this.rightCostUp = rightCostUp;
            this.rightCostDown = rightCostDown;
            this.straightCost = straightCost;
            this.straightCostUp = straightCostUp;
            this.straightCostDown = straightCostDown;
            this.uTurnCost = uTurnCost;
        }

        public double GetLeftCost() { return leftCost; }
        public double GetLeftCostUp() { return leftCostUp; }
        public double GetLeftCostDown() { return leftCostDown; }
        public double GetRightCost() { return rightCost; }
        public double GetRightCostUp() { return rightCostUp; }
        public double GetRightCostDown() { return rightCostDown; }
        public double GetStraightCost() { return straightCost; }
        public double GetStraightCostUp() { return straightCostUp; }
        public double GetStraightCostDown() { return straightCostDown; }
        public double GetUTurnCost() { return uTurnCost; }

        /// <summary>
        /// True when any turn costs something.
        /// </summary>
        public bool IsEnabled()
        {
            double[] costs = ToArray();
            for (int i = 0; i < costs.Length; i++)
            {
                if (costs[i] != 0d)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True when the Up and Down costs equal the plain ones, so road sizes change nothing.
        /// </summary>
        public bool IgnoresRoadSize()
        {
            return leftCostUp == leftCost && leftCostDown == leftCost
                && rightCostUp == rightCost && rightCostDown == rightCost
                && straightCostUp == straightCost && straightCostDown == straightCost;
        }

        public CostModel Clone()
        {
            return (CostModel)MemberwiseClone();
        }

        /// <summary>
        /// Folds the ten costs into one number, each with its own weight, so that swapping two
        /// costs changes the result.
        /// </summary>
        public double ComputeFingerprint()
        {
            double[] costs = ToArray();
            double result = 0d;
            double weight = 1.0001;
            for (int i = 0; i < costs.Length; i++)
            {
                result += costs[i] * weight;
                weight *= 1.618034;
            }
            return result;
        }

        public override bool Equals(object obj)
        {
            CostModel other = obj as CostModel;
            if (other == null)
            {
                return false;
            }
            double[] mine = ToArray();
            double[] theirs = other.ToArray();
            for (int i = 0; i < mine.Length; i++)
            {
                if (mine[i] != theirs[i])
                {
                    return false;
                }
            }
            return true;
        }

        public override int GetHashCode()
        {
            return ComputeFingerprint().GetHashCode();
        }

        private double[] ToArray()
        {
            return new double[] { leftCost, leftCostUp, leftCostDown, rightCost, rightCostUp, rightCostDown, straightCost, straightCostUp, straightCostDown, uTurnCost };
        }
    }
}
