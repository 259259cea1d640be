/*
 * Extension helpers over IShellLocks that wrap a callback in lock handling. They can run it under
 * a read or write lock with release in finally, try the read lock without waiting, tie a lock to a
 * Lifetime, or pass a read-locked callback to the lock object's queueing methods.
 * ExecuteWithLocksReleased drops every read lock the current thread holds and restores the same
 * count afterwards, and AllowNestedExecutionAndReleaseLocks builds on it. The queued variants call
 * ExecuteWithReadLock inside the queued action, so the lock is taken when the action runs, not
 * when it is queued.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Threading;

namespace JetBrains.Application
{
  public static class IShellLocksEx
  {
    [Guard(Rgc.Shell)]
    public static void AllowNestedExecutionAndReleaseLocks(
      [NotNull] this IShellLocks thіs, [NotNull, Localizable(false)] string name, [NotNull] Action F)
    {
      if (thіs == null) throw new ArgumentNullException("thіs");
      // Must be called on the dispatcher's thread. This thread's read locks are released before
      // nested execution is allowed and come back once it returns.
      thіs.Dispatcher.AssertAccess();
      thіs.ExecuteWithLocksReleased(() => { thіs.ReentrancyGuard.AllowNestedExecution(name, F); });
    }

    public static bool ExecuteOrQueueReadLock(
      this IShellLocks thіs, [NotNull, Localizable(false)] string name, [NotNull] Action F)
    {
      // The bool is whatever ExecuteOrQueue reports; the read lock is taken only inside the action
      // it runs.
      return thіs.ExecuteOrQueue(name, () => thіs.ExecuteWithReadLock(F));
    }

    public static bool ExecuteOrQueueReadLockEx(
      this IShellLocks thіs, [NotNull, Localizable(false)] string name, [NotNull] Action F)
    {
      // When asynchronous behavior is prohibited, F runs at once under the read lock and true is
      // returned without going through ExecuteOrQueue.
      if (thіs.Dispatcher.IsAsyncBehaviorProhibited)
      {
        thіs.ExecuteWithReadLock(F);
        return true;
      }
      return thіs.ExecuteOrQueue(name, () => thіs.ExecuteWithReadLock(F));
    }

    public static void ExecuteOrQueueReadLock(
      this IShellLocks thіs, Lifetime lifetime, [NotNull, Localizable(false)] string name, [NotNull] Action F)
    {
      thіs.ExecuteOrQueue(lifetime, name, () => thіs.ExecuteWithReadLock(F));
    }

    public static void ExecuteOrQueueReadLockEx(
      this IShellLocks thіs, Lifetime lifetime, [NotNull, Localizable(false)] string name, [NotNull] Action F)
    {
      // Same synchronous shortcut as the overload without a lifetime.
      if (thіs.Dispatcher.IsAsyncBehaviorProhibited)
      {
        thіs.ExecuteWithReadLock(F);
        return;
      }
      thіs.ExecuteOrQueue(lifetime, name, () => thіs.ExecuteWithReadLock(F));
    }

    public static void QueueReadLock(
      [NotNull] this IShellLocks thіs, [NotNull, Localizable(false)] string name, [NotNull] Action F)
    {
      if (thіs == null) throw new ArgumentNullException("thіs");
      // Always queued, never run inline; the read lock is taken when the queued action runs.
      thіs.Queue(name, () => thіs.ExecuteWithReadLock(F));
    }

    public static void QueueReadLock(
      [NotNull] this IShellLocks thіs, Lifetime lifetime, [NotNull, Localizable(false)] string name, [NotNull] Action F)
    {
      if (thіs == null) throw new ArgumentNullException("thіs");
      thіs.Queue(lifetime, name, () => thіs.ExecuteWithReadLock(F));
    }

    /// <summary>
    /// Conditional: calls to this method are compiled only where JET_MODE_ASSERT is defined for the
    /// calling code.
    /// </summary>
    [Conditional("JET_MODE_ASSERT")]
    public static void AssertReadAccessAllowed([NotNull] this IShellLocks thіs)
    {
      if (thіs == null) throw new ArgumentNullException("thіs");
    }

    [Conditional("JET_MODE_ASSERT")]
    public static void AssertWriteAccessAllowed([NotNull] this IShellLocks thіs)
    {
      if (thіs == null) throw new ArgumentNullException("thіs");
    }

    public static void ExecuteWithLocksReleased([NotNull] this IShellLocks thіs, [NotNull] Action action)
    {
      if (thіs == null) throw new ArgumentNullException("thіs");
      if (action == null) throw new ArgumentNullException("action");
      // Only read locks are handled below, so a held write lock makes the call fail before
      // anything is released.
      if (thіs.IsWriteLockHeld) throw new InvalidOperationException("Write lock should not be acquired when invoking this method.");

      // Read locks are reentrant, so each nesting level is released and counted. For example, when
      // the thread holds the lock twice, the loop releases twice and leaves the count at 2.
      int heldReadLockCount = 0;
      while (thіs.IsReadLockHeld)
      {
        thіs.ReleaseReadLock();
        heldReadLockCount++;
      }
      try
      {
        action();
      }
      finally
      {
        // The postfix decrement tests the old value, so the body runs exactly heldReadLockCount
        // times: with 2 it reacquires at 2 and 1 and stops at 0. This runs even when action
        // throws.
        while ((heldReadLockCount--) > 0)
          thіs.AcquireReadLock();
      }
    }

    public static void AcquireReadLock([NotNull] this IShellLocks thіs, [NotNull] Lifetime lifetime)
    {
      if (thіs == null) throw new ArgumentNullException("thіs");
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      // Acquire and release are paired through the lifetime's bracket rather than a try/finally
      // here.
      lifetime.AddBracket(thіs.AcquireReadLock, thіs.ReleaseReadLock);
    }

    public static void AcquireWriteLock([NotNull] this IShellLocks thіs, [NotNull] Lifetime lifetime)
    {
      if (thіs == null) throw new ArgumentNullException("thіs");
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      lifetime.AddBracket(thіs.AcquireWriteLock, thіs.ReleaseWriteLock);
    }

    public static void ExecuteWithReadLock([NotNull] this IShellLocks thіs, [NotNull, InstantHandle] Action F)
    {
      if (thіs == null) throw new ArgumentNullException("thіs");
      if (F == null) throw new ArgumentNullException("F");
      thіs.AcquireReadLock();
      try
      {
        F();
      }
      finally
      {
        thіs.ReleaseReadLock();
      }
    }

    public static TValue ExecuteWithReadLock<TValue>([NotNull] this IShellLocks thіs, [NotNull, InstantHandle] Func<TValue> F)
    {
      if (thіs == null) throw new ArgumentNullException("thіs");
      if (F == null) throw new ArgumentNullException("F");
      thіs.AcquireReadLock();
      try
      {
        return F();
      }
      finally
      {
        thіs.ReleaseReadLock();
      }
    }

    public static bool TryExecuteWithReadLock(
      [NotNull] this IShellLocks thіs, [NotNull, InstantHandle] Action F)
    {
      if (thіs == null) throw new ArgumentNullException("thіs");
      if (F == null) throw new ArgumentNullException("F");
      // With timeout 0 the method returns false at once if the read lock is not free, and F does
      // not run.
      if (!thіs.TryAcquireReadLock(0)) return false;
      try
      {
        F();
        return true;
      }
      finally
      {
        thіs.ReleaseReadLock();
      }
    }

    public static void ExecuteWithWriteLock([NotNull] this IShellLocks thіs, [NotNull, InstantHandle] Action F)
    {
      if (thіs == null) throw new ArgumentNullException("thіs");
      if (F == null) throw new ArgumentNullException("F");
      thіs.AcquireWriteLock();
      try
      {
        F();
      }
      finally
      {
        thіs.ReleaseWriteLock();
      }
    }

    public static void QueueWithReadLockWhenReadLockAvailable(
      [NotNull] this IShellLocks locks, Lifetime lifetime, string name, TimeSpan interval, [NotNull] Action F)
    {
      // The first attempt runs after interval. If the read lock is not free at that moment, the
      // method requeues itself with the same lifetime and a fixed 300 ms delay, and repeats until
      // an attempt gets the lock.
      locks.QueueAt(lifetime, name, interval, () =>
      {
        if (!locks.TryAcquireReadLock(0))
        {
          QueueWithReadLockWhenReadLockAvailable(
            locks, lifetime, name, TimeSpan.FromMilliseconds(300), F);
          return;
        }
        try
        {
          F();
        }
        finally
        {
          locks.ReleaseReadLock();
        }
      });
    }
  }
}
