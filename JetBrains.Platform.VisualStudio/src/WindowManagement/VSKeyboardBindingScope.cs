/*
 * Installs a keyboard binding scope declared on an assembly with VSKeyboardBindingScopeAttribute.
 * It parses the attribute's scope GUID. It then writes a KeyBindingTables subkey under the hive's
 * Visual Studio path in HKCU. That subkey holds the resource id as its default value, plus the
 * owning package GUID and the AllowNavKeyBinding flag.
 */
namespace JetBrains.VsIntegration.WindowManagement
{
  using System;
  using JetBrains.Annotations;
  using JetBrains.Interop.WinApi;
  using JetBrains.Application.Install;
  using JetBrains.Application.Install.InstallationData;
  using JetBrains.Util;
  using JetBrains.VsIntegration.Application;
  using JetBrains.VsIntegration.Install.VsPackageAssembly;

  [AssemblyAttributeInstaller(typeof(VSKeyboardBindingScopeAttribute), InstallerVsVersionAffinity.Specific)]
  public class VSKeyboardBindingScope : IAssemblyAttributeInstaller<VSKeyboardBindingScopeAttribute>
  {
    InstallationData IAssemblyAttributeInstaller<VSKeyboardBindingScopeAttribute>.Install(
      [NotNull] Installer installer, System.Reflection.Assembly assembly, [NotNull] VSKeyboardBindingScopeAttribute attribute)
    {
      if (installer == null) throw new ArgumentNullException("installer");
      if (attribute == null) throw new ArgumentNullException("attribute");

      Guid keyBindingGuid;
      try
      {
        // A malformed string surfaces as ArgumentException; a null string throws
        // ArgumentNullException from the Guid constructor, which is not caught here.
        keyBindingGuid = new Guid(attribute.KeyboardBindingScopeGuid);
      }
      catch (FormatException ex)
      {
        throw new ArgumentException("Failed to create guid", ex);
      }

      string visualStudioRegistryPath = VsEnvironmentInformation.Discovery.GetVisualStudioRegistryPath(installer.VsHive);
      string keyBindingTablePath = visualStudioRegistryPath + @"\KeyBindingTables\" + keyBindingGuid.ToString("B").ToUpperInvariant();

      var typeValue = new InstalledRegistryValue(
        InstalledRegistryHive.Hkcu, keyBindingTablePath, "", attribute.ResourceID);

      // An explicit PackageGuid is used as written, without reformatting; otherwise the
      // installer's package GUID is formatted braced and upper case.
      string packageGuid = attribute.PackageGuid ?? new VsPackageClassEmitter.PackageInfo(installer).PackageGuid.ToString("B").ToUpperInvariant();
      var packageValue = new InstalledRegistryValue(
        InstalledRegistryHive.Hkcu, keyBindingTablePath, "Package", packageGuid);

      // Stored as the integer 1 or 0.
      var allowNavKeyBindingValue = new InstalledRegistryValue(
        InstalledRegistryHive.Hkcu, keyBindingTablePath, "AllowNavKeyBinding", attribute.AllowNavKeyBinding ? 1 : 0);
      return new InstalledRegistry(
        EmptyList<InstalledRegistryKey>.InstanceList, new[] { typeValue, packageValue, allowNavKeyBindingValue }).ToInstallationData();
    }
  }
}
