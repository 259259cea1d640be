/*
 * Runs queued jobs one at a time, in enqueue order, on a single background thread and gives
 * callers handles to wait for them. Each JobInfo owns a manual-reset event that is set and closed
 * when its job finishes or is discarded; waiting on an already closed event counts as finished.
 * Producers enqueue under lock(this) and then set the auto-reset job-added event, which wakes
 * ThreadProc to drain the queue. While a job runs, ThreadProc records it for
 * AllCurrentJobsToFinish. Dispose marks termination, releases the waiters of all queued jobs
 * without running them, and joins the thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using JetBrains.Annotations;
using JetBrains.Application.Progress;
using JetBrains.Util;
using JetBrains.Interop.WinApi;

namespace JetBrains.Application.Threading
{
  public class WorkerThread
  {
    public void Dispose()
    {
      // Set first so new enqueues are refused; its setter also wakes the thread so the Join below
      // can return.
      Terminating = true;
      lock (this)
      {
        foreach (JobInfo info in myQueue)
          info.Dispose();
      }

      myThread.Join();
    }

    /// <summary>
    /// Returns null instead of a handle once terminating, so callers must check it.
    /// </summary>
    public WaitHandle ExecuteAsync(Action job)
    {
      var jobInfo = new JobInfo(job);
      lock (this)
      {
        if (Terminating)
          return null;

        myQueue.Enqueue(jobInfo);
      }

      myJobAddedEvent.Set();

      return jobInfo.Wait;
    }

    public WaitHandle AllCurrentJobsToFinish()
    {
      lock (this)
      {
        // If the queue is empty, the running job's handle is given back, or a handle that returns
        // at once when nothing runs. Otherwise the last job's handle is returned, since jobs finish in order.
        if (myQueue.IsEmpty())
          return myCurrentJob != null ? (WaitHandle)myCurrentJob.Wait : () => { };

        return myQueue.Last().Wait;
      }
    }

    /// <summary>
    /// Blocks until the job has run; returns without running it when terminating. Must not be
    /// called from the worker thread, which would then wait on a job only it could run.
    /// </summary>
    public void ExecuteSync(Action job)
    {
      var jobInfo = new JobInfo(job);

      lock (this)
      {
        if (Terminating) return;
        myQueue.Enqueue(jobInfo);
      }

      myJobAddedEvent.Set();

      jobInfo.Wait();
    }

    public void ExecuteSync(Action job, CheckForInterrupt checkForInterrupt)
    {
      // Note: the outer action handle canceled status to avoid command race conditions when user cancels command because it takes too much time.
      var canceled = false;
      var jobInfo = new JobInfo(
        () =>
          {
            // The flag is read and written under the same lock, so once the caller sets it the job
            // either has already started or returns without calling job.
            lock (this)
            {
              if (canceled)
                return;
            }
            job();
          });

      lock (this)
      {
        if (Terminating) return;
        myQueue.Enqueue(jobInfo);
      }


      myJobAddedEvent.Set();

      // Polls the interrupt check about every millisecond; on interrupt the job is marked canceled
      // and ProcessCancelledException is thrown, while a job already running continues on the
      // worker.
      do
      {
        if (checkForInterrupt())
        {
          lock (this)
          {
            canceled = true;
          }
          throw new ProcessCancelledException();
        }
      } while (!jobInfo.Wait(millisecondsTimeout: 1));
    }

    private JobInfo PopJob()
    {
      // Monitor locks are reentrant, so ThreadProc can call this while already holding lock(this).
      lock (this)
      {
        if (myQueue.Count == 0)
          return null;
        else
          return myQueue.Dequeue();
      }
    }

    private bool Terminating
    {
      get { lock (this) return myTerminating; }
      set
      {
        lock (this) myTerminating = value;
        // Signalling wakes a ThreadProc blocked in WaitOne so it observes the new value.
        myJobAddedEvent.Set();
      }
    }

    private void ThreadProc()
    {
      try
      {
        while (!Terminating)
        {
          // The auto-reset event may merge several signals into one wake, so the inner loop drains
          // every queued job, not just one.
          myJobAddedEvent.WaitOne();
          while (true)
          {
            JobInfo job;
            lock (this)
            {
              job = PopJob();
              if (job == null)
                break;
              // A job popped after termination is released without running.
              if (Terminating)
              {
                job.Dispose();
                break;
              }
              myCurrentJob = job;
            }

            // Runs outside the lock so enqueueing and waiting threads are not blocked while the
            // job executes.
            job.ExecuteAndDispose();
            lock (this) myCurrentJob = null;
          }
        }
      }
      catch (Exception e)
      {
        Logger.LogException(e);
      }
    }


    private class JobInfo
    {
      public JobInfo(Action action)
      {
        myAction = action;
        myEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
      }

      public void Dispose()
      {
        // Set before Close so waiters blocked in WaitOne return; the empty catch ignores a
        // repeated Dispose on an already closed event.
        try
        {
          myEvent.Set();
          myEvent.Close();
        }
        catch { }
      }

      public void ExecuteAndDispose()
      {
        try
        {
          myAction();
        }
        catch (Exception e)
        {
          Logger.LogException(e);
        }
        Dispose();
      }

      public void Wait()
      {
        try
        {
          myEvent.WaitOne();
        }
        catch (ObjectDisposedException) { }
      }

      public bool Wait(int millisecondsTimeout)
      {
        try
        {
          return myEvent.WaitOne(millisecondsTimeout, false);
        }
        catch (ObjectDisposedException)
        {
          // A disposed event means the job finished or was discarded, so the wait reports
          // completion.
          return true;
        }
      }

      private readonly Action myAction;
      private readonly EventWaitHandle myEvent;
    }


    private readonly Thread myThread;
    /// <summary>
    /// Handles are delegates that block when invoked, typically a JobInfo's Wait method group.
    /// </summary>
    public delegate void WaitHandle();

    private readonly Queue<JobInfo> myQueue;
    private readonly EventWaitHandle myJobAddedEvent;
    private bool myTerminating;
    private JobInfo myCurrentJob;

    public WorkerThread(string name)
    {
      myJobAddedEvent = new EventWaitHandle(false, EventResetMode.AutoReset);
      myQueue = new Queue<JobInfo>();

      myThread = new Thread(() => Logger.Catch(ThreadProc)) {IsBackground = true, Name = name};
      myThread.Start();
    }
  }
}
