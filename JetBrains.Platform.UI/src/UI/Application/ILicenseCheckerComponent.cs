/*
 * License checking surface with observable product edition and license information, plus calls to
 * show the license (returning a bool), shut down, report a lost license with a reason, obtain or
 * return a permanent ticket, and get a feedback URL.
 */
using JetBrains.CommonControls.Validation;
using JetBrains.DataFlow;
using JetBrains.UI.Application.License;

namespace JetBrains.UI.Application
{
  public interface ILicenseCheckerComponent
  {
    IProperty<ProductEditionValue> ProductEditionValue { get; }

    IProperty<ILicenseInformation> LicenseInformation { get; }

    void ShutdownProduct();

    void LicenseWentOff(string licenseWentOffReason);

    bool ShowLicense();

    void ReturnPermanentTicket();

    string GetSubmitFeedbackUrl();

    void ObtainPermanentTicket(FormValidators formValidators);
  }
}
