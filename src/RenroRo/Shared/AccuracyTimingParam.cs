/*
 * TimingPresets runs from 0 for no preset up to 6. TimingType numbers its members separately.
 */
using System.Windows;

namespace RenroRo.Shared
{
    public enum TimingPresets
    {
        NoPresetUsed = 0,

        VeryHighSpeed = 1,

        HighSpeed = 2,

        Balanced = 3,

        HighAccuracy = 4,

        VeryHighAccuracy = 5,

        Infinity = 6
    }

    public enum TimingType
    {
        CalculationTime = 1,
                
        NumberOfIterations = 2,
        
        SecondsSinceLastImprovement = 3,

        /// <summary>
        /// TimingType jumps from 3 to 6, so the values 4 and 5 name no member.
        /// </summary>
        IterationsSinceLastImprovement = 6,

        VeryQuickSearch = 7,

        QuickSearch = 8
    }
}
