namespace RenroRo.Shared
{
    /// <summary>
    /// Marks a class guarded by a ReadWriteLocker.
    /// </summary>
    internal interface IReadWriteLocker
    {
    }
}
