/*
 * Shows the action only when logging is enabled and, on execute, flushes the log and opens the log
 * file through the shell.
 */
using System.Diagnostics;
using JetBrains.ActionManagement;
using JetBrains.Util;

namespace JetBrains.UI.ActionSystem.Actions
{
  [ActionHandler]
  public class ShowLogAction : IActionHandler
  {
    public void Execute(JetBrains.Application.DataContext.IDataContext context, DelegateExecute nextExecute)
    {
      if (!Logger.IsLoggingEnabled)
        MessageBox.ShowError("Logging is not enabled.");
      // Flushing first makes pending entries appear in the opened file.
      Logger.Flush();
      Process.Start(Logger.LogFileName.FullPath);
    }

    public bool Update(JetBrains.Application.DataContext.IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      presentation.Visible = Logger.IsLoggingEnabled;
      return Logger.IsLoggingEnabled;
    }
  }
}
