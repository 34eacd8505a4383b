using System;

namespace Routing
{
    /// <summary>
    /// How one road class changes the route cost: its factor is added or multiplied
    /// (Orientation), and the optional third value is an extra that the search applies on top
    /// only when the matching Extra flag of SolverOptions is set. A limit of -1 means none, and
    /// then the extra is neutral (0 for Add, 1 for Multiply). A disabled setting bans the class.
    /// The default value is neutral: Add with factor 0.
    /// </summary>
    internal struct RoadClassSetting
    {
        private Orientation orientation;
        private double factor;
        private double limit;
        private bool disabled;

        public RoadClassSetting(Orientation orientation, double factor)
            : this(orientation, factor, -1d)
        {
        }

        public RoadClassSetting(Orientation orientation, double factor, double limit)
        {
            this.orientation = orientation;
            this.factor = factor;
            this.limit = limit;
            this.disabled = false;
        }

        public Orientation GetOrientation()
        {
            return orientation;
        }

        public double GetFactor()
        {
            return factor;
        }

        public double GetLimit()
        {
            return limit;
        }

        /// <summary>
        /// The limit when one was given, otherwise the neutral value of the orientation.
        /// </summary>
        public double GetExtra()
        {
            if (limit == -1d)
            {
                return orientation == Orientation.Multiply ? 1d : 0d;
            }
            return limit;
        }

        /// <summary>
        /// The factor the search may assume for speed estimates: the factor itself, since the
        /// extra only weighs the choice and does not change the real speed.
        /// </summary>
        public double GetSpeedFactor()
        {
            return factor;
        }

        public bool IsProhibited()
        {
            return disabled;
        }

        public bool IsDisabled()
        {
            return disabled;
        }

        public void SetDisabled(bool value)
        {
            disabled = value;
        }

        /// <summary>
        /// Back to the neutral, enabled default.
        /// </summary>
        public void Reset()
        {
            this = default(RoadClassSetting);
        }

        public override bool Equals(object obj)
        {
            if (!(obj is RoadClassSetting))
            {
                return false;
            }
            RoadClassSetting other = (RoadClassSetting)obj;
            return other.orientation == orientation && other.factor == factor && other.limit == limit && other.disabled == disabled;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(orientation, factor, limit, disabled);
        }
    }
}
