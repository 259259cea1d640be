/*
 * Holds the write lock for long cancellable work while letting other threads in from time to time.
 * Create loops on 20 ms write-lock attempts, checking for interrupts after each failure and once
 * after success, and records the acquire time. Callers invoke ReleaseConditionally periodically;
 * once the hold limit has passed, it releases, sleeps 20 ms and loops again to reacquire. Disposal
 * releases only if the current thread holds the lock, so a cancelled Create can clean up whether
 * or not the lock was taken.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application.Progress;
using JetBrains.Util;

namespace JetBrains.Application
{
  public class TryWriteLockCookie : SafeDisposable
  {
    readonly IShellLocks myLocks;
    readonly Action myCheckForInterrupt;
    readonly int myMaxMillisToHeldSinceLastAcquire;
    int myLastAcquireTime;

    private TryWriteLockCookie(IShellLocks myLocks, Action myCheckForInterrupt, int maxMillisToHeldSinceLastAcquire)
    {
      this.myLocks = myLocks;
      this.myCheckForInterrupt = myCheckForInterrupt;
      myMaxMillisToHeldSinceLastAcquire = maxMillisToHeldSinceLastAcquire;
    }

    private static void CheckForInterrupt(IProgressIndicator progress, Func<bool> checkForInterruptAction)
    {
      progress.CheckForInterrupt();
      if (checkForInterruptAction != null && checkForInterruptAction())
        throw new ProcessCancelledException();
    }

    [NotNull]
    public static TryWriteLockCookie Create(IProgressIndicator progress, IShellLocks shellLocks, Func<bool> checkForInterruptAction = null, int maxMillisToHeldSinceLastAcquire = 200)
    {
      TryWriteLockCookie anElement = new TryWriteLockCookie(shellLocks, () => CheckForInterrupt(progress, checkForInterruptAction), maxMillisToHeldSinceLastAcquire);

      try
      {
        anElement.TryAcquire();
      }
      catch (ProcessCancelledException)
      {
        anElement.Dispose();
        throw;
      }

      return anElement;
    }

    public void ReleaseConditionally()
    {
      // With the default limit of 200, a lock acquired at tick 1000 is given up on the first call
      // after tick 1200.
      if (Environment.TickCount > myLastAcquireTime + myMaxMillisToHeldSinceLastAcquire)
        ReleaseAndSleep(20);
    }

    void TryAcquire()
    {
      while (!myLocks.TryAcquireWriteLock(20)) //doesn't matter for typical case, because when it is released - it is immediately reacquired
        myCheckForInterrupt();
      myCheckForInterrupt();
      myLastAcquireTime = Environment.TickCount;
    }

    public void ReleaseAndSleep(int millisToSleep)
    {
      myLocks.ReleaseWriteLock();
      System.Threading.Thread.Sleep(millisToSleep);
      TryAcquire();
    }

    protected override void DisposeUnmanagedResources()
    {
      if (myLocks.IsWriteLockHeld)
        myLocks.ReleaseWriteLock();
    }
  }
}
