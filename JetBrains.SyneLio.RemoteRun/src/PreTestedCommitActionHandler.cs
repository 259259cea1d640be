/*
 * Makes the commit action available only with a solution in the data context; running it starts
 * that solution's pre-tested commit on a pool thread, then posts the outcome to the UI thread,
 * which reads the error manager and committed flag only after the run has ended.
 */
using JetBrains.ActionManagement;
using JetBrains.Application;
using JetBrains.Application.DataContext;
using JetBrains.Application.Progress;
using JetBrains.ProjectModel;
using JetBrains.SyneLio.Utils.ErrorManagement;
using JetBrains.Threading;
using JetBrains.Util;

namespace JetBrains.SyneLio.RemoteRun
{
  /// <summary>
  /// The changes view's Commit: runs the open solution's pre-tested commit, which waits for the personal build, on a
  /// pool thread and tells the user how it ended on the UI thread.
  /// </summary>
  [ActionHandler("SyneLio.RemoteRun.LocalChangesView.Commit")]
  public class PreTestedCommitActionHandler : IActionHandler
  {
    public bool Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      // Returning true enables the action, so it is enabled only while a solution is open in the
      // context.
      return context.GetData(JetBrains.ProjectModel.DataContext.DataConstants.SOLUTION) != null;
    }

    public void Execute(IDataContext context, DelegateExecute nextExecute)
    {
      ISolution solution = context.GetData(JetBrains.ProjectModel.DataContext.DataConstants.SOLUTION);
      if (solution == null)
        return;
      var preTestedCommit = solution.GetComponent<PreTestedCommit>();
      var threading = PlatformObsoleteStatics.Instance.GetComponent<IThreading>();
      threading.ThreadManager.ExecuteTask(() =>
      {
        var errorManager = new ErrorManager();
        bool committed = false;
        // If Run throws, Catch records the exception's message and committed stays false.
        errorManager.Catch(() => committed = preTestedCommit.Run(NullProgressIndicator.Instance, errorManager));
        threading.Dispatcher.BeginInvoke("SyneLio - Pre-tested commit", () =>
        {
          // Errors take precedence; when Run returns false without reporting errors, as when there
          // are no changes to send, no message appears.
          if (errorManager.HasErrors)
            MessageBox.ShowError(errorManager.GetErrorsSummary(), "Pre-tested commit");
          else if (committed)
            MessageBox.ShowInfo("The personal build passed; the changes are committed.");
        });
      });
    }
  }
}
