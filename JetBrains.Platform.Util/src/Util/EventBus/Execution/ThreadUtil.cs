/*
 * Runs queued work items one at a time, in order, on a single background thread whose life is
 * bound to a Lifetime. Closing the lifetime clears the thread field, empties the queue and signals
 * the event, so the waiting thread wakes, sees the cleared field and exits. Producers add items
 * under the lock. The thread takes one item under the same lock and runs it outside the lock,
 * logging any exception and moving on to the next item.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Threading;

namespace JetBrains.Util.EventBus.Execution
{
  public class ThreadUtil
  {
    [NotNull]
    private readonly string myName;
    private Thread myThread;
    private readonly object myLock = new object();
    private readonly Queue<IWork> myQueue = new Queue<IWork>();
    private readonly AutoResetEvent myEvent = new AutoResetEvent(false);

    public ThreadUtil(Lifetime lifetime, [NotNull] string name)
    {
      if (name == null) throw new ArgumentNullException("name");
      myName = name;
      lifetime.AddBracket(
        () =>
          {
            myThread = new Thread(ThreadBody)
            {
              Name = myName,
              IsBackground = true
            };

            myThread.Start();
          },
        () =>
          {
            myThread = null;
            myQueue.Clear();
            // Wakes the worker if it is blocked in WaitOne, so it can notice the cleared field and
            // return.
            myEvent.Set();
          }
        );
    }

    public bool CheckThread()
    {
      return Thread.CurrentThread == myThread;
    }

    public void Enqueue(IWork work)
    {
      lock (myLock)
      {
        // After the lifetime ends, new work is silently dropped.
        if (myThread == null)
          return;
        myQueue.Enqueue(work);
        // A signal is needed only when the queue goes from empty to one item. With more items
        // queued the thread is still draining and will not wait.
        if (myQueue.Count == 1)
          myEvent.Set();
      }
    }

    private void ThreadBody()
    {
      try
      {
        while (true)
        {
          IWork work = null;
          lock (myLock)
          {
            // This check under the lock lets the thread stop between items once the lifetime ends.
            if (myThread == null)
              return;
            if (myQueue.Count > 0)
              work = myQueue.Dequeue();
            else
              myEvent.Reset();
          }

          // The event was reset under the lock only when the queue was empty. An Enqueue that
          // happens after the lock is released sets it again, so the wait does not miss that item.
          if (work == null)
            myEvent.WaitOne();
          else
          {
            try
            {
              work.Execute();
            }
            catch (Exception exn)
            {
              Logger.LogException(exn);
            }
          }
        }
      }
      catch (Exception exn)
      {
        Logger.LogException(exn);
      }
    }

    public void AssertAccess()
    {
      if (!CheckThread())
        throw new ThreadAccessException(myThread);
    }

  }
}
