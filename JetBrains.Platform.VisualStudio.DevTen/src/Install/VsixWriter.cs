/*
 * Packs a Visual Studio extension into a VSIX container using System.IO.Packaging. Install opens a
 * package over the caller's stream and writes the parts in this order: the manifest, the pkgdef
 * registry part, installation data files for both the VS-specific and a VS-version-neutral
 * installer, the product assemblies with their satellites, the icon and preview images, and the
 * license. Every copied file part goes through WriteFile, which rejects missing sources and
 * duplicate part URIs. Any two sources that map to the same part name therefore abort the whole
 * package. MIME types for all parts come from the Windows registry through GetMimeType.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Text;
using JetBrains.Annotations;
using JetBrains.Application.Install;
using JetBrains.Application.Install.InstallationData;
using JetBrains.Build.AllAssemblies;
using JetBrains.DataFlow;
using JetBrains.Extension;
using JetBrains.Metadata.Utils;
using JetBrains.Util;
using JetBrains.Util.Special;
using Microsoft.Win32;

namespace JetBrains.VsIntegration.DevTen.Install
{
  /// <summary>Writes VSIX files.</summary>
  public static class VsixWriter
  {
    /// <summary>
    /// The values are tested as bits. WriteAssemblySet checks the XmlDoc and strong-name bits,
    /// while PDB satellites are added whenever the assembly configuration declares a program
    /// database.
    /// </summary>
    [Flags]
    public enum CreateVsixFlags
    {
      /// <summary>
      /// Include PDB files of assemblies in the package.
      /// </summary>
      OptionIncludePdb = 0,

      /// <summary>
      /// Include XmlDoc files of assemblies in the package.
      /// </summary>
      OptionIncludeXmlDoc = 1,

      /// <summary>
      /// Check if any product assemblies are missing strong name.
      /// </summary>
      OptionRequireStrongName = 2,
    }

    /// <summary>
    /// Compression used for the package parts.
    /// </summary>
    private static readonly CompressionOption
      Compression = CompressionOption.Maximum;

    /// <summary>
    /// These fixed part URIs are shared between the writers and the manifest.
    /// PackUriHelper.CreatePartUri turns the relative name into an absolute part name, so
    /// "ProductIcon.png" becomes "/ProductIcon.png".
    /// </summary>
    private static readonly Uri
      UriPartIcon =
        PackUriHelper.CreatePartUri(new Uri("ProductIcon.png", UriKind.Relative));

    private static readonly Uri
      UriPartLicense =
        PackUriHelper.CreatePartUri(new Uri("ProductLicense.rtf",
                                            UriKind.Relative));

    private static readonly Uri
      UriPartPackageDef =
        PackUriHelper.CreatePartUri(new Uri("ProductRegistry.PkgDef",
                                            UriKind.Relative));

    private static readonly Uri
      UriPartPreview =
        PackUriHelper.CreatePartUri(new Uri("ProductPreview.png",
                                            UriKind.Relative));

    /// <summary>
    /// The manifest refers to the pkgdef, icon, preview and license parts by these same URIs, so
    /// renaming one changes both the part and the reference to it.
    /// </summary>
    private static readonly Uri
      UriPartVsixManifest =
        PackUriHelper.CreatePartUri(new Uri("extension.vsixmanifest",
                                            UriKind.Relative));

    /// <summary>Writes a VSIX container for the package with the specified
    /// parameters.</summary>
    /// <param name="installer">The installer (and the layout).</param>
    /// <param name="streamVsixOutput">Output stream for the VSIX.</param>
    /// <param name="pathProductLicenseFile">Should be a file of limited RTF dialect supported by VS.</param>
    /// <param name="flags">Behavior options.</param>
    public static void Install([NotNull] Installer installer,
                               [NotNull] Stream streamVsixOutput,
                               [NotNull] FileSystemPath pathProductLicenseFile,
                               CreateVsixFlags flags)
    {
      if (installer == null) throw new ArgumentNullException("installer");
      if (streamVsixOutput == null)
      {
        throw new ArgumentNullException("streamVsixOutput");
      }
      if (pathProductLicenseFile == null)
      {
        throw new ArgumentNullException("pathProductLicenseFile");
      }

      // FileMode.CreateNew with ReadWrite makes a new package in the stream. Disposing it at the
      // end of the block flushes all parts into the stream, so the output is complete only after
      // this method returns.
      using (Package package = Package.Open(
        streamVsixOutput, FileMode.CreateNew, FileAccess.ReadWrite))
      {
        // The manifest is written first but refers to the other parts only by URI. Those parts are
        // created by the calls below before the package is closed.
        WriteVsixManifest(installer, package);
        WriteInstallationDataRegistry(installer, package);
        WriteInstallationDataFiles(package, installer);

        // The version-neutral installer lives only for this lambda's lifetime. Its files go into
        // the same package as the VS-specific ones, so a target part produced by both makes
        // WriteFile throw.
        Lifetimes.Using(lifetime =>
          WriteInstallationDataFiles(
            package, CreateVsVersionNeutralInstaller(lifetime, installer)));

        WriteProductBinaries(installer, package, flags);
        WriteProductClipart(installer, package);
        WriteProductLicense(package, pathProductLicenseFile);
      }
    }

    [NotNull]
    private static Installer CreateVsVersionNeutralInstaller([NotNull] Lifetime lifetime,
                                                             [NotNull] Installer installerVsSpecific)
    {
      if (installerVsSpecific == null)
      {
        throw new ArgumentNullException("installerVsSpecific");
      }

      // Builds a fresh installer from the same assembly configuration string and source base
      // folders, which are the only state carried over from the VS-specific installer.
      return new Installer(lifetime,
        installerVsSpecific.AssemblyConfigurationsString,
        installerVsSpecific.SourceFoldersResolver.BaseFolders);
    }

    /// <summary>Resolves the MIME type for the specified extension.</summary>
    /// <param name="sExtensionWithDot">The extension including the beginning ".".</param>
    /// <returns>The mime type or application/octet-stream.</returns>
    [JetBrains.Annotations.NotNull]
    private static string GetMimeType(
      [JetBrains.Annotations.NotNull] string sExtensionWithDot)
    {
      if (sExtensionWithDot == null)
      {
        throw new ArgumentNullException("sExtensionWithDot");
      }

      // Looks up HKEY_CLASSES_ROOT\<extension> and its "Content Type" value. If the key is absent
      // or the value is missing, not a string or empty, the default stays. For example, ".png"
      // yields whatever the machine registers for it, or application/octet-stream.
      const string DEFAULT = "application/octet-stream";
      string mimetype = DEFAULT;

      // http://msdn.microsoft.com/en-us/library/ekw909eb.aspx
      using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(sExtensionWithDot))
      {
        if (key != null)
        {
          string localmime = key.GetValue("Content Type") as string;
          if (!String.IsNullOrEmpty(localmime))
          {
            mimetype = localmime;
          }
        }
      }

      return mimetype;
    }


    private static void WriteAssemblySet([JetBrains.Annotations.NotNull] Package package,
                                         AssemblyKind kind,
                                         [JetBrains.Annotations.NotNull] Installer
                                           installer, CreateVsixFlags flags)
    {
      if (installer == null) throw new ArgumentNullException("installer");
      if (package == null) throw new ArgumentNullException("package");

      // All assemblies of one kind come from this single source folder. Each is written under its
      // bare file name at the package root, so equal file names across kinds collide in WriteFile.
      var pathSourceFolder = kind.ResolveFolder(installer.SourceFoldersResolver);

      // write the product assemblies specified in the configuration file
      int cCount = 0;
      foreach (ConfiguredAssemblyXml assemblyxml in
        kind.GetAssembliesInConfiguration(installer))
      {
        // The cast throws InvalidCastException if the configuration yields an entry that is not an
        // InstalledAssemblyXml.
        InstalledAssemblyXml installedassemblyxml = (InstalledAssemblyXml) assemblyxml;
        // write the assembly file
        cCount++;

        // The assembly part is written before the checks below, so a COM self-registering or
        // unsigned assembly throws after its file is already in the package.
        FileSystemPath pathAssembly = pathSourceFolder.FindAssemblyFile(installedassemblyxml.Name);
        var assemblyext = pathAssembly.ExtensionWithDot;
        WriteFile(pathAssembly,
          package, pathAssembly.Name,
          kind.ToString(),
          () =>
            String.Format("Error processing {0} assembly {1}.", kind,
              pathAssembly.NameWithoutExtension));

        // Validate parameters
        if (installedassemblyxml.ComSelfRegister)
        {
          throw new InvalidOperationException(
            String.Format("COM self-registration is not supported in VSIX."));
        }
        // Applies only with OptionRequireStrongName. The assembly name must be readable from the
        // file and must carry a non-empty public key token; otherwise InvalidOperationException
        // stops the packaging.
        if ((flags & CreateVsixFlags.OptionRequireStrongName) != 0)
        {
          AssemblyNameInfo assemblyname = pathAssembly.GetAssemblyName();
          if (assemblyname == null)
          {
            throw new InvalidOperationException(
              String.Format(
                "Assembly name cannot be obtained from {0}",
                pathAssembly.FullPath));
          }
          byte[] publickeytoken = assemblyname.GetPublicKeyToken();
          if (publickeytoken == null || publickeytoken.Length == 0)
          {
            throw new InvalidOperationException(
              String.Format(
                "The assembly “{0}” does not have a strong name.",
                installedassemblyxml.Name));
          }
        }

        // write assembly satellites do not fail if the file does not exist
        var satelliteAdder = new Action<string, string, bool>(
          (sSatelliteFileName, sSatelliteTitle, bFailIfMissing) =>
          {
            // Satellites are looked up next to the assembly in the same source folder. Optional
            // ones are skipped silently when absent, while required ones go to WriteFile, which
            // throws for a missing file.
            FileSystemPath pathFile = pathSourceFolder.Combine(sSatelliteFileName);
            if (!bFailIfMissing && !pathFile.ExistsFile)
            {
              return;
            }
            WriteFile(pathFile, package, sSatelliteFileName,
              kind + " " + sSatelliteTitle,
              () =>
                String.Format(
                  "Error processing {0} assembly {1} satellite {2}.",
                  kind, pathAssembly.NameWithoutExtension, sSatelliteTitle));
          });

        // check for an attached program database file
        if (installedassemblyxml.HasProgramDatabase)
        {
          // For an assembly named "Foo" the PDB part is "Foo.pdb". It is required only for product
          // binaries and optional for other kinds; the XmlDoc below follows the same rule.
          satelliteAdder(installedassemblyxml.Name + ".pdb",
            "PDB file",
            kind == AssemblyKind.ProductBinaries);
        }

        // check for an attached XmlDoc file
        if ((flags & CreateVsixFlags.OptionIncludeXmlDoc) != 0 &&
            installedassemblyxml.HasXmlDoc)
        {
          // The XmlDoc is added when the flag asks for it and the configuration declares it,
          // required only for product binaries.
          satelliteAdder(installedassemblyxml.Name + ".xml",
            "XmlDoc file",
            kind == AssemblyKind.ProductBinaries);
        }

        // check for an application configuration file
        if (installedassemblyxml.HasAppConfig)
        {
          // Uses the name plus the assembly's own extension, so "Foo" resolved to "Foo.dll" gives
          // "Foo.dll.config". The manifest below likewise gives "Foo.dll.manifest", and both are
          // required when declared.
          satelliteAdder(installedassemblyxml.Name + assemblyext + ".config",
            "application configuration file", true);
        }

        // check for an assembly manifest file
        if (installedassemblyxml.HasMainfest)
        {
          satelliteAdder(installedassemblyxml.Name + assemblyext + ".manifest",
            "assembly manifest file", true);
        }

        // check for managed codegen dlls
        if (installedassemblyxml.HasXmlSerializers)
        {
          // The serializer assembly puts the extension after the suffix, for example
          // "Foo.XmlSerializers.dll", and it is required when declared.
          satelliteAdder(
            installedassemblyxml.Name + ".XmlSerializers" + assemblyext,
            "serialization assembly", true);
        }
      }

      // cCount counts every assembly reached in the loop, so a nonzero count is logged only when
      // no exception interrupted it.
      Logger.LogMessage(LoggingLevel.INFO, "Added {0} {1} assemblies.",
        cCount, kind);
    }

    private static void WriteFile(
      [JetBrains.Annotations.NotNull] FileSystemPath pathSource,
      [JetBrains.Annotations.NotNull] Package package,
      [JetBrains.Annotations.NotNull] string sPartName,
      [JetBrains.Annotations.NotNull] string sFileKindForLogging,
      [JetBrains.Annotations.NotNull] Func<string> FCommentOnErrors)
    {
      if (sPartName == null) throw new ArgumentNullException("sPartName");
      // The part name is turned into a part URI, so "Foo.dll" becomes "/Foo.dll".
      WriteFile(pathSource, package, PackUriHelper.CreatePartUri(new Uri(sPartName, UriKind.Relative)), sFileKindForLogging, FCommentOnErrors);
    }


    private static void WriteFile([JetBrains.Annotations.NotNull] FileSystemPath pathSource,
                                  [JetBrains.Annotations.NotNull] Package package,
                                  [JetBrains.Annotations.NotNull] Uri uriPart,
                                  [JetBrains.Annotations.NotNull] string
                                    sFileKindForLogging,
                                  [JetBrains.Annotations.NotNull] Func<string>
                                    FCommentOnErrors)
    {
      if (pathSource == null) throw new ArgumentNullException("pathSource");
      if (package == null) throw new ArgumentNullException("package");
      if (uriPart == null) throw new ArgumentNullException("uriPart");
      // FCommentOnErrors is called only while building an error message, so its text costs nothing
      // on success.
      if (FCommentOnErrors == null) throw new ArgumentNullException("FCommentOnErrors");
      if (sFileKindForLogging == null) throw new ArgumentNullException("sFileKindForLogging");

      // validate source file
      if (!pathSource.ExistsFile)
      {
        // Both checks run before the part is created, so a rejected file leaves no part behind.
        throw new InvalidOperationException(
          String.Format(
            "Cannot add the file {0} to the package because the source file does not exist. {1}",
            pathSource.QuoteIfNeeded(), FCommentOnErrors()));
      }

      // validate target part
      if (package.PartExists(uriPart))
      {
        throw new InvalidOperationException(
          String.Format(
            "Cannot add the file {0} to the package because the target part {1} already exists in the package. {2}",
            pathSource.FullPath.QuoteIfNeeded(),
            uriPart.OriginalString.QuoteIfNeeded(),
            FCommentOnErrors()));
      }

      // FileShare.ReadWrite lets the source be opened even while another handle holds it open for
      // writing.
      using (FileStream fileStreamSource = new FileStream(pathSource.FullPath,
        FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
      {
        // The part's MIME type follows the source file's extension. The content is copied in 64 KB
        // chunks.
        using (Stream streamTarget = package.CreatePart(uriPart,
          GetMimeType(pathSource.ExtensionWithDot), Compression).GetStream())
        {
          fileStreamSource.CopyStream(streamTarget, 64*1024);
        }
      }

      Logger.LogMessage(LoggingLevel.MAXIMAL, "Collected {2} file {0} as {1}.", pathSource.FullPath.QuoteIfNeeded(),
        uriPart.OriginalString.QuoteIfNeeded(), sFileKindForLogging);
    }



    /// <summary>
    ///   Copies InstallationData to the extension.
    /// </summary>
    /// <param name = "package">The package.</param>
    /// <param name="installer">The installer.</param>
    private static void WriteInstallationDataFiles(
      [NotNull] Package package,
      [NotNull] Installer installer)
    {
      if (package == null) throw new ArgumentNullException("package");
      if (installer == null) throw new ArgumentNullException("installer");

      int cAdded = 0;
      int cProcessedFolders = 0;
      int cIgnoredFolders = 0;

      foreach (InstalledFolder folderxml in
        installer.GetInstallationData().Folders)
      {
        // Each folder is validated before its target root is even checked.
        folderxml.AssertValid();

        // Only folders targeting the VS user root are packed. Others are counted as ignored and
        // logged rather than rejected.
        if (folderxml.TargetRoot != InstallationTargetDirRoot.VisualStudioUserRoot)
        {
          Logger.LogMessage(
            LoggingLevel.MAXIMAL,
            "Skipping InstallationData folder {0} because it does not target the only allowed target root {1}.",
            folderxml.Id.QuoteIfNeeded(),
            InstallationTargetDirRoot.VisualStudioUserRoot);

          cIgnoredFolders++;
          continue;
        }
        
        // now that we are guaranteed to process this folder, we can increment processed counter
        cProcessedFolders++;
        // validate that the only files are InstalledFile, not anything else
        folderxml.Files.Where(fileitem => !(fileitem is InstalledFile)).ForEach(fileitem
          =>
          {
            // The first file item that is not an InstalledFile aborts the whole package with this
            // exception, before any file of the folder is written.
            throw new InvalidOperationException(String.Format(
              "This installer does not support file items of type {0}.",
              fileitem.GetType().Name));
          });

        // The source folder must exist, because every InstalledFile mask is expanded against it.
        FileSystemPath diSource = folderxml.SourceDir2;
        if (!diSource.ExistsDirectory)
        {
          throw new InvalidOperationException(
            String.Format("The InstallationData source folder “{0}” does not exist.",
                          diSource.FullPath));
        }

        // Each tuple pairs a source file path (A) with its name relative to the target folder (B),
        // as the loop below uses them.
        IEnumerable<JetTuple<FileSystemPath, string>> selectfilestocopy(
          InstalledFile file)
        {
          return file.GetFilesByMask(diSource);
        }

        foreach (
          var pairFileSourceTarget in
            folderxml.Files.OfType<InstalledFile>()
              .SelectMany(selectfilestocopy))
        {
          cAdded++;

          var sFile = pairFileSourceTarget.B;
          // The part name is the folder's TargetDir combined with the relative name and converted
          // to a URI. WriteFile then turns it into a part URI.
          var sPartname = folderxml.TargetDir.Combine(sFile).ToUri().OriginalString;
          WriteFile(pairFileSourceTarget.A, package, sPartname, "InstallationData",
                    () =>
                      String.Format(
                        "Error processing InstallationData folder {0}.",
                        folderxml.Id.QuoteIfNeeded()));
        }
      }

      // The VS suffix reads "-neutral" for the version-neutral installer. Otherwise it shows the
      // major and minor version, for example " 10.0", which gives "VS 10.0".
      Logger.LogMessage(
      "Collected {0} installation data files from {1} folders, ignored {2} folders, VS{3}.",
        cAdded,
        cProcessedFolders,
        cIgnoredFolders,
        installer.IsVsVersionNeutral
          ? "-neutral"
          : " " + installer.VsVersion.ToString(2));
    }

    private static void WriteInstallationDataRegistry(Installer installer, Package package)
    {
      // The pkgdef's MIME type is whatever the registry reports for ".reg", and its text is
      // written as UTF-16 through Encoding.Unicode.
      using (
        Stream stream = package.CreatePart(UriPartPackageDef, GetMimeType(".reg"),
        Compression).
          GetStream())
      {
        // Disposing the writer flushes the text and closes the part stream.
        using (StreamWriter writer = new StreamWriter(stream, Encoding.Unicode))
        {
          PackageDefWriter.Install(installer, writer);
        }
      }
        Logger.LogMessage(LoggingLevel.MAXIMAL, "Added PackageDef file at {0}.", UriPartPackageDef);
    }

    /// <summary>
    /// Writes one assembly set for each kind returned by AllInstallableKinds, in that order. The
    /// first failing kind aborts the package.
    /// </summary>
    private static void WriteProductBinaries([JetBrains.Annotations.NotNull] Installer installer,
                                             [JetBrains.Annotations.NotNull] Package package,
                                             CreateVsixFlags flags)
    {
      if (installer == null) throw new ArgumentNullException("installer");
      if (package == null) throw new ArgumentNullException("package");

      // write the product assemblies specified in the configuration file
      AssemblyKind.AllInstallableKinds(installer).ForEach(
        kind => WriteAssemblySet(package, kind, installer, flags));
    }

    private static void WriteProductClipart([NotNull] Installer installer, 
                                            [NotNull] Package package)
    {
      if (installer == null) throw new ArgumentNullException("installer");
      if (package == null) throw new ArgumentNullException("package");

      // write the icon
      var image = installer.ApplicationDescriptor.ProductIcon.ToBitmap();
      // The product icon is converted to a bitmap and saved as PNG into the icon part.
      using (Stream streamTarget = package.CreatePart(UriPartIcon,
        GetMimeType(".png"), Compression)
        .GetStream())
      {
        image.Save(streamTarget, System.Drawing.Imaging.ImageFormat.Png);
      }

      // write the preview either explictly from the definition or from the icon
      System.Drawing.Image imagePreview = (System.Drawing.Image) image;
      // The preview defaults to the icon bitmap, and a VS application descriptor with a
      // ProductPreviewExtensionManager image replaces it. The preview part is written in either
      // case.
      var vsdescriptor = installer.ApplicationDescriptor as JetBrains.VsIntegration.Customization.IVsApplicationDescriptor;
      if (vsdescriptor != null)
      {
        if (vsdescriptor.ProductPreviewExtensionManager != null)
        {
          imagePreview = vsdescriptor.ProductPreviewExtensionManager;
        }
      }
      using (Stream streamTarget = package.CreatePart(UriPartPreview,
        GetMimeType(".png"), Compression).GetStream())
      {
        imagePreview.Save(streamTarget, System.Drawing.Imaging.ImageFormat.Png);
      }
    }

    private static void WriteProductLicense([NotNull] Package package,
                                            [NotNull] FileSystemPath
                                              pathProductLicenseFile)
    {
      if (package == null) throw new ArgumentNullException("package");
      if (pathProductLicenseFile == null)
      {
        throw new ArgumentNullException("pathProductLicenseFile");
      }
      // The license file is copied byte for byte into the fixed license part; its content is not
      // checked here.
      WriteFile(pathProductLicenseFile, package, UriPartLicense,
        "license",
        () => "The license file could not be packed.");
    }

    private static void WriteVsixManifest(Installer installer, Package package)
    {
          using (
            Stream stream = package.CreatePart(UriPartVsixManifest, GetMimeType(".xml"),
                                               Compression).GetStream()
              )
          {
            // WithDispose disposes the XML writer after VsixManifestWriter finishes, which flushes
            // the XML into the manifest part before the part stream closes.
            XmlWriterEx.CreateWriter(stream).WithDispose(
              writer =>
              VsixManifestWriter.Install(installer, writer, UriPartPackageDef, UriPartIcon, UriPartPreview,
                UriPartLicense, VsixManifestWriter.DeploymentMode.Vsix, ""))
              ;

            Logger.LogMessage(LoggingLevel.MAXIMAL, "Added VSIX manifest at {0}.", UriPartVsixManifest);
          }
    }
  }
}
