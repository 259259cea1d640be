/*
 * Writes and removes the registry entries that declare highlighter attributes as external text
 * markers for the selected Visual Studio hive. Install runs once for each
 * RegisterHighlighterAttribute on an assembly. It returns installation data with four values under
 * the hive's Text Editor\External Markers\{marker guid} key. CleanupRegisteredHighlighters works
 * on the live registry instead and deletes marker subkeys that match this product's name, service
 * guid or package guid. Both methods build the package and provider guids as ToUpperString output
 * wrapped in braces, so the strings that cleanup compares take the same form as those Install
 * writes.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Application.Install;
using JetBrains.Application.Install.InstallationData;
using JetBrains.TextControl.Markup;
using JetBrains.Util;
using JetBrains.VsIntegration.Application;
using JetBrains.VsIntegration.Customization;
using JetBrains.VsIntegration.DocumentModel;
using JetBrains.VsIntegration.Install.VsPackageAssembly;
using Microsoft.Win32;
using JetBrains.Application;

namespace JetBrains.VsIntegration.Whidbey.Markup
{
  [AssemblyAttributeInstaller(typeof(RegisterHighlighterAttribute), InstallerVsVersionAffinity.Specific)]
  public sealed class VsHighlighterInstallerWhidbey : IAssemblyAttributeInstaller<RegisterHighlighterAttribute>
  {
    /// <summary>
    /// Relative key placed under the hive's registry root. Install adds one subkey per marker guid
    /// beneath it, and cleanup enumerates those subkeys.
    /// </summary>
    public const string RegExternalMarkersSuffix = @"Text Editor\External Markers";

    InstallationData IAssemblyAttributeInstaller<RegisterHighlighterAttribute>.Install([NotNull] Installer installer, System.Reflection.Assembly assembly,
                                    [NotNull] RegisterHighlighterAttribute attribute)
    {
      if (installer == null) throw new ArgumentNullException("installer");
      if (attribute == null) throw new ArgumentNullException("attribute");
      // For major version 10 and later, null is returned and no marker entries are written.
      if (installer.VsVersion.Major >= 10)
        return null;

      IVsApplicationDescriptor vsApplicationDescriptor = (IVsApplicationDescriptor) installer.ApplicationDescriptor;
      // The key looks like <hive root>\Text Editor\External Markers\{guid}. Format "B" renders the
      // marker guid with braces and hyphens.
      string markersKey = string.Format("{0}\\{1}\\{2}",
        VsEnvironmentInformation.Discovery.GetVisualStudioRegistryPath(installer.VsHive),
        RegExternalMarkersSuffix,
        VsRegisterHighlighterAttributeEx.GetMarkerTypeGuid(attribute, vsApplicationDescriptor).ToString("B"));
      string packageGuid = "{" +
        new VsPackageClassEmitter.PackageInfo(installer).PackageGuid.ToUpperString() + "}";
      string markerProvider = "{" +
        vsApplicationDescriptor.VsMarkerTypeProviderGuid.ToUpperString() + "}";

      // The unnamed default value and DisplayName both hold the attribute Id. Service names the
      // marker type provider guid, which the highlighting helper proffers at run time.
      List<InstalledRegistryValue> registryValues = new List<InstalledRegistryValue>
        {
          new InstalledRegistryValue(InstalledRegistryHive.Hklm, markersKey, "", attribute.Id),
          new InstalledRegistryValue(InstalledRegistryHive.Hklm, markersKey, "DisplayName", attribute.Id),
          new InstalledRegistryValue(InstalledRegistryHive.Hklm, markersKey, "Package", packageGuid),
          new InstalledRegistryValue(InstalledRegistryHive.Hklm, markersKey, "Service", markerProvider),
        };
      // Only values are listed and the key list is empty, so each key path comes from its values.
      return new InstalledRegistry(EmptyList<InstalledRegistryKey>.InstanceList, registryValues).ToInstallationData();
    }

    /// <summary>
    /// Writes to HKEY_LOCAL_MACHINE directly rather than returning installation data. The root key
    /// is opened writable so its subkeys can be deleted.
    /// </summary>
    public static void CleanupRegisteredHighlighters(Installer installer)
    {
      IVsApplicationDescriptor vsApplicationDescriptor = (IVsApplicationDescriptor) installer.ApplicationDescriptor;
      string productName = vsApplicationDescriptor.ProductName;
      string markerProvider = "{" + vsApplicationDescriptor.VsMarkerTypeProviderGuid.ToUpperString() + "}";
      string packageGuid = "{" + new VsPackageClassEmitter.PackageInfo(installer).PackageGuid.ToUpperString() + "}";

      using (RegistryKey markersKeyRoot = Registry.LocalMachine.OpenSubKey(
        string.Format("{0}\\{1}", VsEnvironmentInformation.Discovery.GetVisualStudioRegistryPath(installer.VsHive),
                      RegExternalMarkersSuffix), true))
      {
        // If the hive has no External Markers key, nothing is there to remove.
        if (markersKeyRoot == null) return;
        // Any exception is logged silently and ends the loop, and subkeys that were already
        // deleted stay deleted.
        try
        {
          // GetSubKeyNames returns an array snapshot, so deleting subkeys while looping over it
          // does not disturb the enumeration.
          foreach (string subkeyName in markersKeyRoot.GetSubKeyNames())
          {
            string displayName;
            string service;
            string package;
            // The child is opened read-only and disposed before DeleteSubKeyTree runs on the same
            // name.
            using (RegistryKey child = markersKeyRoot.OpenSubKey(subkeyName))
            {
              displayName = child.GetValue("DisplayName") as string;
              service = child.GetValue("Service") as string;
              package = child.GetValue("Package") as string;
            }
            // One match is enough: DisplayName starting with the product name, Service equal to
            // the provider guid, or Package equal to the package guid. A missing or non-string
            // value counts as no match.
            if (
              (displayName != null && displayName.StartsWith(productName)) ||
              (service != null && service == markerProvider) ||
              (package != null && package == packageGuid)
              )
            {
              markersKeyRoot.DeleteSubKeyTree(subkeyName);
            }
          }
        }
        catch (Exception ex)
        {
          Logger.LogExceptionSilently(ex);
        }
      }
    }
  }
}
