/*
 * Shows and enables this action only when licensing is available, the license mode is
 * PERMANENT_TICKET and no PermanentTicket is stored yet; executing it asks the license checker to
 * obtain one, passing the FormValidators component.
 */
using JetBrains.Application;
using JetBrains.ActionManagement;
using JetBrains.UI.Application;

namespace JetBrains.UI.ActionSystem.Actions
{
  [ActionHandler]
  public class ObtainPermanentTicketAction : IActionHandler
  {
    public bool Update(JetBrains.Application.DataContext.IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      var licenseChecker = PlatformObsoleteStatics.Instance.TryGetComponent<ILicenseCheckerComponent>();
      // Without a license checker component or with no LicenseSupport, the action is hidden and
      // disabled.
      if (licenseChecker == null || PlatformObsoleteStatics.Instance.GetComponent<IApplicationDescriptor>().LicenseSupport == null)
      {
        presentation.Visible = false;
        return false;
      }

      var licenseInformation = licenseChecker.LicenseInformation.Value;
      // hide action in other modes expect permanent
      if (licenseInformation.LicenseMode != JetBrains.Application.License.LicenseMode.PERMANENT_TICKET)
      {
        presentation.Visible = false;
        return false;
      }

      // Visibility and enablement are one value: true only while PermanentTicket is null or empty.
      presentation.Visible = string.IsNullOrEmpty(licenseInformation.PermanentTicket);
      return presentation.Visible;
    }

    public void Execute(JetBrains.Application.DataContext.IDataContext context, DelegateExecute nextExecute)
    {
      PlatformObsoleteStatics.Instance.GetComponent<ILicenseCheckerComponent>().ObtainPermanentTicket(
        PlatformObsoleteStatics.Instance.GetComponent<JetBrains.CommonControls.Validation.FormValidators>());
    }
  }
}
