using System.Collections.Generic;
using System.Threading;

namespace RenroRo.Shared
{
    /// <summary>
    /// A reader/writer lock that counts per thread: reads and writes nest, a writer may read, and
    /// a writer may enter while its own thread holds read locks (it waits only for the other
    /// threads' locks). ExitAllReadLocks / ReEnterAllReadLocks put a thread's reads aside while it
    /// waits on other work, so that writers can get in. New readers step aside for waiting
    /// writers; while WakeOnlyAppend is set, only for writers that append (EnterWriteLock(true)).
    /// </summary>
    internal class ReadWriteLocker : IReadWriteLocker
    {
        private readonly object sync = new object();
        private readonly Dictionary<int, int> readers = new Dictionary<int, int>();
        private readonly Dictionary<int, int> setAside = new Dictionary<int, int>();
        private int readCount;
        private int writerThread = -1;
        private int writeCount;
        private int waitingWriters;
        private int waitingAppenders;

        public bool WakeOnlyAppend { get; set; }

        public int TotalReadCount
        {
            get { lock (sync) return readCount; }
        }

        public int TotalWriteCount
        {
            get { lock (sync) return writeCount; }
        }

        public int WaitingWriteCount
        {
            get { lock (sync) return waitingWriters; }
        }

        private static int CurrentThread
        {
            get { return Thread.CurrentThread.ManagedThreadId; }
        }

        private int ReadsOf(int threadId)
        {
            int count;
            return readers.TryGetValue(threadId, out count) ? count : 0;
        }

        private bool CanRead(int threadId)
        {
            if (writerThread == threadId || (writerThread == -1 && ReadsOf(threadId) > 0))
                return true;
            return writerThread == -1 && (WakeOnlyAppend ? waitingAppenders : waitingWriters) == 0;
        }

        private void AddReads(int threadId, int count)
        {
            while (!CanRead(threadId))
                Monitor.Wait(sync);
            readers[threadId] = ReadsOf(threadId) + count;
            readCount += count;
        }

        public void EnterReadLock()
        {
            lock (sync)
                AddReads(CurrentThread, 1);
        }

        public void ExitReadLock()
        {
            lock (sync)
            {
                int threadId = CurrentThread;
                int count = ReadsOf(threadId);
                if (count <= 1)
                    readers.Remove(threadId);
                else
                    readers[threadId] = count - 1;
                readCount--;
                Monitor.PulseAll(sync);
            }
        }

        public void EnterWriteLock(bool append)
        {
            lock (sync)
            {
                int threadId = CurrentThread;
                if (writerThread == threadId)
                {
                    writeCount++;
                    return;
                }
                waitingWriters++;
                if (append)
                    waitingAppenders++;
                try
                {
                    while (writerThread != -1 || readCount != ReadsOf(threadId))
                        Monitor.Wait(sync);
                }
                finally
                {
                    waitingWriters--;
                    if (append)
                        waitingAppenders--;
                }
                writerThread = threadId;
                writeCount = 1;
            }
        }

        public void ExitWriteLock()
        {
            lock (sync)
            {
                if (--writeCount == 0)
                    writerThread = -1;
                Monitor.PulseAll(sync);
            }
        }

        public void ExitAllReadLocks()
        {
            ExitAllReadLocks(CurrentThread);
        }

        /// <summary>
        /// Puts aside all read locks that the given thread holds.
        /// </summary>
        public void ExitAllReadLocks(int threadId)
        {
            lock (sync)
            {
                int count = ReadsOf(threadId);
                if (count == 0)
                    return;
                readers.Remove(threadId);
                readCount -= count;
                int aside;
                setAside.TryGetValue(threadId, out aside);
                setAside[threadId] = aside + count;
                Monitor.PulseAll(sync);
            }
        }

        public void ReEnterAllReadLocks()
        {
            ReEnterAllReadLocks(CurrentThread);
        }

        /// <summary>
        /// Takes back the read locks put aside for the given thread, once no writer holds the lock.
        /// </summary>
        public void ReEnterAllReadLocks(int threadId)
        {
            lock (sync)
            {
                int count;
                if (!setAside.TryGetValue(threadId, out count))
                    return;
                setAside.Remove(threadId);
                AddReads(threadId, count);
            }
        }
    }
}
