namespace RenroRo.Shared
{
    /// <summary>
    /// Backed by sbyte, so any value must fit in -128 to 127. NoCost and IgnoreTimeWindows name
    /// BasicCost (travel plus service, windows add nothing); HigherCostType1 names TotalCost.
    /// </summary>
    public enum TimeWindowCostOptions : sbyte { BasicCost = 0, TotalCost = 1, TravelCost = 2, MoneyCost = 3, NoCost = BasicCost, IgnoreTimeWindows = BasicCost, HigherCostType1 = TotalCost };
}
