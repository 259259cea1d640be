/*
 * Implements a spin-then-yield reader/writer lock whose whole state is one 64-bit word changed
 * with Interlocked operations. Readers add one to the word and keep the increment only if no other
 * thread holds the write lock. Writers exchange a zero word for their thread id, and they re-enter
 * by raising a nested count. While AcquireWrite is waiting, myAwaitingWritersCount turns new
 * readers away. Release inspects the word to decide whether it drops a read or a write. If a wait
 * outlasts MaxWaitTime, the state is logged and forced free.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using JetBrains.Util;

namespace JetBrains.Threading
{
  public class JetFastSemiReenterableRWLock
  {
    #region Implementation

    /// <summary>
    /// A writer's managed thread id is stored shifted 32 bits into the high half, and each write
    /// re-entry adds 1 &lt;&lt; 16, so thread 7 holding once is 0x7_0000_0000 and holding twice is
    /// 0x7_0001_0000.
    /// </summary>
    public static readonly int WriteLockFactorShift = 32;
    public static readonly int ReentrantLockFactorShift = 16;

    public static readonly long WriteLockFactor = 1L << WriteLockFactorShift;
    public static readonly int ReenterLockFactor = 1 << ReentrantLockFactorShift;
    /// <summary>
    /// The int expression is -65536, which sign-extends to 0xFFFFFFFFFFFF0000 as a long, so masking
    /// clears only the low 16-bit read count and keeps the re-entry count and owner.
    /// </summary>
    public static readonly long NoReadLockMask = ~((1 << ReentrantLockFactorShift) - 1);

    [DllImport("kernel32", ExactSpelling = true)]
    private static extern void SwitchToThread();

    private JetLockState myState;
    /// <summary>
    /// Counts threads inside AcquireWrite; while it is nonzero, TryEnterReadInternal admits only
    /// the write owner, so new readers cannot keep waiting writers out.
    /// </summary>
    private volatile int myAwaitingWritersCount;

    /// <summary>
    /// Shared by every instance of the lock; a value of 1 makes the acquire loops yield on each
    /// retry instead of spinning.
    /// </summary>
    private static int _processorCount = 1;
    private static int _sleepCount = 0;

    /// <summary>
    /// Do not use under lock or from different threads. 
    /// Consumes read lock in moment of creation of using block and releases it on tyhe end of using/
    /// </summary>
    /// <returns>Disposable for using</returns>
    public JetFastSemiReenterableRWLockDisposable UsingReadLock()
    {
      AcquireRead();
      return new JetFastSemiReenterableRWLockDisposable(this);
    }

    /// <summary>
    /// Do not use under lock or from different threads. 
    /// Consumes write lock in moment of creation of using block and releases it on tyhe end of using/
    /// </summary>
    /// <returns>Disposable for using</returns>
    public JetFastSemiReenterableRWLockDisposable UsingWriteLock()
    {
      AcquireWrite();
      return new JetFastSemiReenterableRWLockDisposable(this);
    }

    /// <summary>
    /// Each Dispose call performs one release through ReleaseInternal, so a value must be disposed
    /// exactly once per acquisition.
    /// </summary>
    public struct JetFastSemiReenterableRWLockDisposable: IDisposable
    {
      private readonly JetFastSemiReenterableRWLock myLock;

      internal JetFastSemiReenterableRWLockDisposable(JetFastSemiReenterableRWLock lock_)
      {
        myLock = lock_;
      }

      #region Implementation of IDisposable

      public void Dispose()
      {
        myLock.ReleaseInternal();
      }

      #endregion
    }

    /// <summary>
    /// On a little-endian platform the overlapping fields split FullState: the low 16 bits count
    /// read locks, the next 16 count write re-entries and the high 32 hold the writer's thread id,
    /// with ReadLocksWithReenter covering the low two together.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct JetLockState
    {
      [FieldOffset(0)]
      internal long FullState;

      [FieldOffset(0)]
      internal int ReadLocksWithReenter;

      [FieldOffset(4)]
      internal int ExclusiveOwner;

      [FieldOffset(2)]
      internal short ReenterCount;

      [FieldOffset(0)]
      internal short ReadLockOwners;

      public JetLockState(long fullState)
        : this()
      {
        FullState = fullState;
      }
    }

    /// <summary>
    /// Calls to these empty hooks are compiled out unless JET_MODE_ASSERT is defined.
    /// </summary>
    [Conditional("JET_MODE_ASSERT")]
    private void PushReadLockOwner() {}

    [Conditional("JET_MODE_ASSERT")]
    private void AssertReadLockNotTaken(bool needAddReadLock) {}

    [Conditional("JET_MODE_ASSERT")]
    private void AssertReadLockTakenAsLastLockAndRelease() {}

    #endregion

    #region Public interface

    public bool TryAcquireRead()
    {
      // Ownership is encoded as a nonzero thread id, with an owner of 0 meaning no writer, so a
      // non-positive id is logged.
      long currentThreadId = Thread.CurrentThread.ManagedThreadId;
      if (currentThreadId <= 0)
      {
        Logger.LogError("Thread Id <= 0: {0}", StringUtil.ToThreadString(Thread.CurrentThread));
      }
      return TryEnterReadInternal(currentThreadId);
    }

    public bool TryAcquireWrite()
    {
      long currentThreadId = Thread.CurrentThread.ManagedThreadId;
      if (currentThreadId <= 0)
      {
        Logger.LogError("Thread Id <= 0: {0}", StringUtil.ToThreadString(Thread.CurrentThread));
      }
      if (TryEnterWriteInternal(currentThreadId))
      {
        return true;
      }
      return false;
    }

    public void AcquireRead()
    {
      long currentThreadId = Thread.CurrentThread.ManagedThreadId;
      if (currentThreadId <= 0)
      {
        Logger.LogError("Thread Id <= 0: {0}", StringUtil.ToThreadString(Thread.CurrentThread));
      }
      Stopwatch stopwatch = null;
      if (!TryEnterReadInternal(currentThreadId))
      {
        // With one usable processor, spinning cannot let the holder progress, so every retry
        // yields instead; this path never checks MaxWaitTime.
        if (_processorCount == 1)
        {
          do
          {
            Sleep();
          } while (!TryEnterReadInternal(currentThreadId));
        } else
        {
          // Spins for 16, 32, 64, 128 and 256 iterations; once i reaches 512 it yields once and
          // restarts the doubling. The first yield starts the stopwatch, and later yields compare
          // it with MaxWaitTime.
          int i = 1 << 4;
          do
          {
            if (i > 1 << 8)
            {
              if (stopwatch == null)
              {
                stopwatch = new Stopwatch();
                stopwatch.Start();
              } else if (stopwatch.Elapsed >= MaxWaitTime())
              {
                WaitTooMuch();
              }
              Sleep();
              i = 1 << 4;
            } else
            {
              Thread.SpinWait(i);
              i <<= 1;
            }

          } while (!TryEnterReadInternal(currentThreadId));
        }
      }
    }

    public void AcquireWrite()
    {
      long currentThreadId = Thread.CurrentThread.ManagedThreadId;
      if (currentThreadId <= 0)
      {
        Logger.LogError("Thread Id <= 0: {0}", StringUtil.ToThreadString(Thread.CurrentThread));
      }
      Stopwatch stopwatch = null;
      // Registering as a waiting writer before the first attempt stops new readers from entering;
      // the finally block undoes it whether the acquisition succeeds or throws.
      Interlocked.Increment(ref myAwaitingWritersCount);
      try
      {
        if (!TryEnterWriteInternal(currentThreadId))
        {
          if (_processorCount == 1)
          {
            do
            {
              Sleep();
            } while (!TryEnterWriteInternal(currentThreadId));
          } else
          {
            int i = 1 << 4;
            do
            {
              if (i > 1 << 8)
              {
                if (stopwatch == null)
                {
                  stopwatch = new Stopwatch();
                  stopwatch.Start();
                } else if (stopwatch.Elapsed >= MaxWaitTime())
                {
                  WaitTooMuch();
                }
                Sleep();
                i = 1 << 4;
              } else
              {
                Thread.SpinWait(i);
                i <<= 1;
              }
            } while (!TryEnterWriteInternal(currentThreadId));
          }
        }
      } finally
      {
        DecrementAwaitingWriters();
      }
    }

    private void DecrementAwaitingWriters()
    {
      // A forced reset may already have zeroed the counter, so it never goes below zero.
      int count;
      do
      {
        count = myAwaitingWritersCount;
        if (count <= 0)
          return;
      } while (Interlocked.CompareExchange(ref myAwaitingWritersCount, count - 1, count) != count);
    }

    public void Release()
    {
      ReleaseInternal();
    }

    private void ReleaseInternal()
    {
      // The kind of release is chosen from the state, not from the caller: with no writer
      // recorded, it drops one read lock from the low word.
      if (myState.ExclusiveOwner == 0)
      {
        Interlocked.Decrement(ref myState.ReadLocksWithReenter);
      } else
      {
        long currentThreadId = Thread.CurrentThread.ManagedThreadId;
        // The outermost write release zeroes the whole word, which also discards any read
        // increments left in the low bits while the writer held it; nested releases only subtract
        // one re-entry.
        if (myState.ReenterCount == 0)
        {
          Interlocked.Exchange(ref myState.FullState, 0);
        } else
        {
          Interlocked.Exchange(ref myState.ReadLocksWithReenter, myState.ReadLocksWithReenter - ReenterLockFactor);
        }
      }
    }

    private bool TryEnterReadInternal(long currentThreadId)
    {
      JetLockState state;
      // With no writer waiting, the read count is incremented first, and the resulting word
      // decides whether the attempt stands.
      if (myAwaitingWritersCount == 0)
      {
        state = new JetLockState(Interlocked.Increment(ref myState.FullState));
      } else
      {
        // While writers wait, only the current write owner may enter, and it does so without
        // touching the read count.
        state = myState;
        if (state.ExclusiveOwner != currentThreadId)
          return false;
      }

      if (state.ExclusiveOwner == 0)
        return true;
      if (state.ExclusiveOwner == currentThreadId)
      {
        // A read requested by the write owner is recorded as one more write re-entry, so its
        // Release lowers ReenterCount and the lock stays exclusive.
        Interlocked.Exchange(ref myState.ReadLocksWithReenter, myState.ReadLocksWithReenter + ReenterLockFactor);
        return true;
      }
      // Another thread holds the write lock, so the read count is cleared, but only if the word is
      // still exactly what this thread's increment produced; otherwise the leftover stays in the
      // low bits.
      Interlocked.CompareExchange(ref myState.FullState, (state.FullState & NoReadLockMask), state.FullState);
      return false;
    }

    private bool TryEnterWriteInternal(long currentThreadId)
    {
      // Succeeds only from a fully free word; any reader or other writer makes the exchange fail
      // and leaves the state unchanged.
      long value = Interlocked.CompareExchange(ref myState.FullState, currentThreadId << WriteLockFactorShift, 0);
      // A nonzero word whose high half is this thread's id is a re-entry, and the exchange then
      // writes value plus 1 << 16, for example 0x7_0000_0000 becoming 0x7_0001_0000.
      bool retVal = value == 0 || (value >> WriteLockFactorShift) == currentThreadId;
      if (retVal && value != 0)
      {
        Interlocked.Exchange(ref myState.FullState, value + ReenterLockFactor);
      }

      return retVal;
    }

    public bool IsWriteLockHeld
    {
      // True for the owner at any re-entry depth, and false for threads holding only read locks.
      get { return myState.ExclusiveOwner == Thread.CurrentThread.ManagedThreadId; }
    }

    private void WaitTooMuch()
    {
      Logger.LogError("Thread {0} waits for lock more than {1}." +
        "myAwaitingWritersCount={2}, myState={3}, verbose state='{4}'",
        StringUtil.ToThreadString(Thread.CurrentThread), MaxWaitTime(),
        myAwaitingWritersCount, myState, StateToString());
      // After logging, the lock is forced free and the waiting-writer count is zeroed, discarding
      // whatever read or write holds other threads still have.
      Interlocked.Exchange(ref myState.FullState, 0);
      Interlocked.Exchange(ref myAwaitingWritersCount, 0);
    }

    private string StateToString()
    {
      JetLockState stateSnapshot = new JetLockState(Interlocked.Read(ref myState.FullState));
      return StateToString(stateSnapshot);
    }

    private string StateToString(JetLockState state)
    {
      // With no owner or re-entry bits set, the word is either free or read-locked; under a
      // writer, the low 16 bits are reported separately as garbage.
      if ((state.FullState & NoReadLockMask) == 0)
      {
        if (state.ReadLockOwners != 0)
          return "#rlocks = " + state.ReadLockOwners;
        else
          return "free";
      } else
      {
        return string.Format("#wlockThreadId={0}, #reentrancy = {1}, #garbage={2}", state.ExclusiveOwner,
                             state.ReenterCount, state.ReadLockOwners);
      }
    }

    public static TimeSpan MaxWaitTime()
    {
      // One hour when a debugger is attached, two seconds otherwise.
      return Debugger.IsAttached ? new TimeSpan(1, 0, 0) : new TimeSpan(0, 0, 2);
    }

    static JetFastSemiReenterableRWLock()
    {
      CalcApprovedProcessorCountAndMaxWaitTime();
    }

    private static void CalcApprovedProcessorCountAndMaxWaitTime()
    {
      var approvedCount = 0;
      try
      {
        // Counts the set bits in the affinity mask by clearing the lowest set bit each pass, so a
        // mask of 0b1011 gives 3.
        var current = Process.GetCurrentProcess().ProcessorAffinity.ToInt64();

        while (current != 0)
        {
          approvedCount += 1;
          current = current & (current - 1);
        }
      }
      catch(Win32Exception)
      {
      }
      finally
      {
        // A failed query or an empty mask falls back to one processor.
        if(approvedCount == 0)
          approvedCount = 1;
        _processorCount = approvedCount;
      }
    }

    private static void Sleep()
    {
      // The counter is shared by all instances; every 4096th call, when its low 12 bits wrap to
      // zero, re-reads the affinity before yielding with SwitchToThread.
      if (((_sleepCount = _sleepCount + 1) & 0xFFF) == 0)
      {
        CalcApprovedProcessorCountAndMaxWaitTime();
      }

      SwitchToThread();
    }

    #endregion
  }
}
