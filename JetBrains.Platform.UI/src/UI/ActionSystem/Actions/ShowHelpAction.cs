/*
 * Always-enabled handler that asks the HelpSystem component to show help, passing an empty topic
 * string and HelpKind.Product.
 */
using JetBrains.Application;
using JetBrains.ActionManagement;
using JetBrains.UI.Application;

namespace JetBrains.UI.ActionSystem.Actions
{
  [ActionHandler]
  class ShowHelpAction : IActionHandler
  {
    void IActionHandler.Execute(JetBrains.Application.DataContext.IDataContext context, DelegateExecute nextExecute)
    {
      PlatformObsoleteStatics.Instance.GetComponent<HelpSystem>().ShowHelp("", HelpSystem.HelpKind.Product);
    }

    bool IActionHandler.Update(JetBrains.Application.DataContext.IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      // Presentation is left at its defaults.
      return true;
    }
  }
}
