/*
 * Runs a task synchronously on the calling thread with a null progress indicator. It also provides
 * a cookie that polls a progress indicator's cancellation only periodically. ExecuteTask returns
 * true when the task completes and false when it throws. It logs the exception unless it contains
 * a process-cancelled exception.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.Application.Progress
{
  public class SimpleTaskExecutor : ITaskExecutor
  {
    /// <summary>
    /// Each read allocates a new executor.
    /// </summary>
    public static SimpleTaskExecutor Instance { get { return new SimpleTaskExecutor(); } }

    [NotNull]
    public static IDisposable PushProgressCanceledInterruptableCookie(IProgressIndicator pi)
    {
      int nCalls = 0;
      const int nCallsBetweenChecks = 50;
      bool isCanceledCached = false;

      // pi.IsCanceled is read only on the 51st call after each reset, and the 50 calls before it
      // return false. Once cancellation is seen, it returns true without polling again.
      CheckForInterrupt checkForIterrupt = () =>
      {
        if (isCanceledCached)
          return true;
        if (nCalls++ < nCallsBetweenChecks)
          return false;
        nCalls = 0;
        isCanceledCached = pi.IsCanceled;
        return isCanceledCached;
      };
      return new InterruptableActivityCookie(checkForIterrupt);
    }

    public bool ExecuteTask(string name, TaskCancelable cancelable, Action<IProgressIndicator> task)
    {
      try
      {
        using (NullProgressIndicator nullPi = NullProgressIndicator.Instance)
        using (PushProgressCanceledInterruptableCookie(nullPi))
        {
          task(nullPi);
        }
        return true;
      }
      catch (Exception exception)
      {
        if (!exception.ContainsProcessCancelledException())
          Logger.LogException(exception);
        return false;
      }
    }
  }
}
