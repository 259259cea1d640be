using System;

namespace JetBrains.Application
{
  /// <summary>
  /// Values fixed when the platform is built: the build modes, the company and product names, and
  /// the licence parameters the licence checks read.
  /// </summary>
  public static class Defines
  {
#if JET_MODE_ASSERT
    public static readonly bool IsModeAssert = true;
#else
    public static readonly bool IsModeAssert = false;
#endif

#if JET_MODE_REPORT_EXCEPTIONS
    public static readonly bool IsModeReportExceptions = true;
#else
    public static readonly bool IsModeReportExceptions = false;
#endif

    public const string ProductName = "SyneLio";

    public static readonly Uri UriCompany = new Uri("http://www.vendor.example/");

    /// <summary>Days a build runs, counted from its build date.</summary>
    public const int NumTimeBombDays = 30;

    /// <summary>None set: the build date is used for the subscription check.</summary>
    public static readonly DateTime DateTimeForSubscriptionCheck = DateTime.MinValue;

    public const string LicenseSupportIdentifier = "{6F1D7A0C-3E2B-4C55-9B8E-2A4D1C7E5B93}";
    public const string LicenseProductFamily = ProductName;
    public const int NumLicenseAppVersion = 1;
    public const int NumLicenseFreeTrialDays = 30;
    public const int NumLicenseFeedbackRequestDays = 15;
    public const int NumLicenseLeftDaysNotification = 7;

    /// <summary>The COM class of the product's IDE package (the package class carries the same GUID).</summary>
    public static readonly Guid GuidVsPackageCoClass = new Guid("a2533ab8-712f-4f32-9c30-ea751aee885c");

    /// <summary>The IDE package load key; none is defined for this build.</summary>
    public const string VsPackageLoadKey = "";
  }
}
