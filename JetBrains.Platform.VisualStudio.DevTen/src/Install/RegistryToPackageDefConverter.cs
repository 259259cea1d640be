/*
 * For Visual Studio 10 and later, subscribes to the signal that precedes completion of
 * installation-data harvesting. When the signal fires, the whole harvested registry is converted
 * into a UTF-16 "vspackage.pkgdef" through PackageDefWriter. The pkgdef is added as an installed
 * file in the VS-specific binaries folder and as a copy in the per-machine extensions folder. The
 * converted entries are then removed from the data, leaving only the registry items outside the VS
 * hive.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using JetBrains.Annotations;
using JetBrains.Application.Install;
using JetBrains.Application.Install.InstallationData;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.VsIntegration.DevTen.Install
{
  [StaticInstaller(InstallerVsVersionAffinity.SpecificVersion)]
  [SuppressMessage("Microsoft.Design", "CA1053:StaticHolderTypesShouldNotHaveConstructors", Justification = "Needs an (implicit) constructor for the reflection hook to discover the type.")]
  public class RegistryToPackageDefConverter : IStaticInstaller
  {
    /// <summary>
    /// The folder Ids become "MsiExtensionPackageDef.Bin" and "MsiExtensionPackageDef.Ext".
    /// </summary>
    public static readonly string Identity = "MsiExtensionPackageDef";
    public static readonly string IdentitySuffixUnderBin = ".Bin";
    public static readonly string IdentitySuffixUnderExtensions = ".Ext";


    /// <summary>
    /// The conversion is delayed until the <see cref="Installer.BeforeInstallationDataHarvestComplete"/> signal is fired,
    /// so that it works on the completely harvested installation data.
    /// </summary>
    InstallationData IStaticInstaller.InstallStatic(Installer installer)
    {
      if (installer.VsVersion >= new Version(10, 0))
        installer.BeforeInstallationDataHarvestComplete.Advise(data =>
        {
          RegistryToPackageDef(installer, data);
        });

      // Returns null because the contribution is made later, by mutating the harvested data in the
      // handler.
      return null;
    }


    [NotNull]
    public static FileSystemPath GetEmittedPackageDefFilePath([NotNull] Installer installer)
    {
      return VsIntegrationInstaller.GetProductBinariesVsSpecificDir(installer).Combine("vspackage.pkgdef");
    }


    /// <summary>
    /// Read the registry, removing from <paramref name="data"/> registry key/value data found in the corresponding VS hive entry,
    /// putting it into a new file called "vspackage.pkgdef" which gets bundled in the extension package AND the extension body. 
    /// </summary>
    void RegistryToPackageDef([NotNull] Installer installer, [NotNull] InstallationData data)
    {
      if (installer == null)
        throw new ArgumentNullException("installer");
      if (data == null)
        throw new ArgumentNullException("data");


      InstallationData dataRegistryIgnored = null; // assigned inside the delegate below

      // Replaces the default BaseInstallDir mapping ($PackageFolder$) with a reference to the x86
      // product install folder macro.
      var macrosOverride = new Dictionary<InstallationMacroName, string>
        {
          { InstallationMacroName.BaseInstallDir, InstalledReplaceTextInFile.FormatMacroReference(InstalledReplaceTextInFile.StandardMacros.ProductInstallFolderX86) }
        };

      FileSystemPath pathPackageDef = GetEmittedPackageDefFilePath(installer);
      // The delegate must have run before the registry is rebuilt below, since that step reads
      // dataRegistryIgnored.
      pathPackageDef.WriteTextStream(Encoding.Unicode, textwriter =>
      {
        dataRegistryIgnored = PackageDefWriter.Install(data, installer.VsVersion, installer.VsRootSuffix, textwriter, macrosOverride);
      });

      // Only the file name is given, so the source and target names are both "vspackage.pkgdef".
      InstalledFile fileRegData = new InstalledFile(pathPackageDef.Name);

      var folderBin = new InstalledFolder
      {
        Id = Identity + IdentitySuffixUnderBin,
        SourceDir2 = VsIntegrationInstaller.GetProductBinariesVsSpecificDir(installer),
        TargetRoot = InstallationTargetDirRoot.InstallDir,
        TargetDir = VsIntegrationInstaller.GetProductBinariesVsSpecificDir_Relative(installer),
        Files = { fileRegData }
      };
      data.Folders.Add(folderBin);


      {
        // Copies the already-installed pkgdef into the extensions folder, taking its encoding from
        // the file's marker.
        var fileCopiedRegData = new InstalledReplaceTextInFile
        {
          TargetName = pathPackageDef.Name,
          Encoding = InstalledReplaceTextInFile.FileTextEncoding.FromMarker,

          OriginalRoot = folderBin.TargetRoot,
          OriginalDir = folderBin.TargetDir,
          OriginalName = fileRegData.TargetName
        };

        var folderExts = new InstalledFolder
        {
          Id = Identity + IdentitySuffixUnderExtensions,
          TargetRoot = InstallationTargetDirRoot.ExtensionsRoot,
          TargetDir = VsIntegrationInstaller.GetPerMachineExtensionFolderRelPath(installer.ApplicationDescriptor),
          Files = { fileCopiedRegData }
        };
        data.Folders.Add(folderExts);


        // The data now keeps only what PackageDefWriter returned as outside the hive, so the
        // converted keys and values are not also installed into the registry.
        data.Registry.Keys.Clear();
        data.Registry.Keys.AddRange(dataRegistryIgnored.Registry.Keys);
        data.Registry.Values.Clear();
        data.Registry.Values.AddRange(dataRegistryIgnored.Registry.Values);


        Logger.LogMessage(LoggingLevel.VERBOSE, "Turned Visual Studio Registry into a PackageDef file.");
      }
    }
  }
}
