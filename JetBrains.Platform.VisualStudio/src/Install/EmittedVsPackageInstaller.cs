/*
 * Builds the registry entries and file list that register a generated Visual Studio package for
 * one VS version and hive. InstallStatic makes the root key under HKLM at the hive's registry
 * path, then each InstallStatic_* helper appends keys and values to two shared lists. Only the
 * package and options-page keys go into the key list; the menu, auto-load and installed-products
 * entries are recorded as values alone. The lists become InstallationData, and the folder entry
 * that ships the package DLL is added to it last. The package GUID in braces format ties every
 * entry to the same package.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using JetBrains.Annotations;
using JetBrains.Application.Install;
using JetBrains.Application.Install.InstallationData;
using JetBrains.VsIntegration.Application;
using JetBrains.VsIntegration.Install.VsPackageAssembly;
using JetBrains.VsIntegration.Package;
using JetBrains.Util;
using Microsoft.VisualStudio;

namespace JetBrains.VsIntegration.Install
{
  [StaticInstaller(InstallerVsVersionAffinity.Specific)]
  public class EmittedVsPackageInstaller : IStaticInstaller
  {
    /// <summary>
    /// Member names become registry key names through ToString(), so renaming a member changes the
    /// key that is written.
    /// </summary>
    enum RegistryKeyNames
    {
      Packages,
      Menus,
      InstalledProducts,
      AutoLoadPackages,
      ToolsOptionsPages,
    }
    /// <summary>
    /// Member names become registry value names through ToString(), so renaming a member changes
    /// the value name that is written.
    /// </summary>
    enum RegistryValueNames
    {
      Class,
      Assembly,
      InprocServer32,
      CodeBase,
      CompanyName,
      ProductName,
      ProductVersion,
      MinEdition,
      ID,
      Package,
      UseInterface,
      Preload,
      Page,
      Sort
    }

    InstallationData IStaticInstaller.InstallStatic(Installer installer)
    {
      if (installer == null) throw new ArgumentNullException("installer");

      // Supplies the package GUID, the class and assembly names and the load-key data used by
      // every helper below.
      var package = new VsPackageClassEmitter.PackageInfo(installer.ApplicationDescriptor, installer.VsVersion);
      var keys = new List<InstalledRegistryKey>();
      var values = new List<InstalledRegistryValue>();
      var keyVisualStudio = new InstalledRegistryKey(InstalledRegistryHive.Hklm, VsEnvironmentInformation.Discovery.GetVisualStudioRegistryPath(installer.VsHive));

      // Each helper only appends to the lists, so the order of these calls only decides the order
      // of entries in them.
      InstallStatic_Package(package, keys, values, keyVisualStudio);
      InstallStatic_Commands(package, values, keyVisualStudio);
      InstallStatic_InstalledProducts(installer, package, values, keyVisualStudio);
      InstallStatic_AutoLoad(package, values, keyVisualStudio);
      InstallStatic_OptionsPage(installer, package, keys, values, keyVisualStudio);            

      var result = new InstalledRegistry(keys, values).ToInstallationData();
      // The DLL entry is a folder rather than registry data, so it is added after the registry
      // lists have been converted.
      result.Folders.Add(InstallStatic_AssemblyFile(installer, package));
      return result;
    }

    static void InstallStatic_Package(VsPackageClassEmitter.PackageInfo package, ICollection<InstalledRegistryKey> keys, ICollection<InstalledRegistryValue> values, InstalledRegistryKey keyVisualStudio)
    {
      var keyPackages = keyVisualStudio.CreateKey(RegistryKeyNames.Packages.ToString());
      // The "B" format writes the GUID in braces, and the same form is used wherever the package
      // GUID appears as a key, a value name or data.
      var keyPackage = keyPackages.CreateKey(package.PackageGuid.ToString("B"));
      keys.Add(keyPackage);

      var info = package.PackageLoadKey;
      // An empty name sets the key's default value, which holds the assembly's full name.
      values.Add(keyPackage.CreateValue("", package.PackageAssembly_FullName));
      values.Add(keyPackage.CreateValue(RegistryValueNames.Class.ToString(), package.PackageClass_FullName));
      values.Add(keyPackage.CreateValue(RegistryValueNames.Assembly.ToString(), package.PackageAssembly_LocalName));
      // Paths are left as $(Name) macros, which are substituted when the data is installed, for
      // example from the macro table passed to LocalInstaller.Install.
      values.Add(keyPackage.CreateValue(RegistryValueNames.InprocServer32.ToString(), String.Format(@"$({0})\mscoree.dll", InstallationMacroName.SystemDir)));
      // Points to the same <local name>.dll file that InstallStatic_AssemblyFile adds to the
      // product binaries.
      values.Add(keyPackage.CreateValue(RegistryValueNames.CodeBase.ToString(), String.Format(@"$({0})\{1}.dll", InstallationMacroName.ProductBinariesDir, package.PackageAssembly_LocalName)));

      values.Add(keyPackage.CreateValue(RegistryValueNames.CompanyName.ToString(), info.CompanyName));
      values.Add(keyPackage.CreateValue(RegistryValueNames.ProductName.ToString(), info.ProductName));
      values.Add(keyPackage.CreateValue(RegistryValueNames.ProductVersion.ToString(), info.ProductVersion2));
      values.Add(keyPackage.CreateValue(RegistryValueNames.MinEdition.ToString(), info.VsMinEdition));
      // The ID value gives the resource ID under which the package load key is stored in the
      // package assembly.
      values.Add(keyPackage.CreateValue(RegistryValueNames.ID.ToString(), VsPackageAssemblyConstants.PackageLoadKeyResourceId));
      values.Add(keyPackage.CreateValue(RegistryValueNames.Preload.ToString(), 1));            
    }

    [Pure, NotNull]
    static InstalledFolder InstallStatic_AssemblyFile([NotNull] Installer installer, [NotNull] VsPackageClassEmitter.PackageInfo package)
    {
      if (installer == null) throw new ArgumentNullException("installer");
      if (package == null) throw new ArgumentNullException("package");

      // Copies <local name>.dll from the product binaries source folder to the root of the install
      // directory, because TargetDir is empty.
      return new InstalledFolder
      {
        Id = package.PackageAssembly_LocalName,
        SourceDir2 = installer.SourceFoldersResolver.GetProductBinariesDir(),
        TargetRoot = InstallationTargetDirRoot.InstallDir,
        TargetDir = FileSystemPath.Empty,
        Files = { new InstalledFile(package.PackageAssembly_LocalName + ".dll") },
      };
    }

    static void InstallStatic_Commands(VsPackageClassEmitter.PackageInfo package, ICollection<InstalledRegistryValue> values, InstalledRegistryKey keyVisualStudio)
    {
      // The Menus value is these three parts joined with commas: an empty first field, the CTO
      // resource ID and a random number from 0 to 65535. For example, resource ID R and random
      // 1234 give ",R,1234".
      var resourceIdString = new List<object>
      {
        "",
        VsPackageAssemblyConstants.CtoResourceId,
        new Random().Next(65536)
      };
      var resourceIdStringCombined = String.Join(",", resourceIdString.Select(x => x.ToString()).ToArray());

      values.Add(
        keyVisualStudio.CreateKey(RegistryKeyNames.Menus.ToString())
          .CreateValue(package.PackageGuid.ToString("B"), resourceIdStringCombined));
    }

    /// <summary>
    /// The package is listed for auto-load both when no solution is open and when a solution
    /// exists.
    /// </summary>
    static readonly Guid[] AutoLoadUiContexts = new[]
    {
      VSConstants.UICONTEXT_NoSolution,
      VSConstants.UICONTEXT_SolutionExists,
    };

    static void InstallStatic_AutoLoad(VsPackageClassEmitter.PackageInfo package, ICollection<InstalledRegistryValue> values, InstalledRegistryKey keyVisualStudio)
    {
      var keyAutoLoadPackages = keyVisualStudio.CreateKey(RegistryKeyNames.AutoLoadPackages.ToString());
      foreach (var ctx in AutoLoadUiContexts)
        values.Add(keyAutoLoadPackages.CreateKey(ctx.ToString("B")).CreateValue(package.PackageGuid.ToString("B"), 0));
    }

    static void InstallStatic_InstalledProducts(Installer installer, VsPackageClassEmitter.PackageInfo package, ICollection<InstalledRegistryValue> values, InstalledRegistryKey keyVisualStudio)
    {
      var keyInstalledProducts = keyVisualStudio.CreateKey(RegistryKeyNames.InstalledProducts.ToString());
      // The product name from the application descriptor is used as the key name.
      var keyProduct = keyInstalledProducts.CreateKey(installer.ApplicationDescriptor.ProductName);
      values.Add(keyProduct.CreateValue(RegistryValueNames.Package.ToString(), package.PackageGuid.ToString("B")));
      values.Add(keyProduct.CreateValue(RegistryValueNames.UseInterface.ToString(), 1));
    }

    static void InstallStatic_OptionsPage(Installer installer, VsPackageClassEmitter.PackageInfo package, ICollection<InstalledRegistryKey> keys, ICollection<InstalledRegistryValue> values, InstalledRegistryKey keyVisualStudio)
    {
      var keyToolsOptionsPages = keyVisualStudio.CreateKey(RegistryKeyNames.ToolsOptionsPages.ToString());
      // The options page key is named after the product and is added to the key list along with
      // its General subpage.
      var keyPage = keyToolsOptionsPages.CreateKey(installer.ApplicationDescriptor.ProductName);
      keys.Add(keyPage);

      values.Add(keyPage.CreateValue(RegistryValueNames.Package.ToString(), package.PackageGuid.ToString("B")));

      // Options subpage
      var subPage = keyPage.CreateKey(VsPackage.GeneralOptionPageName);
      keys.Add(subPage);

      values.Add(subPage.CreateValue(RegistryValueNames.Package.ToString(), package.PackageGuid.ToString("B")));
      // The General subpage names the package that owns it and the GUID of the page, and its Sort
      // value is 0.
      values.Add(subPage.CreateValue(RegistryValueNames.Page.ToString(), VsPackage.GeneralOptionPageGuid.ToString("B")));
      values.Add(subPage.CreateValue(RegistryValueNames.Sort.ToString(), 0));
    }
  }
}
