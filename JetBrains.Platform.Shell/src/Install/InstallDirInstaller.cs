/*
 * Produces installation data that records the product's install directory and identity values
 * under one HKLM registry key. The installer's application descriptor supplies the product name
 * and version, which select the key path. A single key object creates five values, and these are
 * wrapped with that key into an installed-registry description and converted to installation data.
 */
using System.Collections.Generic;
using JetBrains.Application.Env.Components;
using JetBrains.Util;

namespace JetBrains.Application.Install
{
  /// <summary>
  /// Stores the installation directory and product information in the registry.
  /// </summary>
  [StaticInstaller (InstallerVsVersionAffinity.Neutral)]
  public class InstallDirInstaller : IStaticInstaller
  {
    /// <summary>
    /// Public value names written under the product key, so the same names are reachable outside
    /// this class.
    /// </summary>
    public static readonly string RegistryInstallDirValueName = "InstallDir";
    public static readonly string RegistryProductFullNameValueName = "ProductFullName";
    public static readonly string RegistryProductNameValueName = "ProductName";
    public static readonly string RegistryProductVersionValueName = "ProductVersion";
    public static readonly string RegistryCompanyNameValueName = "CompanyName";
    
    /// <summary>
    /// Explicit interface implementation, reachable only through an IStaticInstaller reference.
    /// </summary>
    InstallationData.InstallationData IStaticInstaller.InstallStatic (Installer installer)
    {
      IApplicationDescriptor applicationDescriptor = installer.ApplicationDescriptor;

      // Joins the software key prefix and the suffix for this product, this version and this
      // environment with one backslash, giving a path of the form prefix\suffix.
      string settingsPath = string.Format (@"{0}\{1}",
        AnyProductSettingsLocation.ProductRegistryKeyPrefix_Software, 
        new AnyProductSettingsLocation ().GetSettingsPathSuffix (ProductSettingsLocationFlag.ThisProductThisVersionThisEnvironment,
          new ProductNameAndVersion (applicationDescriptor.ProductName, applicationDescriptor.ProductVersion)));
      InstallationData.InstalledRegistryKey defaultRegKey = new InstallationData.InstalledRegistryKey (
        InstallationData.InstalledRegistryHive.Hklm, settingsPath);

      // InstallDir holds the macro reference $(ProductBinariesDir) rather than a literal path. The
      // version is formatted with four components, such as 1.2.3.4.
      List<InstallationData.InstalledRegistryValue> registryValues = new List<InstallationData.InstalledRegistryValue>
      {
        defaultRegKey.CreateValue (RegistryInstallDirValueName, 
          string.Format ("$({0})", InstallationData.InstallationMacroName.ProductBinariesDir)),

        defaultRegKey.CreateValue (RegistryProductNameValueName, installer.ApplicationDescriptor.ProductName),
        defaultRegKey.CreateValue (RegistryProductFullNameValueName, installer.ApplicationDescriptor.ProductFullName),
        defaultRegKey.CreateValue (RegistryProductVersionValueName, installer.ApplicationDescriptor.ProductVersion.ToString (4)),
        defaultRegKey.CreateValue (RegistryCompanyNameValueName, CompanyInfo.Name)
      };

      // The first constructor argument is null. The default key is added through the Keys
      // collection initializer, alongside the five values it created.
      InstallationData.InstalledRegistry registry = new InstallationData.InstalledRegistry (null, registryValues)
      {
        Keys = {defaultRegKey}
      };

      return registry.ToInstallationData ();
    }
  }
}
