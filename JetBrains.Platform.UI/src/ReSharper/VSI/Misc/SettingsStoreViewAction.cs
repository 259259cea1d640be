/*
 * Handles the always-enabled action that asks the storages-view component for the dashboard
 * window, which is reused while it is still alive, and then shows it.
 */
using JetBrains.ActionManagement;
using JetBrains.Application;
using JetBrains.Application.DataContext;
using JetBrains.ReSharper.VSI.Misc;

namespace JetBrains.ReSharper.VSI.Misc
{
  [ActionHandler]
  public class SettingsStoreViewAction : IActionHandler
  {
    bool IActionHandler.Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      return true;
    }

    void IActionHandler.Execute(IDataContext context, DelegateExecute nextExecute)
    {
      var toolWindow = PlatformObsoleteStatics.Instance.GetComponent<SettingsStoreViewToolWindowStoragesView>();
      var toolWindowInstance = toolWindow.OpenDashboardWindow();
      toolWindowInstance.Show(true);
    }
  }
}
