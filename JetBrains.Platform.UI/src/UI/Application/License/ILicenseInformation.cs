/*
 * Read-only view of the current license, covering its mode and edition, evaluation availability
 * and text, an optional user license, license server settings and permanent ticket details.
 */
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.License;
using JetBrains.Interop.WinApi;

namespace JetBrains.UI.Application.License
{
  /// <summary>
  /// This interface represents information about the current license.
  /// </summary>
  public interface ILicenseInformation
  {
    LicenseMode LicenseMode { get; }

    string GetEvaluationLicenseInfo();

    bool IsEvaluationAvailable { get; }

    /// <summary>
    /// Marked CanBeNull, so callers must check for null before they use it.
    /// </summary>
    [CanBeNull]
    LicenseData UserLicense { get; }

    bool UseCustomLicenseServerUrl { get; }
    string CustomLicenseServerUrl { get; }
    string LicenseServerInfo { get; }

    string PermanentTicketEmail { get; }
    string PermanentTicket { get; }

    ProductEdition Edition { get; }
  }
}
