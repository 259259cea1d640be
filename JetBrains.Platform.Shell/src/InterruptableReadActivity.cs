/*
 * Runs work under the shell read lock in a way that can be cut short. Work is interrupted when a
 * write lock is requested from a thread other than the dispatcher, when the optional caller check
 * returns true, or when a check from an enclosing activity fires. DoSynch runs Start, Work and
 * Finish on the calling thread. DoStart runs Start, then starts a worker thread and waits until
 * that thread holds its own read lock. The worker runs Work, then queues FinishingProc, which
 * calls Finish. On interruption, OnInterruptSyncWorkerThread runs on the thread that noticed it
 * and OnInterrupt is queued; a flag keeps later detections from calling them again.
 */
using System;
using JetBrains.Application.Progress;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.Util.Concurrency;
using JetBrains.Annotations;

namespace JetBrains.Application
{
  public abstract class InterruptableReadActivity
  {
    [NotNull] private readonly IShellLocks myShellLocks;
    /// <summary>
    /// Captured on the constructing thread and later installed as a cookie on the worker thread, so
    /// enclosing checks still apply there.
    /// </summary>
    [CanBeNull] private readonly CheckForInterrupt myParentContextForInterrupt;
    [CanBeNull] private readonly CheckForInterrupt myCheckForInterrupt;
    [CanBeNull] private volatile NativeManualEvent myWorkerThreadAcquiredReadLockEvent;
    [CanBeNull] private volatile NativeManualEvent myFinishingProcAcquiredReadLockEvent;
    private volatile bool myIsInterrupted;
    private volatile bool myOnInterruptCalled;
    private bool myIsDoStartCalled;

    public static readonly CheckForInterrupt Empty =
      delegate { return false; };

    protected InterruptableReadActivity([NotNull] IShellLocks shellLocks, [CanBeNull] CheckForInterrupt checkForInterrupt = null)
    {
      myCheckForInterrupt = checkForInterrupt;
      myShellLocks = shellLocks;
      myParentContextForInterrupt = InterruptableActivityCookie.GetCheck();
      myIsInterrupted = false;
    }

    protected abstract void Start();
    protected abstract void Work();
    protected abstract void Finish();
    protected virtual void EndWorkerThread() { }
    protected virtual void OnInterruptSyncWorkerThread() { }
    protected virtual void OnInterrupt() { }
    [NotNull]
    protected abstract string ThreadName { get; }

    private void WorkerThreadProc()
    {
      try
      {
        myIsInterrupted = false;

        using (myShellLocks.UsingReadLock())
        {
          // DoStart keeps its own read lock until this signal, so a read lock is held without a
          // gap from Start into Work.
          myWorkerThreadAcquiredReadLockEvent.Set();
          try
          {
            // The enclosing checks are pushed here, and Work's own check is pushed inside DoWork,
            // so CheckAndThrow in Work sees both.
            using (new InterruptableActivityCookie(myParentContextForInterrupt))
              DoWork();
          }
          catch (ProcessCancelledException)
          {
            myIsInterrupted = true;
          }
          catch (Exception ex)
          {
            // A cancellation wrapped inside another exception also counts as an interruption; any
            // other exception goes to the outer catch and is logged.
            if (ex.ContainsProcessCancelledException())
              myIsInterrupted = true;

            else
              throw;
          }

          if (IsInterrupted)
          {
            OnInterruptImpl();
            return;
          }

          using (var finishingProcAcquiredReadLockEvent = new NativeManualEvent(false, "FinishingProcAcquiredReadLockEvent"))
          {
            myFinishingProcAcquiredReadLockEvent = finishingProcAcquiredReadLockEvent;
            try
            {
              myShellLocks.Queue("IRA.FinishingProc", FinishingProc);
              // The wait uses 10 ms slices, so a write-lock request during the wait still
              // interrupts the activity; the worker holds its read lock throughout.
              while (!myFinishingProcAcquiredReadLockEvent.WaitOne(10))
              {
                if (IsInterrupted)
                {
                  OnInterruptImpl();
                  return;
                }
              }
            }
            finally
            {
              // Cleared before the event is disposed; FinishingProc copies the field into a local
              // and skips Set when it finds null.
              myFinishingProcAcquiredReadLockEvent = null;
            }
          }
        }
      }
      catch (Exception ex)
      {
        Logger.LogException(ex);
      }
      finally
      {
        EndWorkerThread();
      }
    }

    private bool IsInterrupted
    {
      // On the dispatcher thread a pending write-lock request is ignored, and only the stored flag
      // counts.
      get { return myIsInterrupted || (!myShellLocks.Dispatcher.CheckAccess() && myShellLocks.IsWriteLockRequested); }
    }

    private void FinishingProc()
    {
      try
      {
       
        using (myShellLocks.UsingReadLock())
        {
          // The state is checked again once this call holds its own lock, and again after
          // signalling, because the worker stops watching for interruption once it is signalled.
          if (IsInterrupted)
          {
            OnInterruptImpl();
            return;
          }

          var finishingProcAcquiredReadLockEvent = myFinishingProcAcquiredReadLockEvent;
          if (finishingProcAcquiredReadLockEvent != null)
            finishingProcAcquiredReadLockEvent.Set();
          
          if (!IsInterrupted)
            Finish();
          else
            OnInterruptImpl();
        }
      }
      catch (Exception ex)
      {
        Logger.LogException(ex);
      }
    }

    private void OnInterruptImpl()
    {
      myIsInterrupted = true;
      if (myOnInterruptCalled)
        return;

      myOnInterruptCalled = true;
      OnInterruptSyncWorkerThread();

      if (PlatformObsoleteStatics.HasInstance)
      {
        myShellLocks.Queue(string.Format("IRA.OnInterrupt({0})", ThreadName), OnInterrupt);
      }
    }

    private void DoWork()
    {
      CheckForInterrupt checkForInterrupt = null;
      // Captured on the thread that runs Work, so a write-lock request never interrupts work
      // running on the dispatcher thread.
      var isUIThread = myShellLocks.Dispatcher.CheckAccess();
      if (checkForInterrupt == null)
        checkForInterrupt = () =>
          {
            // The flag is sticky: once any source reports an interruption, every later call
            // returns true.
            myIsInterrupted = myIsInterrupted || (!isUIThread && myShellLocks.IsWriteLockRequested) || (myCheckForInterrupt != null && myCheckForInterrupt());
            return myIsInterrupted;
          };

      using (new InterruptableActivityCookie(checkForInterrupt))
        Work();
    }

    /// <summary>
    /// A cancellation escaping Work passes through after EndWorkerThread, so Finish is skipped and
    /// OnInterrupt is not queued.
    /// </summary>
    public void DoSynch()
    {
      using (myShellLocks.UsingReadLock())
      {
        Start();
        try
        {
          DoWork();
        }
        finally
        {
          EndWorkerThread();
        }
        Finish();
        return;
      }
    }

    public void DoStart()
    {
      // With no platform instance nothing runs, not even Start.
      if (!PlatformObsoleteStatics.HasInstance)
        return;

      if (myIsDoStartCalled)
        throw new InvalidOperationException(string.Format("IRA.DoStart is called twice for thread {0}", ThreadName));
      myIsDoStartCalled = true;
      using (myShellLocks.UsingReadLock())
      {
        Start();
        using (myWorkerThreadAcquiredReadLockEvent = new NativeManualEvent(false, "WorkerThreadAcquiredReadLockEvent"))
        {
          ThreadManager.Instance.ExecuteTask(WorkerThreadProc, System.Threading.ApartmentState.Unknown);
          // Blocks until the worker holds its read lock; only then is this thread's read lock
          // released.
          myWorkerThreadAcquiredReadLockEvent.WaitOne();
        }

        myWorkerThreadAcquiredReadLockEvent = null;
      }
    }
  }

  public class SeldomInterruptChecker
  {
    private const int CHECK_TIME = 20;
    private readonly CheckForInterrupt myCheckForInterrupt;
    private int myCheckCount;

    /// <summary>
    /// When the thread has no cookies the check is null and CheckForInterrupt does nothing.
    /// </summary>
    public SeldomInterruptChecker()
      : this(InterruptableActivityCookie.GetCheck())
    {}

    private SeldomInterruptChecker(CheckForInterrupt checkForInterrupt)
    {
      myCheckForInterrupt = checkForInterrupt;
    }

    public void CheckForInterrupt()
    {
      if (myCheckForInterrupt == null)
        return;

      // The check runs when the count reaches zero and the count is then reset to 20, so checks
      // fall on calls 1, 21, 41 and so on.
      if (myCheckCount == 0)
      {
        if (myCheckForInterrupt())
          throw new ProcessCancelledException();

        myCheckCount = CHECK_TIME;
      }
      myCheckCount--;
    }
  }

  public partial class InterruptableReadActivityThe : InterruptableReadActivity
  {
    [NotNull] private Action myFuncCancelled;
    [NotNull] private Action myFuncCompleted;
    [NotNull] private Action<bool> myFuncCompletedOrCancelled;
    [NotNull] private Action myFuncRun;
    [NotNull] private Action myFuncStart;
    [NotNull] private string myName;

    [NotNull]
    public Action FuncCancelled
    {
      get { return myFuncCancelled; }
      set
      {
        if (value == null)
          throw new ArgumentNullException("value");
        myFuncCancelled = value;
      }
    }

    [NotNull]
    public Action FuncCompleted
    {
      get { return myFuncCompleted; }
      set
      {
        if (value == null)
          throw new ArgumentNullException("value");
        myFuncCompleted = value;
      }
    }

    [NotNull]
    public Action<bool> FuncCompletedOrCancelled
    {
      get { return myFuncCompletedOrCancelled; }
      set
      {
        if (value == null)
          throw new ArgumentNullException("value");
        myFuncCompletedOrCancelled = value;
      }
    }

    [NotNull]
    public Action FuncRun
    {
      get { return myFuncRun; }
      set
      {
        if (value == null)
          throw new ArgumentNullException("value");
        myFuncRun = value;
      }
    }

    [NotNull]
    public Action FuncStart
    {
      get { return myFuncStart; }
      set
      {
        if (value == null)
          throw new ArgumentNullException("value");
        myFuncStart = value;
      }
    }

    [NotNull]
    [LocalizationRequired(false)]
    public string Name
    {
      get { return myName; }
      set
      {
        if (string.IsNullOrEmpty(value))
          throw new ArgumentNullException("value");
        myName = value;
      }
    }

    /// <summary>
    /// Finish and OnInterrupt both end in FuncCompletedOrCancelled, with true for completion and
    /// false for cancellation.
    /// </summary>
    protected override void Finish()
    {
      FuncCompleted();
      FuncCompletedOrCancelled(true);
    }

    protected override void OnInterrupt()
    {
      FuncCancelled();
      FuncCompletedOrCancelled(false);
    }

    protected override void Start()
    {
      FuncStart();
    }

    protected override void Work()
    {
      FuncRun();
    }

    protected override string ThreadName
    {
      get { return myName; }
    }

    /// <summary>
    /// Reruns the activity synchronously until one run finishes without cancellation, sleeping 1 ms
    /// between tries; the check it passes always returns false, so only write-lock requests and
    /// enclosing checks can interrupt it.
    /// </summary>
    public static void ExecuteRestartOnInterruptActivity(IShellLocks locks, Action activity)
    {
      InterruptableReadActivityThe irAct;
      bool cancelled;
      do
      {
        cancelled = false;
        irAct = new InterruptableReadActivityThe(locks, () => false);
        irAct.FuncRun = activity;
        irAct.FuncCancelled = () => cancelled = true;

        try
        {
          irAct.DoSynch();
        }
        catch (Exception ex)
        {
          if (!ex.ContainsProcessCancelledException())
            throw;
          cancelled = true;
        }
        System.Threading.Thread.MemoryBarrier();
        if (cancelled)
          System.Threading.Thread.Sleep(1);
      }
      while (cancelled);
    }
  }
}
