/*
 * Acquires the read lock for cancellable work by polling in 50 ms attempts, checking the progress
 * indicator and the optional interrupt callback before each attempt. It returns a disposable that
 * releases the lock. A last check after acquiring releases the lock again and rethrows if the work
 * was cancelled meanwhile.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application.Progress;

namespace JetBrains.Application
{
  public static class TryReadLockCookie
  {
    private static void CheckForInterrupt(IProgressIndicator progress, Func<bool> checkForInterruptAction)
    {
      progress.CheckForInterrupt();
      if (checkForInterruptAction != null && checkForInterruptAction())
        throw new ProcessCancelledException();
    }

    [NotNull]
    public static IDisposable Create(IProgressIndicator progress, IShellLocks shellLocks, Func<bool> checkForInterruptAction = null)
    {
      do
        CheckForInterrupt(progress, checkForInterruptAction);
      while (!shellLocks.TryAcquireReadLock(50));
      IDisposable cookie = JetBrains.DataFlow.Disposable.CreateAction(shellLocks.ReleaseReadLock);
      try
      {
        CheckForInterrupt(progress, checkForInterruptAction);
        return cookie;
      }
      catch
      {
        cookie.Dispose();
        throw;
      }
    }
  }
}
