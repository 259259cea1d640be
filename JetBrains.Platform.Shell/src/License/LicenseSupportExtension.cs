using System;
using JetBrains.Annotations;
using JetBrains.Application.Install;

namespace JetBrains.Application.License
{
  public static class LicenseSupportExtension
  {
    /// <summary>
    /// Gets the version of <see cref="ILicenseSupportClient"/> which corresponds to that of <see cref="IApplicationDescriptor.BuiltOn"/>
    /// </summary>
    public static int GetLicenseServerVersionForSubscriptionCheck(IApplicationDescriptor applicationDescriptor)
    {
      return GetLicenseServerVersionForSubscriptionCheck(applicationDescriptor.BuiltOn);
    }

    /// <summary>
    /// Converts a date of product build to version number of <see cref="ILicenseSupportClient"/> 
    /// </summary>
    public static int GetLicenseServerVersionForSubscriptionCheck(DateTime productBuildDate)
    {
      // Packs the date as yyyymmdd, so later builds give larger numbers. For example, 15 June 2013
      // gives 2013*10000 + 6*100 + 15 = 20130615.
      return productBuildDate.Year * 10000 + productBuildDate.Month * 100 + productBuildDate.Day;
    }
  }
}
