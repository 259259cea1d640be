/*
 * Registers the marker type provider guid as a Visual Studio service owned by this package in the
 * selected hive. InstallStatic writes two values under <hive root>\Services\{provider guid}: the
 * default value holds the package guid, and Name holds a fixed display string. Like the external
 * marker installer, it writes nothing for major version 10 or later. As a result, the Service guid
 * referenced by each marker entry is registered for the same versions.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Application.Install;
using JetBrains.Application.Install.InstallationData;
using JetBrains.Util;
using JetBrains.VsIntegration.Application;
using JetBrains.VsIntegration.Customization;
using JetBrains.VsIntegration.Install.VsPackageAssembly;
using JetBrains.Application;

namespace JetBrains.VsIntegration.Whidbey.Markup
{
  [StaticInstaller(InstallerVsVersionAffinity.Specific)]
  public sealed class VsHighlighterServiceInstaller : IStaticInstaller
  {
    public const string RegServicesSuffix = "Services";

    public InstallationData InstallStatic([NotNull] Installer installer)
    {
      if (installer == null) throw new ArgumentNullException("installer");

      // This is the same cutoff as the marker installer, so marker entries and the service they
      // reference appear together.
      if (installer.VsVersion.Major >= 10)
        return null;

      IVsApplicationDescriptor vsApplicationDescriptor = (IVsApplicationDescriptor) installer.ApplicationDescriptor;
      string packageGuid = "{" + new VsPackageClassEmitter.PackageInfo(installer).PackageGuid.ToUpperString() + "}";
      string markerProvider = "{" + vsApplicationDescriptor.VsMarkerTypeProviderGuid.ToUpperString() + "}";

      // Example: the key becomes <hive root>\Services\{PROVIDER-GUID}, using the same braced guid
      // string that marker entries store in their Service value.
      string servicesKey = string.Format("{0}\\{1}\\{2}",
        VsEnvironmentInformation.Discovery.GetVisualStudioRegistryPath(installer.VsHive),
        RegServicesSuffix, markerProvider);

      List<InstalledRegistryValue> registryValues = new List<InstalledRegistryValue>
        {
          new InstalledRegistryValue(InstalledRegistryHive.Hklm, servicesKey, "", packageGuid),
          new InstalledRegistryValue(InstalledRegistryHive.Hklm, servicesKey, "Name", "ReSharper Highlighting Service"),
        };
      return new InstalledRegistry(EmptyList<InstalledRegistryKey>.InstanceList, registryValues).ToInstallationData();
    }
  }
}
