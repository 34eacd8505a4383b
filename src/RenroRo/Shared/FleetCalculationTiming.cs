using System;

namespace RenroRo.Shared
{
    /// <summary>
    /// Fleet calculation timing
    /// </summary>
    public class FleetCalculationTiming
    {
        // timing type
        private TimingType timeType;

        // nr seconds to wait
        private double nrSeconds;

        // nr optimizing iterations before stopping
        private int nrIterations;

        // preset selected... will be none if custim values are used for time/iterations
        private TimingPresets preset;

        /// <summary>
        /// Get or set the type of timing
        /// </summary>
        public TimingType TimeType
        {
            get { return timeType; }
            set { timeType = value; }
        }

        /// <summary>
        /// Get or set the nr of seconds to wait
        /// </summary>
        public double NrSeconds
        {
            get { return nrSeconds; }
            set { nrSeconds = value; }
        }

        /// <summary>
        /// Get or set the number of iterations
        /// </summary>
        public int NrIterations
        {
            get { return nrIterations; }
            set { nrIterations = value; }
        }

        /// <summary>
        /// Get the preset if used
        /// </summary>
        public TimingPresets Preset
        {
            get { return preset; }
            set { preset = value; }
        }


        /// <summary>
        /// Create a CalculationTiming object. Use the Preset property to select
        /// </summary>
        public FleetCalculationTiming()
        {
            // TimeType, NrSeconds and NrIterations keep their zero defaults until they are set.
            Preset = TimingPresets.NoPresetUsed;
        }

        /// <summary>
        /// Create a CalculationTiming object from one of the presets
        /// </summary>
        /// <param name="preset">The preset to use.</param>
        public FleetCalculationTiming(TimingPresets preset)
        {
            // Each preset sets either the iteration count or the seconds; the other field stays 0.
            // Any other value, including NoPresetUsed, throws.
            switch (preset)
            {
                case TimingPresets.VeryHighSpeed:
                    TimeType = TimingType.VeryQuickSearch;
                    NrIterations = 1;
                    break;
                case TimingPresets.HighSpeed:
                    TimeType = TimingType.QuickSearch;
                    NrIterations = 1;
                    break;
                case TimingPresets.Balanced:
                    TimeType = TimingType.IterationsSinceLastImprovement;
                    NrIterations = 10;
                    break;
                case TimingPresets.HighAccuracy:
                    TimeType = TimingType.IterationsSinceLastImprovement;
                    NrIterations = 100;
                    break;
                case TimingPresets.VeryHighAccuracy:
                    TimeType = TimingType.IterationsSinceLastImprovement;
                    NrIterations = 1000;
                    break;
                // 1e100 seconds is never reached in practice, so the search runs until it is
                // stopped some other way while keeping the CalculationTime type.
                case TimingPresets.Infinity: // ok, infinite but 1e100 is much shorter...
                    TimeType = TimingType.CalculationTime;
                    NrSeconds = 1e100;
                    break;
                default:
                    throw new InvalidArgumentRouteException(Resources.StringTable.GetString305() + preset);
            }
            // Assigned after the switch, so an invalid preset throws before it can be stored.
            Preset = preset;
        }

        /// <summary>
        /// CalculationTiming object that states the calc time directly.
        /// </summary>
        /// <param name="timingType">The type of timing</param>
        /// <param name="nrSeconds">Number of seconds for timing. Use -1 to indicate that it should not be used.</param>
        /// <param name="nrIterations">Number of iterations. Use -1 to indicate that it should not be used.</param>
        public FleetCalculationTiming(TimingType timingType, double nrSeconds, int nrIterations)
        {
            // The values are stored as given without checks; per the parameter notes, -1 marks a
            // value that is not used.
            TimeType = timingType;
            NrSeconds = nrSeconds;
            NrIterations = nrIterations;
            Preset = TimingPresets.NoPresetUsed;
        }

        /// <summary>
        /// Create string with current settings
        /// </summary>
        /// <returns>String with current settings</returns>
        public override string ToString()
        {
            // With a preset, only its name is shown, not the seconds or iterations it set.
            if (Preset == TimingPresets.NoPresetUsed)
                return Resources.StringTable.GetString306() + TimeType + Resources.StringTable.GetString307() + NrSeconds + Resources.StringTable.GetString308() + NrIterations;
            else
                return Resources.StringTable.GetString306() + Preset;
        }

        /// <summary>
        /// Create a FleetCalculationTiming object that is used as a absolute time stop.
        /// </summary>
        /// <param name="seconds">Number of seconds to stop the calculations</param>
        /// <returns>The FleetCalculationTiming object</returns>
        public static FleetCalculationTiming FromSeconds(double seconds)
        {
            // Iterations are 0 because only the time limit applies.
            return new FleetCalculationTiming(TimingType.CalculationTime, seconds, 0);
        }

        /// <summary>
        /// Create a FleetCalculationTiming object that is used as a absolute time stop.
        /// </summary>
        /// <param name="time">Time span to stop the calculation</param>
        /// <returns>The FleetCalculationTiming object</returns>
        public static FleetCalculationTiming FromTime(TimeSpan time)
        {
            // TotalSeconds keeps fractions, e.g. a span of 1.5 seconds gives 1.5.
            return new FleetCalculationTiming(TimingType.CalculationTime, time.TotalSeconds, 0);
        }
    }
}
