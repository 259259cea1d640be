/*
 * Runs a coroutine on its own pooled thread and passes control back and forth with the thread that
 * created it, so only one of the pair runs at a time. Each thread records its fiber in a
 * thread-static slot. CreateSecondaryFiber needs the primary already registered there; its task
 * registers itself, signals its creator and then sleeps. YieldTo wakes the target's event and
 * blocks the caller on its own event until control comes back.
 */
using System;
using System.Threading;
using System.Diagnostics.CodeAnalysis;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Threading;
// ReSharper disable NotAccessedField.Local

#pragma warning disable 169

namespace JetBrains.Concurrency
{
  /// <summary>
  /// Represents a C#-like coroutine as a pair of threads. Thread-friendly in the sense that fiber won't preempt the controlling thread.
  /// </summary>
  /// <remarks>
  /// IMPORTANT: The fiber being switched to from the current thread must be the one created with <see cref="CreateSecondaryFiber"/>,
  /// which only works with <see cref="GetPrimaryFiber"/>, otherwise <see cref="InvalidOperationException"/> is thrown.
  /// </remarks>
  public class FiberOverThread : IFiber
  {
    /// <summary>
    /// Each thread sees its own value here. The primary's Disposables bracket sets and clears it,
    /// and so does the secondary's task bracket. YieldTo reads it to find the fiber that is giving
    /// up control.
    /// </summary>
    [ThreadStatic, CanBeNull]
    private static FiberOverThread _current;
    
    public readonly ObsoleteLifetimeAndDefinitionAtTheSameTime Disposables = ((ObsoleteLifetimeAndDefinitionAtTheSameTime)Lifetimes.Define(EternalLifetime.Instance, "FiberOverThread").EnsureEverTerminated_FreeThreaded("FiberOverThread"));
    /// <summary>
    /// Starts unsignaled. The owner blocks on it while another fiber runs, and YieldTo sets it to
    /// resume that owner.
    /// </summary>
    private readonly AutoResetEvent _evtContinue = new AutoResetEvent(false);

    private FiberOverThread()
    {
      if (_current != null)
      {
        // ReSharper disable once ExceptionNotDocumented
        throw new InvalidOperationException(string.Format("Cannot create a duplicate fiber."));
      }

      InitCommon(true);

      // The registration lasts until Dispose, so a later GetPrimaryFiber on this thread returns
      // this instance instead of throwing.
      Disposables.AddBracket(() => _current = this, () => _current = null);
    }

    private FiberOverThread([NotNull] Action action)
    {
      // ReSharper disable ExceptionNotDocumented
      if (action == null)
      {
        throw new ArgumentNullException("action");
      }

      // Captured on the creating thread, because the worker thread's slot starts empty; the worker
      // yields back to this fiber when the action ends.
      FiberOverThread fiberPrimary = _current;
      if (fiberPrimary == null)
      {
        // ReSharper disable once ExceptionNotDocumented
        throw new InvalidOperationException(string.Format("Cannot create a secondary fiber without the primary one that represents the main flow of execution."));
      }
      // ReSharper restore ExceptionNotDocumented

      InitCommon(false);

      using (var evtWaitThread = new ManualResetEvent(false))
      {
        ThreadManager.Instance.ExecuteTask(
          () =>
            {
              // ReSharper disable ExceptionNotDocumented
              if (_current != null)
              {
                throw new InvalidOperationException(string.Format("Thread already occupied."));
              }
              // ReSharper restore ExceptionNotDocumented

              using (Disposable.CreateBracket(() => _current = this, () => _current = null))
              {
                // first event handshake
                evtWaitThread.Set();
                
                // suspend
                _evtContinue.WaitOne();

                try
                {
                  action();
                }
                finally
                {
                  // This is set before yielding. From this thread _current is still this fiber,
                  // and it has now completed, so YieldTo does not wait and the worker can exit.
                  _isCompleted = true;

                  if (!fiberPrimary.IsDisposed)
                  {
                    fiberPrimary.YieldTo();
                  }
                }
              }
            });

        const int waitTimeout = 16;
        // Blocks the creator until the worker has registered itself and parked; construction fails
        // if that handshake takes longer than 16 seconds.
        if (!evtWaitThread.WaitOne(TimeSpan.FromSeconds(waitTimeout)))
        {
          // ReSharper disable once ExceptionNotDocumented
          throw new InvalidOperationException(string.Format("The new thread could not be created for the fiber."));
        }
      }
    }

    [NotNull]
    public static FiberOverThread CreateSecondaryFiber([NotNull] Action action)
    {
      // ReSharper disable once ExceptionNotDocumented
      if (action == null)
      {
        throw new ArgumentNullException("action");
      }
      return new FiberOverThread(action);
    }

    [NotNull]
    public static FiberOverThread GetPrimaryFiber()
    {
      return _current ?? new FiberOverThread();
    }

    #region Internal workings

    private bool _isCompleted;

    protected bool IsDisposed
    {
      get { return _isDisposed; }
    }

    private void InitCommon(bool isPrimary)
    {
      _isPrimary = isPrimary;

      // Ties releasing the event and setting _isDisposed to Disposables, so after Dispose, YieldTo
      // no longer blocks this fiber.
      Disposables.Add(_evtContinue);
      Disposables.AddAction(() => _isDisposed = true);
    }

    #endregion

    public void Dispose()
    {
      Disposables.Terminate();
    }
 
    public void YieldTo()
    {
      FiberOverThread fiberTo = this;

      FiberOverThread fiberFrom = _current;
      if (fiberFrom == null)
      {
        throw new InvalidOperationException("You must be running in a fiber to yield to another fiber.");
      }

      if (fiberFrom == fiberTo || fiberTo.IsCompleted)
      {
        return;
      }

      fiberTo._evtContinue.Set();

      // A disposed or completed fiber skips the wait, since nothing would switch back to it.
      if (!fiberFrom.IsDisposed && !fiberFrom.IsCompleted)
      {
        fiberFrom._evtContinue.WaitOne();
      }
    }

    public bool IsCompleted
    {
      get { return _isCompleted; }
    }

    private bool _isDisposed;

    private bool _isPrimary;

    public bool IsPrimary
    {
      get { return _isPrimary; }
    }
  }
}
