namespace RenroRo.Shared
{
    /// <summary>
    /// Backed by sbyte, so any value must fit in -128 to 127.
    /// </summary>
    public enum TimeWindowCostOptions : sbyte { BasicCost = 0, TotalCost = 1, TravelCost = 2, MoneyCost = 3 };
}
