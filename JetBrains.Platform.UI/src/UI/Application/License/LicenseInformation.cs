/*
 * Holds one license configuration (mode, edition, evaluation status, local user license,
 * floating-server settings, permanent ticket) and compares configurations only by the fields that
 * matter for their mode. EvaluationStatus is an int where non-negative values are days left and
 * negative constants mark special states; GetEvaluationLicenseInfo turns it into text and
 * IsEvaluationAvailable into a yes/no. LicenseServerInfo is not stored but asked of the license
 * checker component on each read. The extension class builds a one-line summary for any
 * ILicenseInformation, chosen by mode.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.License;
using JetBrains.Util;

namespace JetBrains.UI.Application.License
{
  public class LicenseInformation : ILicenseInformation
  {
    /// <summary>
    /// Negative sentinels for EvaluationStatus; every other value is read as a day count.
    /// </summary>
    public const int EVALUATION_NOT_SUPPORTED = -1;
    public const int EVALUATION_ERROR = -2;
    public const int EVALUATION_NOT_STARTED = -3;
    public const int EVALUATION_EXPIRED = -4;

    private readonly LicenseCheckerComponent myLicenseCheckerComponent;
    private JetBrains.Application.License.LicenseData myUserLicense;
    private bool myUseCustomLicenseServerUrl;
    private string myCustomLicenseServerUrl;

    /// <summary>
    /// EvaluationStatus is left at 0, which GetEvaluationLicenseInfo shows as "0 days left" and
    /// IsEvaluationAvailable treats as available.
    /// </summary>
    public LicenseInformation(LicenseCheckerComponent licenseCheckerComponent)
    {
      myLicenseCheckerComponent = licenseCheckerComponent;

      LicenseMode = default(LicenseMode);
      PermanentTicket = string.Empty;
      PermanentTicketEmail = string.Empty;
      CustomLicenseServerUrl = string.Empty;
    }

    public int EvaluationStatus { get; set; }

    public LicenseMode LicenseMode { get; set; }

    public bool UseCustomLicenseServerUrl
    {
      get
      {
        return myUseCustomLicenseServerUrl;
      }
      set
      {
        myUseCustomLicenseServerUrl = value;
      }
    }

    public string CustomLicenseServerUrl
    {
      get
      {
        return myCustomLicenseServerUrl;
      }
      set
      {
        myCustomLicenseServerUrl = value;
      }
    }

    public string LicenseServerInfo
    {
      get
      {
        return myLicenseCheckerComponent.GetCurrentLicenseServerInfo();
      }
    }

    public ProductEdition Edition { get; set; }

    public string PermanentTicketEmail { get; set; }

    public string PermanentTicket { get; set; }

    /// <summary>
    /// Mode and edition must match first. Then only the fields for that mode are compared: LOCAL
    /// compares user licenses (two nulls count as equal), FLOATING compares the custom-URL flag and
    /// URL, and PERMANENT_TICKET compares email ignoring case and ticket exactly. Any other mode is
    /// equal on mode and edition alone, and EvaluationStatus is never compared.
    /// </summary>
    public override bool Equals(object obj)
    {
      ILicenseInformation other = obj as ILicenseInformation;
      if (other == null)
        return false;

      if (LicenseMode != other.LicenseMode)
        return false;

      if (!Equals(Edition, other.Edition))
        return false;

      switch (other.LicenseMode)
      {
        case LicenseMode.LOCAL:
          return (myUserLicense == null && other.UserLicense == null) ||
                 (myUserLicense != null && myUserLicense.Equals(other.UserLicense));

        case LicenseMode.FLOATING:
          return myUseCustomLicenseServerUrl == other.UseCustomLicenseServerUrl &&
                 myCustomLicenseServerUrl == other.CustomLicenseServerUrl;

        case LicenseMode.PERMANENT_TICKET:
          return string.Equals(PermanentTicketEmail, other.PermanentTicketEmail, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(PermanentTicket, other.PermanentTicket);

        default:
          return true;
      }
    }

    /// <summary>
    /// Uses only mode and edition, the two fields every Equals call requires to match, so
    /// mode-specific fields cannot make equal objects hash differently; unchecked lets the multiply
    /// by 397 wrap on overflow.
    /// </summary>
    public override int GetHashCode()
    {
      unchecked
      {
        return (LicenseMode.GetHashCode() * 397) ^ (Edition != null ? Edition.GetHashCode() : 0);
      }
    }

    public string GetEvaluationLicenseInfo()
    {
      switch (EvaluationStatus)
      {
        case EVALUATION_ERROR:
          return "not available: installation may be corrupt";
        case EVALUATION_NOT_STARTED:
          return "not started";
        case EVALUATION_EXPIRED:
          return "expired";
        case EVALUATION_NOT_SUPPORTED:
          return "not supported";
        default:
          {
            // E.g. 1 gives "1 day left" and 14 gives "14 days left"; negative values other than
            // the four constants also land here.
            string suffix = EvaluationStatus == 1 ? "1 day" : string.Format("{0} days", EvaluationStatus);
            return suffix + " left";
          }
      }
    }

    /// <summary>
    /// NOT_STARTED counts as available, as does any day count, including 0.
    /// </summary>
    public bool IsEvaluationAvailable
    {
      get
      {
        switch (EvaluationStatus)
        {
          case EVALUATION_EXPIRED:
          case EVALUATION_ERROR:
          case EVALUATION_NOT_SUPPORTED:
            return false;
          default:
            return true;
        }
      }
    }

    public JetBrains.Application.License.LicenseData UserLicense
    {
      get { return myUserLicense; }
      set { myUserLicense = value; }
    }
  }

  public static class LicenseInformationEx
  {
    /// <summary>
    /// Picks text by mode, e.g. EVALUATION with 5 days gives "Free evaluation 5 days left", and a
    /// LOCAL license that is not endless gives "Licensed to: name (expires date)" using the current
    /// culture's short date; modes not listed give "No license required".
    /// </summary>
    public static string GetValidLicensePresentation([NotNull] this ILicenseInformation licenseInfo)
    {
      switch (licenseInfo.LicenseMode)
      {
        case LicenseMode.EVALUATION:
          string evalMessage = "Free evaluation " + licenseInfo.GetEvaluationLicenseInfo();
          return evalMessage;

        case LicenseMode.LOCAL:
          JetBrains.Application.License.LicenseData userLicense = licenseInfo.UserLicense;
          if (userLicense != null)
          {
            string expires = string.Empty;
            if (!userLicense.IsEndless)
            {
              DateTime expirationDate = userLicense.ExpirationDate;
              expires = string.Format(" (expires {0})", expirationDate.ToShortDateString());
            }

            string userName = userLicense.UserName;
            return string.Format("Licensed to: {0}", userName) + expires;
          }

          // LOCAL mode with no user license data falls through to this placeholder text.
          return "<License Data is NULL>";

        case LicenseMode.FLOATING:
          return licenseInfo.LicenseServerInfo;

        case LicenseMode.PERMANENT_TICKET:
          return string.Format("Using permanent license issued for {0}", licenseInfo.PermanentTicketEmail);

        case LicenseMode.NONE:
          return "License has not been checked yet";

        default:
          return "No license required";
      }
    }
  }
}
