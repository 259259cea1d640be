/*
 * Runs the task on the window's own UI thread instead of a worker: both overrides use the plain
 * TaskHelper, whose Run is posted to the form and executes inside the modal dialog, with no
 * write-lock transfer.
 */
using System;
using JetBrains.Application.Progress;

namespace JetBrains.UI.Application.Progress
{
  [System.Obsolete("Use UITaskExecutor class.")]
  public class SyncProgressWindow : ProgressWindow
  {
    /// <summary>
    /// Appearance is never delayed, so ExecuteTask goes straight to ShowDialog.
    /// </summary>
    private SyncProgressWindow(IMainWindow mainWindow)
      : base(false, mainWindow)
    {
    }

    public override object ExecuteTask(Func<IProgressIndicator, object> task, string taskName, out bool canceled)
    {
      var helper = new TaskHelper(this, task);
      return ExecuteTask(helper, taskName, true, out canceled);
    }

    public override object ExecuteTaskNonCancelable(Func<IProgressIndicator, object> task, string taskName)
    {
      var helper = new TaskHelper(this, task);
      bool canceled;
      return ExecuteTask(helper, taskName, false, out canceled);
    }
  }
}
