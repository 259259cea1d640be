/*
 * Lets the user return a stored permanent license after a yes/no confirmation; the action is shown
 * and enabled only when licensing is available and a PermanentTicket is stored.
 */
using JetBrains.Application;
using JetBrains.ActionManagement;
using JetBrains.UI.Application;
using JetBrains.Util;

namespace JetBrains.UI.ActionSystem.Actions
{
  [ActionHandler]
  public class ReturnPermanentTicketAction : IActionHandler
  {
    public void Execute(JetBrains.Application.DataContext.IDataContext context, DelegateExecute nextExecute)
    {
      // Answering no leaves the license untouched.
      if (!MessageBox.ShowYesNo("Proceed with permanent license return?", "Return permanent license"))
        return;
      
      PlatformObsoleteStatics.Instance.GetComponent<ILicenseCheckerComponent>().ReturnPermanentTicket();
    }

    public bool Update(JetBrains.Application.DataContext.IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      var licenseChecker = PlatformObsoleteStatics.Instance.TryGetComponent<ILicenseCheckerComponent>();
      // Missing checker or LicenseSupport hides and disables the action, as in the obtain handler.
      if (licenseChecker == null || PlatformObsoleteStatics.Instance.GetComponent<IApplicationDescriptor>().LicenseSupport == null)
      {
        presentation.Visible = false;
        return false;
      }

      var licenseInformation = licenseChecker.LicenseInformation.Value;
      // The inverse of the obtain handler's final test, without its license mode check.
      presentation.Visible = !string.IsNullOrEmpty(licenseInformation.PermanentTicket);
      return presentation.Visible;
    }
  }
}
