/*
 * Builds the registry data that registers an editor factory with Visual Studio for an assembly
 * carrying InstallVsEditorFactoryAttribute, separately for each VS hive. The key is
 * Software\Microsoft\VisualStudio\<hive>\Editors\{factory GUID} under HKLM. Its default value is
 * the presentable name, and its "Package" value is the product's package GUID, with both GUIDs in
 * braced "B" format. The result is returned as InstallationData for the installer to apply;
 * nothing is written to the registry here.
 */
using System;
using System.Reflection;
using JetBrains.Annotations;
using JetBrains.Application.Install;
using JetBrains.Application.Install.InstallationData;
using JetBrains.Util;
using JetBrains.VsIntegration.Application;
using JetBrains.VsIntegration.Install.VsPackageAssembly;

namespace JetBrains.VsIntegration.EditorManager.Install
{
    [AssemblyAttributeInstaller(typeof(InstallVsEditorFactoryAttribute), InstallerVsVersionAffinity.Specific)]
    public class VsEditorFactoryInstaller : IAssemblyAttributeInstaller<InstallVsEditorFactoryAttribute>
    {
        private const string EditorRegistryPath = @"Editors";

        JetBrains.Application.Install.InstallationData.InstallationData IAssemblyAttributeInstaller<InstallVsEditorFactoryAttribute>.Install(
            [NotNull] JetBrains.Application.Install.Installer installer, Assembly assembly, [NotNull] InstallVsEditorFactoryAttribute attribute)
        {
            if (installer == null) throw new ArgumentNullException("installer");
            if (attribute == null) throw new ArgumentNullException("attribute");

            // GetVisualStudioRegistryPath throws if the installer's hive is empty. The factory
            // GUID is derived from the attribute's factory base class and the application
            // descriptor.
            var regBase = string.Format(@"{0}\{1}\{2}", VsEnvironmentInformation.Discovery.GetVisualStudioRegistryPath(installer.VsHive), 
                EditorRegistryPath, VsEditorFactoryHelpers.GetFactoryGuid(attribute.FactoryBaseClass, installer.ApplicationDescriptor).ToString("B"));

            var registryKey = new InstalledRegistryKey(InstalledRegistryHive.Hklm, regBase);

            var presentableName = attribute.PresentableName;
            // A null or empty attribute name falls back to "<ProductName> Editor Factory".
            if (StringUtil.IsEmpty(presentableName))
                presentableName = installer.ApplicationDescriptor.ProductName + " Editor Factory";

            return new InstalledRegistry(
                new[] { registryKey },
                new[]
                    {
                        registryKey.CreateValue("", presentableName),
                        registryKey.CreateValue("Package", new VsPackageClassEmitter.PackageInfo(installer).PackageGuid.ToString("B")),
                    }
                    ).ToInstallationData();
        }
    }
}
