/*
 * Describes a per-user registry entry under Visual Studio's AppCommandLine key for a
 * CommandLineSwitchAttribute on an assembly. Install builds the key name and path, adds one value,
 * and returns both wrapped as installation data.
 */
using System;
using System.Globalization;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Install;
using JetBrains.Application.Install.InstallationData;
using JetBrains.Util;
using JetBrains.VsIntegration.Application;

namespace JetBrains.VsIntegration.Install
{
  [AssemblyAttributeInstaller(typeof (CommandLineSwitchAttribute), InstallerVsVersionAffinity.Specific)]
  public class CommandLineInstallerVs : IAssemblyAttributeInstaller<CommandLineSwitchAttribute>
  {
    private static readonly string AppCommandLineRegistryKey = "AppCommandLine";

    InstallationData IAssemblyAttributeInstaller<CommandLineSwitchAttribute>.Install([NotNull] Installer installer, System.Reflection.Assembly assembly, [NotNull] CommandLineSwitchAttribute attribute)
    {
      if (installer == null) throw new ArgumentNullException("installer");
      if (attribute == null) throw new ArgumentNullException("attribute");
      // The name joins the product name, the switch name and, when present, the root suffix with
      // dots. For example, product "Prod", switch "Run" and suffix "Exp" give "Prod.Run.Exp", and
      // an empty suffix gives "Prod.Run".
      string keyName = string.Format("{0}.{1}{2}", installer.ApplicationDescriptor.ProductName, attribute.Name, StringUtil.IsEmpty(installer.VsRootSuffix) ? "" : "." + installer.VsRootSuffix);
      // ToString(2) keeps only the major and minor parts of the version, so 11.0.50727 becomes
      // "11.0" when the Visual Studio registry path is looked up.
      InstalledRegistryKey key = new InstalledRegistryKey(InstalledRegistryHive.Hkcu, string.Format("{0}\\{1}\\{2}", VsEnvironmentInformation.Discovery.GetVisualStudioRegistryPath(installer.VsVersion.ToString(2)), CommandLineInstallerVs.AppCommandLineRegistryKey, keyName));
      // The parameter count is formatted with the invariant culture, so 2 is always stored as "2".
      InstalledRegistryValue installedRegistryValue = key.CreateValue("Arguments", attribute.ParametersCount.ToString(CultureInfo.InvariantCulture));
      return new InstalledRegistry()
      {
        Keys = {
          key
        },
        Values = {
          installedRegistryValue
        }
      }.ToInstallationData();
    }
  }
}
