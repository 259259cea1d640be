/*
 * Supplies the fixed parts of license support from build-wide Defines constants. License loading,
 * saving and creation, edition handling and agreement text are left to derived classes. The only
 * per-instance state is the date used for subscription checks, which is fixed in the constructor.
 */
using System;
using System.Collections.Generic;
using JetBrains.Util.DataStructures;

namespace JetBrains.Application.License
{
  /// <summary>
  /// Base class for dummy commercial license support in assemblies that need it but do not event use this support
  /// </summary>
  public abstract class LicenseSupportBase : ILicenseSupport
  {
    /// <summary>
    /// Prefers the configured subscription-check date. If it equals DateTime.MinValue, the
    /// descriptor's build date is used instead.
    /// </summary>
    protected LicenseSupportBase(IApplicationDescriptor descriptor)
    {
      myDateTimeForSubscriptionCheck = Defines.DateTimeForSubscriptionCheck;
      if (myDateTimeForSubscriptionCheck == DateTime.MinValue)
        myDateTimeForSubscriptionCheck = descriptor.BuiltOn;
    }

    //-------- ILicenseSupport methods
    public virtual string ProductGuid { get { return  Defines.LicenseSupportIdentifier; } }

    /// <summary>
    /// Unlike the trial, feedback and notification periods, this is not virtual. The same holds for
    /// the product family and subscription date, so derived classes cannot override them.
    /// </summary>
    public int Version { get { return Defines.NumLicenseAppVersion; } }

    public virtual int FreeTrialPeriod { get { return Defines.NumLicenseFreeTrialDays; } }

    public virtual int FeedbackRequestPeriod { get { return Defines.NumLicenseFeedbackRequestDays; } }

    public virtual int LeftDaysNotification { get { return Defines.NumLicenseLeftDaysNotification; } }

    public DateTime ProductBuiltDateUsedForSubscriptionCheck { get { return myDateTimeForSubscriptionCheck; } }

    public string ProductFamily { get { return Defines.LicenseProductFamily; } }

    //-------- Interface for concrete descendants
    public abstract string GetLicenseAgreement(LicenseType licenseType);
    public abstract LicenseData LoadLicense(ISettingsTable settings, JetBrains.Util.FileSystemPath installDir);
    public abstract void SaveLicense(LicenseData license, ISettingsTable settings);
    public abstract LicenseData CreateLicenseData(string licenseKey, string userName, string companyName);

    public abstract string GetLicenseServerEdition(ProductEdition edition);

    public abstract IEnumerable<ProductEdition> Editions { get; }
    public abstract ProductEdition DecodeProductEdition(int editionCode, IApplicationDescriptor descriptor);

    private DateTime myDateTimeForSubscriptionCheck;
  }
}
