namespace RenroRo.Shared
{
    /// <summary>
    /// Marks a class that reports progress through an IRouteProgress.
    /// </summary>
    internal interface IProgressProducer
    {
    }
}
