/*
 * Lock kinds and lock status; NotLocked, which is 0, is the default status.
 */
namespace RenroRo.Shared
{
    public enum ReadWriteLockType { ReadLock, WriteLock };
    public enum ReadWriteLockStatus { NotLocked, ReadLocks, WriteLock };
}
