namespace App.Routing
{
    /// <summary>
    /// Common base of the engine's calculators.
    /// </summary>
    internal abstract class ContourBase
    {
    }
}
