namespace RenroRo.Shared
{
    /// <summary>
    /// Backed by sbyte, so any value must fit in -128 to 127. NoCost names BasicCost
    /// (travel plus service; with time windows the fleet search raises it to TotalCost);
    /// IgnoreTimeWindows drops the windows and prices as BasicCost; HigherCostType1 names TotalCost.
    /// </summary>
    public enum TimeWindowCostOptions : sbyte { BasicCost = 0, TotalCost = 1, TravelCost = 2, MoneyCost = 3, NoCost = BasicCost, IgnoreTimeWindows = 4, HigherCostType1 = TotalCost };
}
