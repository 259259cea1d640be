using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Threading;
using JetBrains.DataFlow;

namespace JetBrains.Util
{
  /// <syntax> public SeparateThreadRunner(Lifetime lifetime, String name,
  /// Action<SeparateThreadRunner> actionToPerform,
  /// Action<SeparateThreadRunner> actionOnTimeout,
  /// TimeSpan timeout)</syntax>
  /// <summary> Runs the <paramref name="actionToPerform">actionToPerform</paramref>
  /// in a separate thread. If it doesn't finish
  /// within the <paramref name="timeout"/> the <paramref name="actionOnTimeout">actionOnTimeout</paramref>
  /// is executed and then action itself is aborted (via <see cref="Thread.Abort()"/>). After that 
  /// the abortion process is traced in a separate asynchronous thread and can be interrupted.
  /// When the runner is executed the 
  /// <paramref name="lifetime"> associated lifetime </paramref> is bound
  /// and in the termination of lifetime the 'wait' thread is interrupted and work thread is aborted if working.
  /// </summary>
  /// <remarks>
  /// Current version doesn't send abort signal to a worked thread after successful completion of the action.
  /// In that case the async action is proposed to be working on a background thread and is dropped by the app domain.
  /// </remarks>
  public class SeparateThreadRunner
  {
    private uint myWorkThreadId;
    private uint myWaitThreadId;
    private Thread myWorkThread;
    private Thread myWaitThread;

    /// <param name="actionOnTimeout">the action to execute in a separate thread on a timeout timeout</param>
    public SeparateThreadRunner(Lifetime lifetime, String name,
      Action<SeparateThreadRunner> actionToPerform, Action<SeparateThreadRunner> actionOnTimeout,
      TimeSpan timeout)
    {
      // Set only when the action completes without throwing, so an exception in the action is also
      // seen as a timeout by the wait thread.
      AutoResetEvent threadFinishedEvent = new AutoResetEvent(false);

      myWorkThread = new Thread(() =>
      {
        try
        {
          myWorkThreadId = JetBrains.Interop.WinApi.Win32Declarations.GetCurrentThreadId();
          actionToPerform(this);
          threadFinishedEvent.Set();
        }
        catch (ThreadAbortException)
        {
          // Cancels the abort so the thread ends normally instead of rethrowing at the end of the
          // catch.
          Thread.ResetAbort();
        }
        catch (Exception ex)
        {
          JetBrains.Util.Logger.LogException(ex);
        }
      })
      {
        Name = $"SeparateThreadRunner.WorkThread {name}",
        IsBackground = true
      };

      myWaitThread = new Thread(() =>
      {
        try
        {
          myWaitThreadId = JetBrains.Interop.WinApi.Win32Declarations.GetCurrentThreadId();

          // A wait index of WaitTimeout means the action did not finish in time; the timeout
          // callback runs before the worker is aborted.
          int idx = WaitHandle.WaitAny(new WaitHandle[] { threadFinishedEvent }, timeout);

          if (idx == WaitHandle.WaitTimeout)
          {
            actionOnTimeout(this);
            AbortThread(myWorkThread, myWorkThreadId, TimeSpan.FromMilliseconds(300));
            myWorkThread = null;
          }
        }
        catch (ThreadAbortException)
        {
          Thread.ResetAbort();
        }
        catch (Exception ex)
        {
          JetBrains.Util.Logger.LogException(ex);
        }
      })
      {
        Name = $"SeparateThreadRunner.WaitThread {name}",
        IsBackground = true
      };

      // When the lifetime ends both threads are aborted with a shorter grace period than the
      // timeout path.
      lifetime.AddAction(() =>
      {
        Logger.LogMessage(LoggingLevel.VERBOSE, "[STR] End life");
        AbortThread(myWorkThread, myWorkThreadId, TimeSpan.FromMilliseconds(50));
        AbortThread(myWaitThread, myWaitThreadId, TimeSpan.FromMilliseconds(50));
        myWorkThread = null;
        myWaitThread = null;
      });

      // The wait thread starts first so the timeout covers the whole run of the worker.
      myWaitThread.Start();
      myWorkThread.Start();
    }

    /// <summary>
    /// Abort the thread if it is alive
    /// </summary>
    /// <param name="thread">The thread</param>
    /// <param name="threadId">The thread id</param>
    /// <param name="abortTimeout">Time to try aborting a thread before killing it</param>
    private static void AbortThread(Thread thread, uint threadId, TimeSpan abortTimeout)
    {
      // Dead or already cleared threads are ignored, so repeated calls from timeout and lifetime
      // end are harmless.
      if ((thread == null) || (!thread.IsAlive))
        return;

      string name = thread.Name;
      bool isAborted = false;
      uint abortThreadId = 0;

      // starting asynchronous abortion thread T1
      // if it doesn't finish in timeout then starting asynchronous thread T2
      // to kill SeparateThreadWorker & abortion threads T1, T2

      // T1 - aborting the asynchronous action thread
      Thread abortThread = new Thread(() =>
      {
        try
        {
          abortThreadId = JetBrains.Interop.WinApi.Win32Declarations.GetCurrentThreadId();
          Logger.LogMessage(LoggingLevel.VERBOSE, "[STR] Aborting thread {0}", name);
          if (thread.IsAlive)
            thread.Abort();
          isAborted = true;
          Logger.LogMessage(LoggingLevel.VERBOSE, "[STR] thread {0} aborted", name);
        }
        catch (Exception ex)
        {
          Logger.LogExceptionSilently(ex);
        }
      })
      {
        Name = $"SeparateThreadRunner.AbortThread {name}",
        IsBackground = true
      };

      // T2 - Killing the aborts if they frustrated
      Thread killThread = new Thread(() =>
      {
        try
        {
          // sleeping timeout
          Thread.Sleep(abortTimeout);
          // Since TerminateThread always returns false, this branch never stops a thread; a stuck
          // worker keeps running as a background thread.
          if (threadId > 0)
          {
            if (isAborted)
              return;
            TerminateThread(threadId, name);
            TerminateThread(abortThreadId, abortThread.Name);
          }
        }
        catch (Exception ex)
        {
          Logger.LogException(ex);
        }
      })
      {
        Name = $"SeparateThreadRunner.TerminateThread {name}",
        IsBackground = true
      };

      abortThread.Start();
      killThread.Start();
    }

    /// <summary>
    /// Thread termination is not supported; the thread is left running.
    /// </summary>
    /// <param name="threadId">The Id thread</param>
    /// <param name="threadName"></param>
    /// <returns>Always <c>false</c>.</returns>
    private static bool TerminateThread(uint threadId, string threadName)
    {
      // Stub: returns false and leaves the thread alone.
      return false;
    }
  }
}
