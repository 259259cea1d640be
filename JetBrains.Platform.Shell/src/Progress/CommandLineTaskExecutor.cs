/*
 * Runs a task with a console progress indicator. Cancellation is wired in through a pushed cookie,
 * and the indicator is disposed when the task ends. The method returns true when the task
 * completes and false on any exception, logging it unless it contains a process-cancelled
 * exception.
 */
using System;
using JetBrains.Util;

namespace JetBrains.Application.Progress
{
  public class CommandLineTaskExecutor : ITaskExecutor
  {
    public bool ExecuteTask(string name, TaskCancelable cancelable, Action<IProgressIndicator> task)
    {
      try
      {
        using (var cli = new CommandLineProgressIndicator(name))
        {
          using (SimpleTaskExecutor.PushProgressCanceledInterruptableCookie(cli))
          {
            task(cli);
          }
        }
        return true;
      }
      catch (Exception ex)
      {
        if (!ex.ContainsProcessCancelledException())
          Logger.LogException(ex);
        return false;
      }
    }
  }
}
