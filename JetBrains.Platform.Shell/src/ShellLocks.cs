/*
 * Central read/write lock for the shell, built on a reentrant, writer-preference lock whose
 * ownership is tracked per thread. Hooks sit around it: single-slot read hooks whose exceptions
 * are logged, a list of before-write handlers whose exceptions propagate, and a signal fired after
 * the write lock is released. One thread at a time can be granted write access, which counts as
 * read and write access without holding the lock. Only that thread, or the dispatcher thread when
 * no grant is set, may request the write lock while holding the read lock. IThreading members are
 * forwarded to the wrapped threading object.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.Application.Env;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.Util.Concurrency;

namespace JetBrains.Application
{
  [EnvironmentComponent(Sharing.Common)]
  public class ShellLocks : IShellLocks, IThreading
  {
    private static readonly Statistics Statistics = Statistics.Allocate("Shell.ShellLocks");

    #region Debug_LongWait

    /// <summary>
    /// Waits at or above this many milliseconds are logged by the Debug_LongWait helpers. Calls to
    /// those helpers are kept only when that symbol is defined, and NaN in the start fields means
    /// no wait is being timed.
    /// </summary>
    private static readonly double Debug_LongWait_Threshold = 0.5;

    private double Debug_LongWait_StartedWaitingReadLock;
    private double Debug_LongWait_StartedWaitingWriteLock;

    [Conditional("Debug_LongWait")]
    private void Debug_LongWait_AfterWaitForReadLock()
    {
      Debug_LongWait_StartedWaitingReadLock = Double.NaN;
    }

    [Conditional("Debug_LongWait")]
    private void Debug_LongWait_AfterWaitForWriteLock()
    {
      Debug_LongWait_StartedWaitingWriteLock = Double.NaN;
    }

    [Conditional("Debug_LongWait")]
    private void Debug_LongWait_BeforeReleaseReadLock()
    {
      if (Double.IsNaN(Debug_LongWait_StartedWaitingWriteLock)) return;
      double elapsedMilliseconds = JetBrains.Interop.WinApi.Kernel32Dll.Helpers.GetHighPrecisionSystemTime() - Debug_LongWait_StartedWaitingWriteLock;
      if (elapsedMilliseconds < 0.0)
        throw new InvalidOperationException(string.Format("Your CPU cores don't go together well."));
      if (elapsedMilliseconds >= Debug_LongWait_Threshold)
        Logger.LogMessage("[Debug_LongWait] Waited for a Write Lock for {0} ms.\nStack trace:\n{1}",
          elapsedMilliseconds.ToString("N"), StackTraceUtil.CaptureAndFormatStackTrace(false));
    }
    
    [Conditional("Debug_LongWait")]
    private void Debug_LongWait_BeforeReleaseWriteLock()
    {
      if (Double.IsNaN(Debug_LongWait_StartedWaitingReadLock)) return;
      double elapsedMilliseconds = JetBrains.Interop.WinApi.Kernel32Dll.Helpers.GetHighPrecisionSystemTime() - Debug_LongWait_StartedWaitingReadLock;
      if (elapsedMilliseconds < 0.0)
        throw new InvalidOperationException(string.Format("Your CPU cores don't go together well."));
      if (elapsedMilliseconds >= Debug_LongWait_Threshold)
        Logger.LogMessage("[Debug_LongWait] Waited for a Read Lock for {0} ms.\nStack trace:\n{1}",
          elapsedMilliseconds.ToString("N"), StackTraceUtil.CaptureAndFormatStackTrace(false));
    }

    [Conditional("Debug_LongWait")]
    private void Debug_LongWait_BeforeWaitForReadLock()
    {
      Debug_LongWait_StartedWaitingReadLock = JetBrains.Interop.WinApi.Kernel32Dll.Helpers.GetHighPrecisionSystemTime();
    }

    [Conditional("Debug_LongWait")]
    private void Debug_LongWait_BeforeWaitForWriteLock()
    {
      Debug_LongWait_StartedWaitingWriteLock = JetBrains.Interop.WinApi.Kernel32Dll.Helpers.GetHighPrecisionSystemTime();
    }

    #endregion

    /// <summary>
    /// Single-slot handler. The add accessor logs an error and then replaces any existing handler,
    /// and remove clears the slot whatever handler is passed.
    /// </summary>
    private MethodInvoker myAfterReadLockReleased;

    /// <summary>
    /// Same single-slot rule as myAfterReadLockReleased.
    /// </summary>
    private MethodInvoker myBeforeAcquiringReadLock;

    private readonly List<EventHandler<BeforeAcquiringWriteLockEventArgs>> myBeforeAcquiringWriteLockHandlers
      = new List<EventHandler<BeforeAcquiringWriteLockEventArgs>>();

    /// <summary>
    /// Snapshot of the handler list, rebuilt lazily under the list's lock and reset to null on
    /// every add or remove. Firing iterates the snapshot outside the lock, so a handler that
    /// subscribes or unsubscribes affects only later firings.
    /// </summary>
    private EventHandler<BeforeAcquiringWriteLockEventArgs>[]
      myBeforeAcquiringWriteLockHandlersCached;

    /// <summary>
    /// Taken from the thread that constructs this object. CheckAccess against it decides which
    /// thread may request the write lock while holding the read lock when no grant is set.
    /// </summary>
    [NotNull]
    private readonly JetDispatcher myDispatcher = JetDispatcher.CurrentDispatcher;

    [NotNull]
    private readonly ReentrantWriterPreferenceReadWriteLock myRWLock
      = new ReentrantWriterPreferenceReadWriteLock();

    /// <summary>
    /// Holds at most one thread: GrantWriteAccess refuses while one is set, and RevokeWriteAccess
    /// clears it only for that same thread.
    /// </summary>
    [CanBeNull]
    private Thread myThreadWithGrantedWriteAccess;

    private readonly ISimpleSignal myAfterWriteLockReleased = new SimpleSignal("AfterWriteLockReleased");

    public bool IsReadAccessAllowed
    {
      get
      {
        // The granted thread counts as having read access even when it holds neither lock.
        return myRWLock.IsReadLockAcquired(Thread.CurrentThread)
               || myRWLock.IsWriteLockAcquired(Thread.CurrentThread)
               || Thread.CurrentThread.Equals(myThreadWithGrantedWriteAccess);
      }
    }

    public bool IsReadLockHeld
    {
      get { return myRWLock.IsReadLockAcquired(Thread.CurrentThread); }
    }

    public bool IsWriteAccessAllowed
    {
      get
      {
        return myRWLock.IsWriteLockAcquired(Thread.CurrentThread)
               || Thread.CurrentThread.Equals(myThreadWithGrantedWriteAccess);
      }
    }

    public bool IsWriteLockHeld
    {
      get { return myRWLock.IsWriteLockAcquired(Thread.CurrentThread); }
    }
    
    /// <summary>
    /// Indicates whether there is a request to acquire the Write Lock.
    /// </summary>
    public bool IsWriteLockRequested
    {
      get { return myRWLock.IsWriteLockRequested; }
    }

    public void AcquireReadLock()
    {
      // Exceptions from this hook are logged, not thrown, so the lock is still requested
      // afterwards.
      FireBeforeAcquiringReadLock();

      Debug_LongWait_BeforeWaitForReadLock();
      myRWLock.ReadLock.Acquire();
      Debug_LongWait_AfterWaitForReadLock();
    }

    public void AcquireWriteLock()
    {
      // A thread that already holds the read lock may request the write lock only if it is the
      // dispatcher thread with no grant set, or the granted thread. Any other thread gets an
      // exception before any handler runs.
      if (IsReadLockHeld)
      {
        if (myThreadWithGrantedWriteAccess == null)
        {
          if (!myDispatcher.CheckAccess())
            throw new InvalidOperationException(string.Format(
              "Cannot take the Write Lock on thread {0}. When the Read Lock is held, the Write Lock can be taken on the Primary Thread only.",
              Thread.CurrentThread.ToThreadString()));
        }
        else if (!ReferenceEquals(Thread.CurrentThread, myThreadWithGrantedWriteAccess))
        {
          throw new InvalidOperationException(string.Format(
            "Cannot take the Write Lock on thread {0}. When the Read Lock is held, the Write Lock can be taken on the selected thread only, {1}.",
            Thread.CurrentThread.ToThreadString(), myThreadWithGrantedWriteAccess.ToThreadString()));
        }
      }

      // Before-write handlers run before the wait. An exception from one of them propagates, and
      // the lock is then not requested.
      FireBeforeAcquiringWriteLock(BeforeAcquiringWriteLockEventArgs.AcquireInstance);

      Debug_LongWait_BeforeWaitForWriteLock();
      myRWLock.WriteLock.Acquire();
      Debug_LongWait_AfterWaitForWriteLock();
    }

    /// <summary>
    /// Throws whenever a grant is already set, even when it names the same thread.
    /// </summary>
    public void GrantWriteAccess([NotNull] Thread thread)
    {
      if (thread == null) throw new ArgumentNullException("thread");
      if (myThreadWithGrantedWriteAccess != null)
        throw new InvalidOperationException(string.Format(
          "Cannot grant Write Access to thread {0} because it's already granted to thread {1}.",
          thread.ToThreadString(), myThreadWithGrantedWriteAccess.ToThreadString()));
      myThreadWithGrantedWriteAccess = thread;
    }

    public void ReleaseReadLock()
    {
      Debug_LongWait_BeforeReleaseReadLock();
      // The lock is released before the after-hook runs, and hook exceptions are logged so they do
      // not escape the release.
      myRWLock.ReadLock.Release();
      try
      {
        MethodInvoker a = myAfterReadLockReleased;
        if (a != null)
          a();
      }
      catch(Exception e)
      {
        Logger.LogException(e);
      }
    }

    public void ReleaseWriteLock()
    {
      Debug_LongWait_BeforeReleaseWriteLock();
      myRWLock.WriteLock.Release();
      // Subscribers are signalled only after the lock has been released.
      myAfterWriteLockReleased.Fire();
    }

    public void RestoreWriteLock()
    {
      myRWLock.RestoreWriteLock();
    }

    public void RevokeWriteAccess([NotNull] Thread thread)
    {
      if (thread == null) throw new ArgumentNullException("thread");
      // Only the thread currently holding the grant can have it revoked; any other thread, or a
      // call with no grant set, throws.
      if (myThreadWithGrantedWriteAccess != thread)
        throw new InvalidOperationException(string.Format(
          "Cannot revoke Write Access from thread {1} because it's currently granted to thread {0}.",
          myThreadWithGrantedWriteAccess.ToThreadString(), thread.ToThreadString()));
      myThreadWithGrantedWriteAccess = null;
    }

    public void TransferWriteLock(Thread anotherThread)
    {
      myRWLock.TransferWriteLock(anotherThread);
    }

    public bool TryAcquireReadLock(int timeout)
    {
      FireBeforeAcquiringReadLock();

      // Unlike AcquireReadLock, this path does no long-wait timing.
      return myRWLock.ReadLock.TryAcquire(timeout);
    }

    public bool TryAcquireWriteLock(int timeout)
    {
      if (IsReadLockHeld)
      {
        if (myThreadWithGrantedWriteAccess == null)
        {
          if (!myDispatcher.CheckAccess())
            throw new InvalidOperationException(string.Format(
              "Cannot take the Write Lock on thread {0}. When the Read Lock is held, the Write Lock can be taken on the Primary Thread only.",
              Thread.CurrentThread.ToThreadString()));
        }
        else if (!ReferenceEquals(Thread.CurrentThread, myThreadWithGrantedWriteAccess))
        {
          throw new InvalidOperationException(string.Format(
            "Cannot take the Write Lock on thread {0}. When the Read Lock is held, the Write Lock can be taken on the selected thread only, {1}.",
            Thread.CurrentThread.ToThreadString(), myThreadWithGrantedWriteAccess.ToThreadString()));
        }
      }

      bool success;
      if (timeout == 0)
      {
        // small optimization to avoid calling all "before" event handlers when the lock can't be acquired now
        success = myRWLock.WriteLock.TryAcquire(timeout);
        // The lock is already held when the handlers run. If one throws, the lock is released
        // before the rethrow, so the caller does not keep a lock it was told it did not get.
        if (success)
        {
          try
          {
            FireBeforeAcquiringWriteLock(BeforeAcquiringWriteLockEventArgs.TryAcquireInstance);
          }
          catch
          {
            myRWLock.WriteLock.Release();
            throw;
          }
        }
      }
      else
      {
        // With a nonzero timeout the handlers run before the wait, even if the acquire then times
        // out.
        FireBeforeAcquiringWriteLock(BeforeAcquiringWriteLockEventArgs.TryAcquireInstance);
        success = myRWLock.WriteLock.TryAcquire(timeout);
      }
      if (!success) myAfterWriteLockReleased.Fire();
      return success;
    }

    public event MethodInvoker AfterReadLockReleased
    {
      add
      {
        if (myAfterReadLockReleased != null)
          Logger.LogError("Event handler limit exceeded. Only one handler is currently allowed for performance reasons.");
        myAfterReadLockReleased = value;
      }
      remove { myAfterReadLockReleased = null; }
    }

    public event MethodInvoker BeforeAcquiringReadLock
    {
      add
      {
        if (myBeforeAcquiringReadLock != null)
          Logger.LogError("Event handler limit exceeded. Only one handler is currently allowed for performance reasons.");
        myBeforeAcquiringReadLock = value;
      }
      remove { myBeforeAcquiringReadLock = null; }
    }

    /// <remarks>
    /// The order of event execution is not defined.
    /// When subscribing to this event, note that TryAcquireWriteLock(Timeout.Infinite) may be called on any thread, not excluding the Primary Thread.
    /// </remarks>
    public event EventHandler<BeforeAcquiringWriteLockEventArgs> BeforeAcquiringWriteLock
    {
      add
      {
        // The handler list also serves as the lock object that guards the snapshot field.
        lock (myBeforeAcquiringWriteLockHandlers)
        {
          myBeforeAcquiringWriteLockHandlers.Add(value);
          myBeforeAcquiringWriteLockHandlersCached = null;
        }
      }
      remove
      {
        lock (myBeforeAcquiringWriteLockHandlers)
        {
          myBeforeAcquiringWriteLockHandlers.Remove(value);
          myBeforeAcquiringWriteLockHandlersCached = null;
        }
      }
    }

    [NotNull]
    public ISimpleSignal AfterWriteLockReleased
    {
      get { return myAfterWriteLockReleased; }
    }

    private void FireBeforeAcquiringReadLock()
    {
      try
      {
        MethodInvoker a = myBeforeAcquiringReadLock;
        if (a != null)
          a();
      }
      catch (Exception e)
      {
        Logger.LogException(e);
      }
    }

    private void FireBeforeAcquiringWriteLock(BeforeAcquiringWriteLockEventArgs args)
    {
      EventHandler<BeforeAcquiringWriteLockEventArgs>[] a;
      lock (myBeforeAcquiringWriteLockHandlers)
      {
        if (myBeforeAcquiringWriteLockHandlersCached == null)
          myBeforeAcquiringWriteLockHandlersCached = myBeforeAcquiringWriteLockHandlers.ToArray();
        a = myBeforeAcquiringWriteLockHandlersCached;
      }
      // Handler exceptions are not caught: the first one thrown skips the remaining handlers and
      // reaches the acquiring caller.
      foreach (EventHandler<BeforeAcquiringWriteLockEventArgs> b in a)
        b(this, args);
    }

    private ShellLocks([NotNull] IThreading threading)
    {
      if (threading == null) throw new ArgumentNullException("threading");
      myThreading = threading;
      // Bound once here so UsingWriteLock and UsingReadLock reuse the same delegate instead of
      // creating a new one on each call.
      myFReleaseWriteLockCached = ReleaseWriteLock;
      myFReleaseReadLockCached = ReleaseReadLock;
    }

    /// <summary>
    /// Threading services come from an Invocator bound to the given lifetime.
    /// </summary>
    public ShellLocks([NotNull] Lifetime lifetime) : this(new Invocator(lifetime))
    {
    }

    #region Implementation of IThreading

    [NotNull]
    private readonly IThreading myThreading;

    private readonly Action myFReleaseWriteLockCached;

    private readonly Action myFReleaseReadLockCached;

    public JetDispatcher Dispatcher
    {
      get { return myThreading.Dispatcher; }
    }

    public ReentrancyGuard ReentrancyGuard
    {
      get { return myThreading.ReentrancyGuard; }
    }

    public GroupingEventHosts GroupingEvents
    {
      get { return myThreading.GroupingEvents; }
    }

    public TimedActionsHost TimedActions
    {
      get { return myThreading.TimedActions; }
    }

    public IProperty<bool> IsRecurringActivityAllowed
    {
      get { return myThreading.IsRecurringActivityAllowed; }
    }

    #endregion

    [NotNull]
    public IDisposable UsingWriteLock()
    {
      AcquireWriteLock();
      // The write lock is taken now and held until the returned object is disposed.
      return Disposable.CreateAction(myFReleaseWriteLockCached);
    }

    [NotNull]
    public IDisposable UsingReadLock()
    {
      AcquireReadLock();
      return Disposable.CreateAction(myFReleaseReadLockCached);
    }

    public ThreadManager ThreadManager
    {
      get { return myThreading.ThreadManager; }
    }
  }
}
