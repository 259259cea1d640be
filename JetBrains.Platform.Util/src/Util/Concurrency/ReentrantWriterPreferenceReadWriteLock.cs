/*
 * Reentrant read/write lock whose reader and writer sides are handed out as ISync objects. All
 * bookkeeping lives in the outer object: the active writer, its hold count, per-thread read counts
 * and any pending write transfer. The code shown changes it only while holding a lock on that
 * object. Four manual-reset native events act as gates. A waiting thread blocks on a gate, then
 * re-checks the state under the lock and loops if it changed. A thread may re-enter either side,
 * take read holds while writing, and upgrade to writing when it is the only reader; write
 * ownership can also be handed to another thread and taken back.
 */
using System;
using System.Threading;
using System.Collections;
using System.Collections.Generic;

namespace JetBrains.Util.Concurrency
{
  public class ReentrantWriterPreferenceReadWriteLock : ReadWriteLock
  {
    private readonly ReaderLock myReaderLock;
    private readonly WriterLock myWriterLock;

    // Internal state

    private readonly NativeManualEvent myCanReadEvent = new NativeManualEvent(true, "CanRead");
    /// <summary>
    /// Signaled while no thread holds any read or write, so a new writer can proceed; like the
    /// CanRead gate above, it is only a hint that is re-checked under the lock.
    /// </summary>
    private readonly NativeManualEvent myCanWriteEvent = new NativeManualEvent(true, "CanWrite");
    /// <summary>
    /// Signaled while there is no writer and at most one reader, so a sole reader can upgrade to
    /// writing.
    /// </summary>
    private readonly NativeManualEvent myCanWriteExceptOneReaderEvent = new NativeManualEvent(true, "CanWriteExceptOneReader");
    /// <summary>
    /// Reset between TransferWriteLock and RestoreWriteLock; the former writer waits on it when it
    /// asks for a read hold.
    /// </summary>
    private readonly NativeManualEvent myWriteLockNotTransferredEvent = new NativeManualEvent(true, "WriteLockNotTransferred");
    /// <summary>
    /// Thread that holds the write lock, or null; it may also hold read holds of its own.
    /// </summary>
    private Thread myActiveWriter;
    /// <summary>
    /// Number of nested write acquisitions by the active writer; the lock is freed when it drops
    /// back to 0.
    /// </summary>
    private int myWriteHolds;
    /// <summary>
    /// Read hold count per thread; only threads with a nonzero count are stored, so its Count is
    /// the number of threads currently reading.
    /// </summary>
    private readonly ThreadToCountMap myReaders;
    /// <summary>
    /// Saved state of the former writer while ownership is lent to another thread; null when no
    /// transfer is pending.
    /// </summary>
    private WriteLockTransferCookie myWriteLockTransfer;

    /// <summary>
    /// Records what RestoreWriteLock needs to hand the write lock back exactly as it was held.
    /// </summary>
    private class WriteLockTransferCookie
    {
      public readonly Thread FormerWriteLockOwner;
      public readonly Thread NewWriteLockOwner;
      public readonly int FormerOwnerWriteHolds;
      public readonly int FormerOwnerReadHolds;

      public WriteLockTransferCookie(Thread formerWriteLockOwner, Thread newWriteLockOwner, int formerOwnerWriteHolds, int formerOwnerReadHolds)
      {
        FormerWriteLockOwner = formerWriteLockOwner;
        NewWriteLockOwner = newWriteLockOwner;
        FormerOwnerWriteHolds = formerOwnerWriteHolds;
        FormerOwnerReadHolds = formerOwnerReadHolds;
      }
    }

    /// <summary>
    /// Thread-to-count table kept in two parallel lists with a linear search; a one-entry cache of
    /// the last thread read or written skips the search for repeated access by the same thread.
    /// </summary>
    private sealed class ThreadToCountMap
    {
      private readonly ArrayList myThreads = new ArrayList();
      private readonly List<int> myCounters = new List<int>();

      private Thread myLastThread;
      private int myLastCounter;

      public int this[Thread thread]
      {
        get
        {
          // The cache starts as a null thread with count 0, so a lookup for null returns 0 without
          // searching.
          if (thread == myLastThread)
            return myLastCounter;

          int index = myThreads.IndexOf(thread);
          int res = index >= 0 ? myCounters[index] : 0;

          myLastThread = thread;
          myLastCounter = res;

          return res;
        }
        set
        {
          int index = myThreads.IndexOf(thread);
          if (index >= 0)
          {
            // Setting a count to 0 removes the thread, which keeps Count equal to the number of
            // threads with holds.
            if (value == 0)
            {
              myThreads.RemoveAt(index);
              myCounters.RemoveAt(index);
            }
            else
            {
              myCounters[index] = value;
            }
          }
          else if (value != 0)
          {
            myThreads.Add(thread);
            myCounters.Add(value);
          }

          // The cache is refreshed on every write so it never returns a stale count.
          myLastThread = thread;
          myLastCounter = value;
        }
      }

      public int Count
      {
        get { return myThreads.Count; }
      }
    }

    /// <summary>
    /// All four gates start signaled, matching an unheld lock.
    /// </summary>
    public ReentrantWriterPreferenceReadWriteLock()
    {
      myReaderLock = new ReaderLock(this);
      myWriterLock = new WriterLock(this);
      myReaders = new ThreadToCountMap();
    }

    public ISync WriteLock
    {
      get { return myWriterLock; }
    }

    public ISync ReadLock
    {
      get { return myReaderLock; }
    }

    #region Test interface

    public bool IsWriteLockRequested
    {
      get { return myWriterLock.AccessRequested; }
    }

    public bool IsReadLockAcquired(Thread thread)
    {
      lock (this) {
        return myReaders[thread] > 0;
      }
    }

    public bool IsWriteLockAcquired(Thread thread)
    {
      lock (this) {
        return ReferenceEquals(myActiveWriter, thread);
      }
    }
    
    /// <summary>
    /// Makes anotherThread the writer with a single hold, and zeroes the former writer's read holds
    /// so they do not block it; the saved counts let RestoreWriteLock put everything back.
    /// </summary>
    public void TransferWriteLock(Thread anotherThread)
    {
      lock (this) {
        myWriteLockTransfer = new WriteLockTransferCookie(myActiveWriter, anotherThread, myWriteHolds, myReaders[myActiveWriter]);
        myReaders[myActiveWriter] = 0;
        myActiveWriter = anotherThread;
        myWriteHolds = 1;
        myWriteLockNotTransferredEvent.Reset();
      }
    }

    /// <summary>
    /// Note that this method should NOT be called by another thread.
    /// </summary>
    public void RestoreWriteLock()
    {
      // Needs a transfer made earlier by TransferWriteLock, since it reads the cookie that call
      // stored.
      lock (this) {
        myActiveWriter = myWriteLockTransfer.FormerWriteLockOwner;
        myWriteHolds = myWriteLockTransfer.FormerOwnerWriteHolds;
        myReaders[myActiveWriter] = myWriteLockTransfer.FormerOwnerReadHolds;
        myWriteLockTransfer = null;
        myWriteLockNotTransferredEvent.Set();
      }
    }

    #endregion

    #region Nested classes

    private class ReaderLock : ISync
    {
      private readonly ReentrantWriterPreferenceReadWriteLock myOwner;

      public ReaderLock(ReentrantWriterPreferenceReadWriteLock owner)
      {
        myOwner = owner;
      }

      public void Acquire()
      {
        Acquire(-1);
      }

      public bool TryAcquire(int timeout)
      {
        return Acquire(timeout);
      }

      private bool Acquire(int timeout)
      {
        Thread thread = Thread.CurrentThread;
        bool isTransfer;
        lock (myOwner)
        {
          int count = myOwner.myReaders[thread];
          // Re-entry by a thread that already reads, or by the active writer, succeeds at once
          // without touching any gate.
          if (count > 0 || ReferenceEquals(thread, myOwner.myActiveWriter))
          {
            myOwner.myReaders[thread] = count + 1;
            return true;
          }

          // The former writer in a pending transfer has no read holds and is not the writer, so it
          // is sent to wait for the restore rather than on CanRead.
          isTransfer = myOwner.myWriteLockTransfer != null && ReferenceEquals(myOwner.myWriteLockTransfer.FormerWriteLockOwner, thread);
        }

        if (!isTransfer)
        {
          // Elapsed time is measured with unsigned subtraction so a wrapped TickCount still works:
          // start 4294967290 and now 5 give 11 ms.
          uint start = (uint) Environment.TickCount;

          for (; ; )
          {
            if (timeout < 0)
              myOwner.myCanReadEvent.WaitOne();
            else if (!myOwner.myCanReadEvent.WaitOne(timeout))
              return false;

            lock (myOwner)
            {
              // CanRead may have been signaled before another writer took over, so the writer is
              // checked again under the lock.
              if (myOwner.myActiveWriter == null)
              {
                myOwner.myReaders[thread] = 1;
                myOwner.myCanWriteEvent.Reset();
                // Reaching two readers means no reader can upgrade anymore, so the upgrade gate
                // closes.
                if (myOwner.myReaders.Count == 2)
                {
                  myOwner.myCanWriteExceptOneReaderEvent.Reset();
                }
                return true;
              }
            }

            if (timeout >= 0 && unchecked((uint) Environment.TickCount - start) > (uint) timeout)
              return false;
          }
        }
          
        // write lock acquiring is in progress, wait for it is transferred
        if (timeout < 0)
          myOwner.myWriteLockNotTransferredEvent.WaitOne();
        else if (!myOwner.myWriteLockNotTransferredEvent.WaitOne(timeout))
          return false;
        // After the restore, this thread is the writer again with its read holds back, and this
        // adds one more.
        lock (myOwner)
          myOwner.myReaders[thread]++;

        return true;
      }

      public void Release()
      {
        Thread thread = Thread.CurrentThread;
        lock (myOwner)
        {
          int count = myOwner.myReaders[thread];
          myOwner.myReaders[thread] = count - 1;
          // Gates are only reopened when this thread's last hold goes and no writer is active.
          if (count == 1 && myOwner.myActiveWriter == null)
          {
            if (myOwner.myReaders.Count == 0)
            {
              myOwner.myCanWriteEvent.Set();
            }
            else if (myOwner.myReaders.Count == 1)
            {
              // One reader left: that reader may now upgrade.
              myOwner.myCanWriteExceptOneReaderEvent.Set();
            }
          }
        }
      }
    }

    private class WriterLock : ISync
    {
      private readonly ReentrantWriterPreferenceReadWriteLock myOwner;
      private int myAccessRequested;

      public WriterLock(ReentrantWriterPreferenceReadWriteLock owner)
      {
        myOwner = owner;
      }

      public bool AccessRequested
      {
        // CompareExchange with equal values is used here as an atomic read of the counter.
        get { return Interlocked.CompareExchange(ref myAccessRequested, 0, 0) > 0; }
      }

      public void Acquire()
      {
        // The counter is raised for the whole attempt, including time spent blocked, and lowered
        // in finally even if the wait throws.
        Interlocked.Increment(ref myAccessRequested);
        try
        {
          Acquire(-1);
        }
        finally
        {
          Interlocked.Decrement(ref myAccessRequested);
        }
      }

      public bool TryAcquire(int timeout)
      {
        Interlocked.Increment(ref myAccessRequested);
        try
        {
          return Acquire(timeout);
        }
        finally
        {
          Interlocked.Decrement(ref myAccessRequested);
        }
      }

      private bool Acquire(int timeout)
      {
        bool isUpgrading;
        Thread thread = Thread.CurrentThread;
        lock (myOwner)
        {
          int count = myOwner.myReaders[thread];
          isUpgrading = count > 0;

          // Since && binds tighter than ||, this is true for a sole reader upgrading or for the
          // current writer re-entering.
          if (isUpgrading && myOwner.myReaders.Count == 1 || ReferenceEquals(thread, myOwner.myActiveWriter))
          {
            myOwner.myActiveWriter = thread;
            ++myOwner.myWriteHolds;
            // Gates are closed only on the first hold; nested holds leave them closed.
            if (myOwner.myWriteHolds == 1)
            {
              myOwner.myCanReadEvent.Reset();
              myOwner.myCanWriteEvent.Reset();
              myOwner.myCanWriteExceptOneReaderEvent.Reset();
            }

            return true;
          }
        }

        uint start = (uint) Environment.TickCount;
        for (; ; )
        {
          // An upgrading thread counts itself as a reader, so it waits on the gate that still
          // allows one reader.
          NativeManualEvent e = isUpgrading ? myOwner.myCanWriteExceptOneReaderEvent : myOwner.myCanWriteEvent;
          if (timeout < 0)
            e.WaitOne();
          else if (!e.WaitOne(timeout))
            return false;

          lock (myOwner)
          {
            // The required reader count is 1 when upgrading (the caller itself) and 0 otherwise.
            if (myOwner.myReaders.Count == (isUpgrading ? 1 : 0) && myOwner.myActiveWriter == null)
            {
              myOwner.myActiveWriter = thread;
              ++myOwner.myWriteHolds;
              myOwner.myCanReadEvent.Reset();
              myOwner.myCanWriteEvent.Reset();
              myOwner.myCanWriteExceptOneReaderEvent.Reset();
              return true;
            }
          }

          if (timeout >= 0 && unchecked((uint) Environment.TickCount - start) > (uint) timeout)
            return false;
        }
      }

      public void Release()
      {
        Thread thread = Thread.CurrentThread;
        lock (myOwner)
        {
          if (thread != myOwner.myActiveWriter)
            Logger.Fail("Attempt to release write-lock which hasn't been acquired, current thread: {0}, lock owner:{1}", thread.Name, myOwner.myActiveWriter == null ? "null" : myOwner.myActiveWriter.Name);

          // Only the last release frees the lock; earlier ones just undo nesting.
          --myOwner.myWriteHolds;
          if (myOwner.myWriteHolds == 0)
          {
            myOwner.myActiveWriter = null;

            myOwner.myCanReadEvent.Set();
            // The releasing thread's own read holds still exclude other writers, so CanWrite opens
            // only when it has none, while the upgrade gate lets it or a sole reader write again.
            int cnt = myOwner.myReaders[thread];
            if (cnt == 0)
            {
              myOwner.myCanWriteEvent.Set();
              myOwner.myCanWriteExceptOneReaderEvent.Set();
            }
            else
            {
              myOwner.myCanWriteExceptOneReaderEvent.Set();
            }
          }
        }
      }
    }

    #endregion
  }
}
