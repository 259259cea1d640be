/*
 * Describes per-user registry values that record where the product's binaries live, along with its
 * name, full name, version and company. They go under a settings key specific to the target Visual
 * Studio version and root suffix. The key path comes from the product settings-location logic.
 * That logic runs against an emulated environment built from the installer's version and suffix,
 * not against a live Visual Studio.
 */
using System.Collections.Generic;
using JetBrains.Application;
using JetBrains.Application.Env.Components;
using JetBrains.Application.Install;
using JetBrains.Application.Install.InstallationData;
using JetBrains.VsIntegration.Application;

namespace JetBrains.VsIntegration.Install
{
  [StaticInstaller(InstallerVsVersionAffinity.Specific)]
  public class InstallDirInstallerVs : IStaticInstaller
  {
    InstallationData IStaticInstaller.InstallStatic(Installer installer)
    {
      IApplicationDescriptor applicationDescriptor = installer.ApplicationDescriptor;
      // The path is the software key prefix followed by the settings suffix. That suffix is
      // computed with no flags from the product name and version, so it differs for each Visual
      // Studio version and root suffix.
      InstalledRegistryKey key = new InstalledRegistryKey(InstalledRegistryHive.Hkcu, string.Format("{0}\\{1}", AnyProductSettingsLocation.ProductRegistryKeyPrefix_Software, new VsAnyProductSettingsLocation((IVsEnvironmentInformation) new VsEnvironmentInformationEmulated(installer.VsVersion, installer.VsRootSuffix)).GetSettingsPathSuffix(ProductSettingsLocationFlag.None, new ProductNameAndVersion(applicationDescriptor.ProductName, applicationDescriptor.ProductVersion))));
      // No keys are passed to the constructor; the key itself is added through the Keys
      // initializer below.
      return new InstalledRegistry((IEnumerable<InstalledRegistryKey>) null, new List<InstalledRegistryValue>()
      {
        key.CreateValue(InstallDirInstaller.RegistryInstallDirValueName, string.Format("$({0})", InstallationMacroName.ProductBinariesDir)),
        key.CreateValue(InstallDirInstaller.RegistryProductNameValueName, installer.ApplicationDescriptor.ProductName),
        key.CreateValue(InstallDirInstaller.RegistryProductFullNameValueName, installer.ApplicationDescriptor.ProductFullName),
        key.CreateValue(InstallDirInstaller.RegistryProductVersionValueName, installer.ApplicationDescriptor.ProductVersion.ToString(4)),
        key.CreateValue(InstallDirInstaller.RegistryCompanyNameValueName, CompanyInfo.Name)
      })
      {
        Keys = {
          key
        }
      }.ToInstallationData();
    }
  }
}
