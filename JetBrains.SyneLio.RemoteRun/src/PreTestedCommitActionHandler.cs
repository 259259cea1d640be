using JetBrains.ActionManagement;
using JetBrains.Application;
using JetBrains.Application.DataContext;
using JetBrains.Application.Progress;
using JetBrains.ProjectModel;
using JetBrains.SyneLio.Utils.ErrorManagement;
using JetBrains.UI.Application.Progress;
using JetBrains.Util;

namespace JetBrains.SyneLio.RemoteRun
{
  /// <summary>
  /// The changes view's Commit: runs the open solution's pre-tested commit as a task with progress and tells the user how
  /// it ended.
  /// </summary>
  [ActionHandler("SyneLio.RemoteRun.LocalChangesView.Commit")]
  public class PreTestedCommitActionHandler : IActionHandler
  {
    public bool Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      return context.GetData(JetBrains.ProjectModel.DataContext.DataConstants.SOLUTION) != null;
    }

    public void Execute(IDataContext context, DelegateExecute nextExecute)
    {
      ISolution solution = context.GetData(JetBrains.ProjectModel.DataContext.DataConstants.SOLUTION);
      if (solution == null)
        return;
      var preTestedCommit = solution.GetComponent<PreTestedCommit>();
      var errorManager = new ErrorManager();
      bool committed = false;
      PlatformObsoleteStatics.Instance.GetComponent<UITaskExecutor>().FreeThreaded.ExecuteTask("SyneLio - Pre-tested commit", TaskCancelable.Yes,
        progress => errorManager.Catch(() => committed = preTestedCommit.Run(progress, errorManager)));
      if (errorManager.HasErrors)
        MessageBox.ShowError(errorManager.GetErrorsSummary(), "Pre-tested commit");
      else if (committed)
        MessageBox.ShowInfo("The personal build passed; the changes are committed.");
    }
  }
}
