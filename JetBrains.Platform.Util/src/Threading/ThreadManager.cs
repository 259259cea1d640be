/*
 * Runs actions on a pool of background threads that grows on demand and may be bound to an
 * apartment state. ExecuteTask, under myLock, first trims the pool through UpdateCapacity. It then
 * hands the action to the first idle thread whose apartment matches, or creates a new thread when
 * none does. Each pooled thread blocks on its own AutoResetEvent, runs the action it was given and
 * marks itself idle again under the same lock; a null action tells it to exit. Dispose signals
 * every thread to exit and empties the pool.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using JetBrains.Util;
using JetBrains.Util.Special;

namespace JetBrains.Threading
{
  /// <summary>
  /// Simple thread pool for STA-based (or MTA-based) tasks.
  /// </summary>
  public class ThreadManager : IDisposable
  {
    private class PooledThread
    {

      private readonly AutoResetEvent myEvent;
      private readonly ThreadManager myManager;
      private readonly Thread myThread;

      /// <summary>
      /// Set before the event is signalled; null when the thread is idle or being told to exit.
      /// </summary>
      private Action myAction;
      private bool myIsBusy;

      public PooledThread(ThreadManager manager, ApartmentState apartmentState)
      {
        myManager = manager;
        IsBusy = false;
        myAction = null;
        myEvent = new AutoResetEvent(false);
        // Named after the pool size at creation, before this thread is added, so the first thread
        // is #0.
        myThread = new Thread(() => Logger.Catch(ThreadProc))
        {
          IsBackground = true,
          Name = string.Format("Pool Thread #{0}", myManager.myThreads.Count)
        };
        if (apartmentState != ApartmentState.Unknown)
        {
          myThread.SetApartmentState(apartmentState);
        }
        myThread.Start();
      }

      public ApartmentState ApartmentState
      {
        get { return myThread.GetApartmentState(); }
      }

      public bool IsBusy
      {
        get
        {
          if (myIsBusy)
          {
            // A thread that was aborted mid-task reports itself idle, so the pool can pick it
            // again.
            if(myThread.ThreadState.IsAnyOf(System.Threading.ThreadState.Aborted, System.Threading.ThreadState.AbortRequested))
            {
              myIsBusy = false;
            }
          }

          return myIsBusy;
        }
        set { myIsBusy = value; }
      }

      private void ThreadProc()
      {
        while (true)
        {
          // Woken once per ExecuteTask or Dispose; a null action at that point ends the loop and
          // the thread.
          myEvent.WaitOne();
          if (myAction == null)
          {
            return;
          }

          try
          {
            myAction();
          }
          catch (ThreadAbortException)
          {
            throw;
          }
          catch (Exception ex)
          {
            Logger.LogException(ex);
          }
          finally
          {
            myAction = null;
            // Cleared under the manager's lock because ExecuteTaskInternal reads IsBusy under that
            // lock when choosing a thread.
            lock (myManager.myLock)
            {
              IsBusy = false;
            }
          }
        }
      }

      public void ExecuteTask(Action action)
      {
        // Marked busy before signalling, so a later selection under the manager's lock skips this
        // thread until the action finishes.
        IsBusy = true;
        myAction = action;
        if (myThread.ThreadState.IsAnyOf(System.Threading.ThreadState.Aborted, System.Threading.ThreadState.AbortRequested))
        {
          myThread.Start();
        }
        myEvent.Set();
      }

      public void Dispose()
      {
        myAction = null;
        myEvent.Set();
      }
    }

    /// <summary>
    /// UpdateCapacity keeps the last 50 pool sizes, sampled at most once per 100 ms.
    /// </summary>
    private const int EVENT_HORIZON_SAMPLES = 50;
    private const int SAMPLE_SPAN_MS = 100;
    private static readonly ThreadManager ourInstance = new ThreadManager();

    private readonly object myLock = new object();
    private readonly Stopwatch myStopwatch = new Stopwatch();
    private readonly List<PooledThread> myThreads = new List<PooledThread>();
    private readonly int[] myThreadsCount = new int[EVENT_HORIZON_SAMPLES];

    public ThreadManager()
    {
      myStopwatch.Start();
    }

    public static ThreadManager Instance { get { return ourInstance; } }

    /// <summary>Simple thread pool impl.</summary>
    /// <param name="action">An action to run on a separate thread.</param>
    /// <param name="apartmentState">Desired apartment state of an underlying thread.</param>
    public void ExecuteTask(Action action, ApartmentState apartmentState = ApartmentState.Unknown)
    {
      ExecuteTaskInternal(action, apartmentState);
    }

    public void Dispose()
    {
      lock (myLock)
      {
        foreach (PooledThread thread in myThreads)
        {
          thread.Dispose();
        }
        myThreads.Clear();
      }
    }

    private void ExecuteTaskInternal(Action action, ApartmentState apartmentState)
    {
      lock (myLock)
      {
        UpdateCapacity();
        foreach (PooledThread thread in myThreads)
        {
          // ApartmentState.Unknown accepts a thread of any apartment; otherwise the thread's
          // apartment must match exactly.
          if (!thread.IsBusy && (apartmentState == ApartmentState.Unknown || apartmentState == thread.ApartmentState))
          {
            thread.ExecuteTask(action);
            return;
          }
        }
        var newThread = new PooledThread(this, apartmentState);
        myThreads.Add(newThread);
        newThread.ExecuteTask(action);
      }
    }

    private void UpdateCapacity()
    {
      if (myStopwatch.ElapsedMilliseconds < SAMPLE_SPAN_MS)
        return;
      myStopwatch.Restart();

      // Capacity is the 80th-percentile pool size of the window: a sorted copy is indexed at (49 *
      // 0.8) = 39, the 40th smallest of 50. While fewer than 11 samples are nonzero, the initial
      // zeros make capacity 0.
      var sortedCounts = new int[myThreadsCount.Length];
      Array.Copy(myThreadsCount, sortedCounts, myThreadsCount.Length);
      Array.Sort(sortedCounts);
      int capacity = sortedCounts[(int)((sortedCounts.Length - 1) * 0.8)];

      // The window shifts left, dropping the oldest sample, and records the current size before
      // any trimming.
      Array.Copy(myThreadsCount, 1, myThreadsCount, 0, myThreadsCount.Length - 1);
      myThreadsCount[myThreadsCount.Length - 1] = myThreads.Count;

      if (myThreads.Count <= capacity)
        return;

      var remaining = new List<PooledThread>();
      foreach (PooledThread thread in myThreads)
      {
        // Busy threads are always kept, and idle ones only while the kept list is below capacity;
        // with capacity 3 and threads busy, idle, idle, idle, busy, the third idle thread is
        // disposed and four remain.
        if (thread.IsBusy || remaining.Count < capacity)
          remaining.Add(thread);
        else
          thread.Dispose();
      }
      myThreads.Clear();
      myThreads.AddRange(remaining);
    }
  }
}
