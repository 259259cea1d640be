/*
 * Turns a VSRegisterExtenderAttribute on an assembly into one registry value for installation.
 * Under the Visual Studio registry path for the installer's hive, it sets the default value of an
 * Extenders\CATID\Name key to the attribute's GUID in HKLM.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application.Install;
using JetBrains.Application.Install.InstallationData;
using JetBrains.VsIntegration.Application;

namespace JetBrains.VsIntegration.ProjectModel {
  [AssemblyAttributeInstaller(typeof(VSRegisterExtenderAttribute), InstallerVsVersionAffinity.Specific)]
  public sealed class VsExtenderInstaller : IAssemblyAttributeInstaller<VSRegisterExtenderAttribute> {
    public const string RegExtenderSuffix = "Extenders";

    InstallationData IAssemblyAttributeInstaller<VSRegisterExtenderAttribute>.Install(
      [NotNull] Installer installer,
      System.Reflection.Assembly assembly,
      [NotNull] VSRegisterExtenderAttribute attribute) {
      if (installer == null) throw new ArgumentNullException("installer");
      if (attribute == null) throw new ArgumentNullException("attribute");
      // Both GUIDs use the "B" format, which puts braces around the hyphenated digits, so the key
      // path reads like <VS root>\Extenders\{catid}\Name. The empty value name below targets that
      // key's default value.
      String attributeRegistryPath =
        String.Format("{0}\\{1}\\{2}\\{3}",
          VsEnvironmentInformation.Discovery.GetVisualStudioRegistryPath(installer.VsHive),
          RegExtenderSuffix,
          attribute.CATID.ToString("B"),
          attribute.Name);

      return
        new InstalledRegistry(null, new[] {new InstalledRegistryValue(InstalledRegistryHive.Hklm, attributeRegistryPath, "",
          attribute.Guid.ToString("B"))}).ToInstallationData();
    }
  }
}
