/*
 * Always-enabled handler that calls ShowLicense on the license checker component.
 */
using JetBrains.Application;
using JetBrains.ActionManagement;
using JetBrains.UI.Application;

namespace JetBrains.UI.ActionSystem.Actions
{
  [ActionHandler]
  public class ShowEnterLicenseAction : IActionHandler
  {
    public bool Update(JetBrains.Application.DataContext.IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      // No condition: visibility and text stay at the defaults.
      return true;
    }

    public void Execute(JetBrains.Application.DataContext.IDataContext context, DelegateExecute nextExecute)
    {
      PlatformObsoleteStatics.Instance.GetComponent<ILicenseCheckerComponent>().ShowLicense();
    }
  }
}
