/*
 * Action handler that opens the themed-icons tool window by fetching the tool window manager and
 * its descriptor from the shared component container and showing that descriptor's window class.
 */
using JetBrains.ActionManagement;
using JetBrains.Application;
using JetBrains.Application.DataContext;
using JetBrains.UI.ToolWindowManagement;

namespace JetBrains.UI.ThemedIconsToolWindow
{
  [ActionHandler]
  public class ShowThemedIconsToolWindowAction : IActionHandler
  {
    bool IActionHandler.Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      // Returning true leaves the action available in every context without consulting nextUpdate.
      return true;
    }

    void IActionHandler.Execute(IDataContext context, DelegateExecute nextExecute)
    {
      var toolmanager = PlatformObsoleteStatics.Instance.GetComponent<ToolWindowManager>();
      var descriptor = PlatformObsoleteStatics.Instance.GetComponent<ThemedIconsToolWindow>();

      toolmanager.Classes[descriptor].Show(true);
    }
  }
}
