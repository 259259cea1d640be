/*
 * Action handler that closes the most recently active tool window instance. Update enables the
 * action only when such an instance exists. Execute reads the instance again and closes it.
 */
using JetBrains.ActionManagement;
using JetBrains.Application.DataContext;
using JetBrains.Application;
using JetBrains.UI.ToolWindowManagement;

namespace JetBrains.WindowManagement.Actions
{
  [ActionHandler("WindowManager.CloseRecentTool")]
  public class CloseToolContentActionHandler : IActionHandler
  {
    private ToolWindowManager Manager
    {
      get { return PlatformObsoleteStatics.Instance.GetComponent<ToolWindowManager>(); }
    }

    public bool Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      return Manager.LastActiveInstance.Value != null;
    }

    public void Execute(IDataContext context, DelegateExecute nextExecute)
    {
      var instance = Manager.LastActiveInstance.Value;
      // Checked again because the value can be cleared between Update and Execute.
      if (instance != null)
        instance.Close();
    }
  }
}
