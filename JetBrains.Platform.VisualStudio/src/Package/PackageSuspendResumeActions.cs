/*
 * Registers one handler for the Suspend, Resume and ToggleSuspended actions that keeps them always
 * enabled. Executing any of them only shows an error message box and does not pass control to the
 * next handler.
 */
using JetBrains.ActionManagement;
using JetBrains.Application.DataContext;
using JetBrains.Util;

namespace JetBrains.VsIntegration.Package
{
  [ActionHandler(Suspend, Resume, ToggleSuspended)]
  public class PackageSuspendResumeActions : IActionHandler
  {
    public const string Resume = "Resume";
    public const string Suspend = "Suspend";
    public const string ToggleSuspended = "ToggleSuspended";

    public void Execute(IDataContext context, DelegateExecute nextExecute) { MessageBox.ShowError("The package has failed to execute the action."); }

    /// <summary>
    /// Always true, so the actions are never disabled.
    /// </summary>
    public bool Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate) => true;
  }
}
