/*
 * Provides a pool of background threads that run jobs from one shared queue, together with the
 * per-activity job sets that feed it. Create returns a Fibers set only when the pool has threads,
 * the strategy is not Disable, no debugger is attached and the write lock is not held. Otherwise
 * it returns an EmptyFibers set that runs each job inline on the caller. A Fibers set counts
 * outstanding jobs. Its Dispose blocks until that count is zero, then rethrows a cancellation or a
 * recorded exception, so callers enqueue jobs and dispose to join them. Worker threads drain the
 * queue under the read lock when takeReadLock is set and stop once the pool's Dispose terminates
 * the queue.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using JetBrains.Annotations;
using static JetBrains.Application.Env.RunsProducts;
using JetBrains.Application.Progress;
using JetBrains.DataFlow;
using JetBrains.Interop.WinApi;
using JetBrains.Threading;
using JetBrains.Util;

namespace JetBrains.Application.Threading
{
  public class MultiCoreFibersPool : IDisposable
  {
    /// <summary>
    /// Static and mutable; it is read at construction and again on every CanUseFibers call, so
    /// changing it also affects later Create calls on existing pools.
    /// </summary>
    public static MultiCoreFiberStrategy Strategy = MultiCoreFiberStrategy.Normal;


    /// <summary>
    /// Runs each job synchronously on the enqueueing thread, so priority makes no difference;
    /// cancellation propagates, other exceptions are logged and swallowed.
    /// </summary>
    private class EmptyFibers : IMultiCoreFibers
    {
      private readonly IShellLocks myLocks;
      private readonly bool myTakeReadLock;
      private readonly string myActivityDescription;

      public EmptyFibers(IShellLocks locks, bool takeReadLock, string activityDescription)
      {
        myLocks = locks;
        myTakeReadLock = takeReadLock;
        myActivityDescription = activityDescription;
      }

      /// <summary>
      /// Nothing to wait for, since every job already finished inside its enqueue call.
      /// </summary>
      public void Dispose()
      {
      }

      public void EnqueueJob(Action action)
      {
        using (myTakeReadLock ? myLocks.UsingReadLock() : Disposable.Empty)
          try
          {
            action();
          }
          catch (ProcessCancelledException)
          {
            throw;
          }
          catch (Exception e)
          {
            Logger.LogException(myActivityDescription, e);
          }
      }

      public void EnqueuePriorityJob(Action action)
      {
        using (myTakeReadLock ? myLocks.UsingReadLock() : Disposable.Empty)
          try
          {
            action();
          }
          catch (ProcessCancelledException)
          {
            throw;
          }
          catch (Exception e)
          {
            Logger.LogException(myActivityDescription, e);
          }
      }
    }

    private class Fibers : IMultiCoreFibers
    {
      private readonly MultiCoreFibersPool myOwner;
      private readonly string myActivityDescription;
      private readonly EventWaitHandle myFiberEvent;
      /// <summary>
      /// Captured on the creating thread and passed to an InterruptableActivityCookie around each
      /// job on the workers.
      /// </summary>
      private readonly CheckForInterrupt myCheckForInterrupt;
      /// <summary>
      /// Used as a flag: greater than zero once any job threw ProcessCancelledException, after
      /// which further jobs are skipped.
      /// </summary>
      private int myHasProcessCancelled = 0;
      /// <summary>
      /// Holds the exception recorded under a "Test" configuration; a later failing job overwrites
      /// an earlier one.
      /// </summary>
      private volatile Exception myLoggedException = null;
      /// <summary>
      /// Incremented before a job is queued and decremented in its finally, so Dispose waits until
      /// it returns to zero.
      /// </summary>
      private int myOutstandingJobs = 0;

      public Fibers(MultiCoreFibersPool owner, string activityDescription)
      {
        myOwner = owner;
        myActivityDescription = activityDescription;
        myFiberEvent = new EventWaitHandle(false, EventResetMode.AutoReset);
        myCheckForInterrupt = InterruptableActivityCookie.GetCheck();
      }

      public unsafe void Dispose()
      {
        // On the dispatcher thread, unless any product configuration value starts with "Test", the
        // wait below also pumps window messages instead of simply blocking.
        var hasGuiThread = myOwner.myLocks.Dispatcher.CheckAccess() && !PlatformObsoleteStatics.Instance.GetComponent<ProductConfigurations>().Configurations.Any(config => config.Value.StartsWith("Test", StringComparison.OrdinalIgnoreCase));

        // CompareExchange with equal values is an atomic read; the loop re-checks after every wake
        // because the auto-reset event is set once per finished job.
        while (Interlocked.CompareExchange(ref myOutstandingJobs, 0, 0) > 0)
        {
          if (hasGuiThread)
          {
            var waitHandle = myFiberEvent.SafeWaitHandle.DangerousGetHandle();
            // Waits on the fiber event with no timeout; a result of 1, one past the single handle,
            // means input arrived rather than the event, so one round of messages is pumped.
            var res = User32Dll.MsgWaitForMultipleObjectsEx(1, (void**)&waitHandle, uint.MaxValue, 0x4BF, 0x4);
            if (res == 1)
            {
              JetDispatcher.PumpMessagesOnce();
            }
          }
          else
          {
            myFiberEvent.WaitOne(Timeout.Infinite, false);
          }
        }

        // Cancellation wins: if one job was cancelled and another threw, ProcessCancelledException
        // is thrown and the recorded exception is dropped.
        if (myHasProcessCancelled > 0)
          throw new ProcessCancelledException();

        if (myLoggedException != null)
        {
          var ex = myLoggedException;
          throw new LoggerException(myActivityDescription, ex);
        }
      }

      private void EnqueueJobImpl(Action action, bool priority)
      {
        // After a cancellation, new jobs are neither counted nor queued.
        if (Interlocked.CompareExchange(ref myHasProcessCancelled, 0, 0) > 0)
          return;

        Interlocked.Increment(ref myOutstandingJobs);

        var wrapper = new Action(() =>
          {
            try
            {
              // Rechecked on the worker because cancellation may have happened while the job
              // waited; the finally still decrements the count.
              if (Interlocked.CompareExchange(ref myHasProcessCancelled, 0, 0) > 0)
                return;

              using (new InterruptableActivityCookie(myCheckForInterrupt))
                action();
            }
            catch (ProcessCancelledException)
            {
              Interlocked.Increment(ref myHasProcessCancelled);
            }
            catch (Exception ex)
            {
              // Under a configuration whose value starts with "Test", the exception is kept for
              // Dispose to rethrow; otherwise it is only logged.
              if (PlatformObsoleteStatics.Instance.GetComponent<ProductConfigurations>().Configurations.Any(config => config.Value.StartsWith("Test", StringComparison.OrdinalIgnoreCase)))
                myLoggedException = ex;
              else
                Logger.LogException(myActivityDescription, ex);
            }
            finally
            {
              Interlocked.Decrement(ref myOutstandingJobs);
              myFiberEvent.Set();
            }
          }
        );

        // All Fibers sets share the pool's queue, so jobs from different activities interleave on
        // the same threads.
        myOwner.myQueue.Enqueue(wrapper, priority);
      }

      public void EnqueueJob(Action action)
      {
        EnqueueJobImpl(action, false);
      }

      public void EnqueuePriorityJob(Action action)
      {
        EnqueueJobImpl(action, true);
      }
    }


    /// <summary>
    /// Threadsafe queue implemented on top of a singly linked list.
    /// </summary>
    private class ConcurrentActionQueue
    {
      private class Entry
      {
        public Action Action;
        public Entry Next;
      }

      private readonly object myLock = new object();
      /// <summary>
      /// Nonzero once Terminate ran; it is never reset, so a terminated queue stays terminated.
      /// </summary>
      private int myTerminating = 0;
      private Entry myHead;
      private Entry myTail;

      // Thread-safe
      [CanBeNull]
      public Action Next()
      {
        while (Interlocked.CompareExchange(ref myTerminating, 0, 0) == 0)
        {
          lock (myLock)
          {
            // Rechecked under the lock because Terminate may run between the loop test and
            // acquiring the lock.
            if (Interlocked.CompareExchange(ref myTerminating, 0, 0) != 0)
              break;

            var next = NextImpl();
            if (next != null)
              return next;

            // Releases the lock until Enqueue or Terminate pulses, then loops to test termination
            // again.
            Monitor.Wait(myLock);
          }
        }

        return null;
      }

      /// <summary>
      /// Caller must hold myLock. When the last entry is removed the tail is cleared too, so the
      /// list is empty again as Enqueue expects.
      /// </summary>
      private Action NextImpl()
      {
        if (myHead != null)
        {
          var next = myHead.Action;
          myHead = myHead.Next;
          if (myHead == null)
          {
            myTail = null;
          }
          return next;
        }
        return null;
      }

      // Thread-safe
      [CanBeNull]
      public Action NextNoWait()
      {
        // After termination null is returned even if entries remain, which ends FiberProc's drain
        // loop.
        if (Interlocked.CompareExchange(ref myTerminating, 0, 0) != 0)
          return null;

        lock (myLock)
        {
          return NextImpl();
        }
      }

      // Thread-safe
      public void Enqueue(Action action, bool priority)
      {
        lock (myLock)
        {
          if (myHead == null)
            myHead = myTail = new Entry {Action = action, Next = null};
          else
          {
            // Priority entries are pushed at the head. Example: normal N, then priority A, then
            // priority B gives the order B, A, N.
            if (priority)
            {
              myHead = new Entry {Action = action, Next = myHead};
            }
            else
            {
              var next = new Entry {Action = action, Next = null};
              myTail.Next = next;
              myTail = next;
            }
          }
          // One pulse per enqueued action wakes at most one waiting worker.
          Monitor.Pulse(myLock);
        }
      }

      // Thread-safe
      public void Terminate()
      {
        // The flag is set before locking so that every thread woken by PulseAll sees it, and each
        // blocked Next returns null.
        Interlocked.Increment(ref myTerminating);
        lock (myLock)
        {
          Monitor.PulseAll(myLock);
        }
      }
    }

    private readonly bool myIsEnabled;
    private readonly IShellLocks myLocks;
    private readonly bool myTakeReadLock;
    private readonly List<Thread> myFiberThreads = new List<Thread>();
    private readonly ConcurrentActionQueue myQueue;

    public MultiCoreFibersPool(string name, IShellLocks locks, bool isEnabled = true, bool takeReadLock = true)
    {
      myLocks = locks;
      myTakeReadLock = takeReadLock;

      // When disabled, neither queue nor threads exist; CanUseFibers then fails because
      // myFiberThreads is empty, so Create always returns EmptyFibers.
      myIsEnabled = isEnabled && Strategy != MultiCoreFiberStrategy.Disable;
      if (!myIsEnabled)
        return;

      myQueue = new ConcurrentActionQueue();

      // Example: 1 CPU gives 2 threads; 8 CPUs give 8, or 16 under the Agressive strategy.
      var cpus = Environment.ProcessorCount;
      int numberOfFibersToStart;
      if (cpus == 1) numberOfFibersToStart = 2;
      else
      {
        numberOfFibersToStart = cpus;
        if (Strategy == MultiCoreFiberStrategy.Agressive)
          numberOfFibersToStart *= 2;
      }
      for (var i = 0; i < numberOfFibersToStart; i++)
      {
        // Background threads do not keep the process alive; Logger.Catch stops an exception from
        // FiberProc propagating out of the thread.
        var thread = new Thread(() => Logger.Catch(FiberProc)) {IsBackground = true, Name = name + " #" + i};
        thread.Start();
        myFiberThreads.Add(thread);
      }
    }

    /// <summary>
    /// Only terminates the queue; the worker threads are not joined here.
    /// </summary>
    public void Dispose()
    {
      if (myIsEnabled)
        myQueue.Terminate();
    }

    /// <summary>
    /// Create fibers for synchroneous parallel processing.
    /// </summary>
    public IMultiCoreFibers Create(string activityDescription = null)
    {
      // EmptyFibers takes the read lock only when the caller lacks read access and the pool was
      // created with takeReadLock.
      return CanUseFibers()
        ? (IMultiCoreFibers) new Fibers(this, activityDescription ?? string.Empty)
        : new EmptyFibers(myLocks, !myLocks.IsReadAccessAllowed && myTakeReadLock, activityDescription ?? string.Empty);
    }

    private void FiberProc()
    {
      // Blocks for the first action, then takes the read lock once and drains with NextNoWait, so
      // a burst of jobs shares one acquisition that is released before blocking again.
      while (true)
      {
        var action = myQueue.Next();
        if (action == null) return;
        try
        {
          using (myTakeReadLock ? myLocks.UsingReadLock() : Disposable.Empty)
            while (action != null)
            {
              action();
              action = myQueue.NextNoWait();
            }
        }
        catch (Exception e)
        {
          // An exception aborts the current drain; it is logged and the thread goes back to
          // waiting for the next action.
          Logger.LogException(e);
        }
      }
    }


    /// <summary>
    /// The debugger and write-lock conditions are checked on each call, so one pool may use threads
    /// for one Create and run inline for the next.
    /// </summary>
    private bool CanUseFibers()
    {
      return
        myFiberThreads.Any()
        && Strategy != MultiCoreFiberStrategy.Disable
        && !Debugger.IsAttached
        && !myLocks.IsWriteLockHeld;
    }
  }
}
