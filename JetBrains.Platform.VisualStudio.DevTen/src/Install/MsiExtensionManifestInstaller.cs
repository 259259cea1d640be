/*
 * For Visual Studio 10 and later, writes a UTF-16 extension manifest through VsixManifestWriter in
 * MSI deployment mode into the product's VS-specific binaries directory. It then returns
 * installation data with two folders. The first installs that file under the install directory.
 * The second places a copy of the installed file in the per-machine extensions folder. For earlier
 * versions nothing is written and null is returned. GetEmittedExtensionManifestFilePath supplies
 * the path that is both written here and named as the source file.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using JetBrains.Annotations;
using JetBrains.Application.Install;
using JetBrains.Application.Install.InstallationData;
using JetBrains.Util;

namespace JetBrains.VsIntegration.DevTen.Install
{
  [StaticInstaller(InstallerVsVersionAffinity.SpecificVersion)]
  [SuppressMessage("Microsoft.Design", "CA1053:StaticHolderTypesShouldNotHaveConstructors", Justification = "Needs an (implicit) constructor for the reflection hook to discover the type.")]
  public class MsiExtensionManifestInstaller : IStaticInstaller
  {
    /// <summary>
    /// Combined with the two suffixes, this forms the folder Ids "MsiExtensionManifest.Bin" and
    /// "MsiExtensionManifest.Ext".
    /// </summary>
    public static readonly string Identity = "MsiExtensionManifest";
    public static readonly string IdentitySuffixUnderBin = ".Bin";
    public static readonly string IdentitySuffixUnderExtensions = ".Ext";


    InstallationData IStaticInstaller.InstallStatic([NotNull] Installer installer)
    {
      if (installer == null)
        throw new ArgumentNullException("installer");

      if (installer.VsVersion < new Version(10, 0, 0, 0))
        return null;

      FileSystemPath pathExtensionManifestFileAbsolute = GetEmittedExtensionManifestFilePath(installer);
      // The target directory must exist before WriteStream creates the file in it.
      pathExtensionManifestFileAbsolute.Directory.CreateDirectory();

      var settings = XmlWriterEx.WriterSettings;
      // The manifest text is written as UTF-16.
      settings.Encoding = System.Text.Encoding.Unicode;
      // Passes null for the assembly, dependent files and install-path macros. The default VS
      // instance path prefix is given as a macro reference to the product install folder rather
      // than a literal path.
      FileSystemPathEx.WriteStream(pathExtensionManifestFileAbsolute, stream => XmlWriterEx.WriteXml(stream, settings, writer =>
        VsixManifestWriter.Install(

          installer: installer,
          writer: writer,

          dllFileAssemblyFullPath: null,
          dependentFilePathsRelative: null,

          pathToVsBinariesRootInstalled: null,
          mapVsInstallPathMacros: null,

          deployment: VsixManifestWriter.DeploymentMode.Msi,

          sDeploymentVsInstancePathPrefixDefault: InstalledReplaceTextInFile.FormatMacroReference(InstalledReplaceTextInFile.StandardMacros.ProductInstallFolder)
          )
      ));

      InstallationData dataThis = new InstallationData();
      // The emitted path ends in ExtensionManifestDefaultFileName, so the source and target names
      // are the same.
      var fileManifest = new InstalledFile(pathExtensionManifestFileAbsolute.Name, targetName: VsixManifestWriter.ExtensionManifestDefaultFileName);

      // Sources the file from the build-side VS-specific binaries directory and targets the same
      // relative "vsX.Y" directory under the install root.
      var folderVsSpecificBinaries = new InstalledFolder
      {
        Id = Identity + IdentitySuffixUnderBin,
        SourceDir2 = VsIntegrationInstaller.GetProductBinariesVsSpecificDir(installer),
        TargetRoot = InstallationTargetDirRoot.InstallDir,
        TargetDir = VsIntegrationInstaller.GetProductBinariesVsSpecificDir_Relative(installer),
        Files = { fileManifest }
      };
      dataThis.Folders.Add(folderVsSpecificBinaries);


      {
        // The copy is taken from the already-installed original identified by root, directory and
        // name, not from the build output. Its encoding is taken from the file's marker.
        var fileManifestCopied = new InstalledReplaceTextInFile
        {
          TargetName = VsixManifestWriter.ExtensionManifestDefaultFileName,
          Encoding = InstalledReplaceTextInFile.FileTextEncoding.FromMarker,

          OriginalDir = folderVsSpecificBinaries.TargetDir,
          OriginalRoot = folderVsSpecificBinaries.TargetRoot,
          OriginalName = fileManifest.TargetName,
        };

        var folderExts = new InstalledFolder
        {
          Id = Identity + IdentitySuffixUnderExtensions,
          TargetRoot = InstallationTargetDirRoot.ExtensionsRoot,
          TargetDir = VsIntegrationInstaller.GetPerMachineExtensionFolderRelPath(installer.ApplicationDescriptor),
          Files = { fileManifestCopied }
        };
        dataThis.Folders.Add(folderExts);
      }
      return dataThis;
    }


    [NotNull]
    public static FileSystemPath GetEmittedExtensionManifestFilePath([NotNull] Installer installer)
    {
      return VsIntegrationInstaller.GetProductBinariesVsSpecificDir(installer)
        .Combine(VsixManifestWriter.ExtensionManifestDefaultFileName);
    }
  }
}
