/*
 * Makes Visual Studio extensions usable per user and finds them on disk. A manifest is patched so
 * InstalledByMsi and SystemComponent read false. Then the HKCU ExtensionManager\EnabledExtensions
 * key gets a value named "identifier,version" whose data is the manifest's folder. After each such
 * registry write, EnsureValidRegistry sets the ExtensionManager flags that go with it. The search
 * methods build a list of root folders: the DevEnv install dir plus three app-data locations, each
 * part kept unless an ExclusionFlags bit drops it. They return folders sorted by their string
 * form. ResetVs11ConfigurationFlag, on major version 11 and up, rewrites a marker file and deletes
 * cache files so the extension configuration is rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Application;
using JetBrains.Util;
using JetBrains.VsIntegration.Application;
using System.Xml;
using Microsoft.Win32;
using Environment = System.Environment;
using JetBrains.Util.Interop;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using JetBrains.Util.Special;
using JetBrains.Annotations;
using JetBrains.Reflection;

namespace JetBrains.VsIntegration.DevTen.Install
{
  public static class VsixHelper
  {
    /// <summary>
    /// Loads the manifest, forces the InstalledByMsi and SystemComponent elements under Identifier
    /// to "false", and rewrites the file only if at least one of them changed.
    /// </summary>
    static void AdjustExtensionToRunPerUser_PatchManifestFile([NotNull] FileSystemPath pathManifest)
    {
        if (pathManifest == null) throw new ArgumentNullException("pathManifest");

        // Adjust the flags in the manifest to enable the extension to run per-user
        XmlDocument xmlDoc = new XmlDocument();
        // With no resolver, loading does not fetch external DTDs or entities that the manifest
        // references.
        xmlDoc.XmlResolver = null;
        xmlDoc.Load(pathManifest.FullPath);
        bool isManifestXmlDirty = false;
        // XPath does not match elements in the manifest's default namespace by bare name, so the
        // namespace is bound to the "vsix" prefix used in the queries.
        XmlNamespaceManager nsman = new XmlNamespaceManager(xmlDoc.NameTable); // Create a namespace manager to manage the namespaces referenced in an XPath expression
        nsman.AddNamespace("vsix", VsixManifestWriter.Xmlns.Vsix);
        Action<string> xform = (sProp) =>
        {
            // The path is built from the writer's element-name constants; the next step rewrites
            // any "namespace::" qualifier in it to the "vsix:" prefix registered in nsman.
            var selectProp = string.Format(@"/{0}/{1}/{2}", VsixManifestWriter.Elem.Vsix, VsixManifestWriter.Elem.Identifier, sProp);
            // Note specific format for namespace that the .Net Framework XPath implementation expects to be able to resolve at runtime.
            selectProp = selectProp.Replace(string.Format(@"{0}::", VsixManifestWriter.Xmlns.Vsix), "vsix:");
            XmlElement xmlElem = xmlDoc.SelectSingleNode(selectProp, nsman) as XmlElement;
            // A missing element is left absent rather than created, and it does not mark the
            // document as changed.
            if (xmlElem == null) return;
            // The comparison ignores case, so "False" and "false" both count as already patched,
            // and no rewrite is triggered.
            if (
              string.Compare(xmlElem.InnerText, false.ToInvariantString(), StringComparison.OrdinalIgnoreCase) == 0)
            {
                return;
            }
            // The lambda writes this captured local, so after both xform calls it tells whether
            // any element changed.
            isManifestXmlDirty = true;
            // The invariant string of false is lowered so the XML gets the canonical lowercase
            // "false".
            xmlElem.InnerText = false.ToInvariantString().ToLowerInvariant();
        };
        xform(VsixManifestWriter.Elem.InstalledByMsi);
        xform(VsixManifestWriter.Elem.SystemComponent);
        // An unchanged manifest is neither made writable nor rewritten, so repeated calls leave
        // the file untouched.
        if (isManifestXmlDirty)
        {
            pathManifest.EnsureWritable(); // Clear the read-only attribute, if any
            // Write the changes to the file
            pathManifest.WriteStream(stream => stream.WriteXml(xmlDoc.Save));
        }
    }

    ///<summary>
    /// When the extension is deployed per-machine, it can be enabled by default per-user, through an update in registry
    ///</summary>
    public static void AdjustExtensionToRunPerUser([NotNull] FileSystemPath pathManifest, [NotNull] IProductNameAndVersion descriptor, [NotNull] IVsEnvironmentInformation vsenv)
    {
      // All three arguments are checked before anything changes, so a null argument throws before
      // the manifest or the registry is modified.
      if (pathManifest == null) throw new ArgumentNullException("pathManifest");
      if (descriptor == null) throw new ArgumentNullException("descriptor");
      if (vsenv == null) throw new ArgumentNullException("vsenv");
      // The manifest is patched before the registry entry is written; if the patch throws, the
      // registry is not touched.
      AdjustExtensionToRunPerUser_PatchManifestFile(pathManifest);
      AdjustExtensionToRunPerUser_EnableInRegistry(pathManifest, descriptor, vsenv);
    }

    public static void AdjustExtensionToRunPerUser_EnableInRegistry([NotNull] FileSystemPath pathManifest, [NotNull] IProductNameAndVersion product, [NotNull] IVsEnvironmentInformation vsenv)
    {
        // The registry value is derived from the product descriptor rather than read from the
        // manifest, so both must describe the same extension.
        if (pathManifest == null) throw new ArgumentNullException("pathManifest");
        if (product == null) throw new ArgumentNullException("product");
        if (vsenv == null) throw new ArgumentNullException("vsenv");

      // Enable the extension to run per-user
      string StringValue = VsixManifestWriter.GetExtensionIdentifier(product) + "," + VsixManifestWriter.GetExtensionVersionString(product);
      // The data is the folder that holds the manifest, not the manifest path itself.
      string DataValue = pathManifest.Directory.FullPath;
      RegistryEx.InWin32(Registry.CurrentUser).SetStringValue(
        DevTen.Install.VsixHelper.GetVsExtensionManagerEnabledExtensionsRegistryPath(vsenv),
        StringValue, 
        DataValue, 
        OnError.Throw);
      // Every EnabledExtensions write is followed by this call, which adds the ExtensionManager
      // settings that go with it.
      EnsureValidRegistry(vsenv);
    }

    public static void EnableExtensionInRegistry([NotNull] FileSystemPath pathExtensionFolder, [NotNull] IVsEnvironmentInformation vsenv)
    {
      // Unlike AdjustExtensionToRunPerUser_EnableInRegistry, this method reads the identifier and
      // version out of the manifest file in the folder instead of taking them from a product
      // descriptor.
      if (pathExtensionFolder == null) throw new ArgumentNullException("pathExtensionFolder");
      if (vsenv == null) throw new ArgumentNullException("vsenv");

      // Both the folder and its default-named manifest must exist; each missing piece throws
      // InvalidOperationException with its own message.
      if (!pathExtensionFolder.ExistsDirectory)
      {
        throw new InvalidOperationException(string.Format("Cannot enable the extension because the extension folder {0} does not exist.", pathExtensionFolder));
      }
      FileSystemPath pathManifest = pathExtensionFolder.Combine(VsixManifestWriter.ExtensionManifestDefaultFileName);
      if (!pathManifest.ExistsFile)
      {
        throw new InvalidOperationException(string.Format("Cannot enable the extension because the extension manifest file {0} does not exist, even though the folder is present.", pathManifest));
      }
      // Get the extension identifier
      XmlDocument xmlDoc = new XmlDocument();
      // The resolver is cleared here as well, so loading fetches no external DTDs or entities.
      xmlDoc.XmlResolver = null;
      pathManifest.ReadStream(xmlDoc.Load);
      XmlNamespaceManager namespaceManager = new XmlNamespaceManager(xmlDoc.NameTable); // Create a namespace manager to manage the namespaces referenced in an XPath expression
      namespaceManager.AddNamespace("vsix", VsixManifestWriter.Xmlns.Vsix);
      // Id is an attribute of Identifier, read via Value; IfNotNull returns null instead of
      // dereferencing when the node is missing.
      string NameValue = xmlDoc.SelectSingleNode("/vsix:Vsix/vsix:Identifier/@Id", namespaceManager).IfNotNull(xmlNode => xmlNode.Value);
      if (NameValue.IsEmpty())
      {
        throw new InvalidOperationException(string.Format("Cannot read the VSIX Identifier out of the {0} extension manifest file.", pathManifest.QuoteIfNeeded()));
      }
      // Version is a child element, so its text comes from InnerText, unlike the Id attribute
      // above.
      string versionValue = xmlDoc.SelectSingleNode("/vsix:Vsix/vsix:Identifier/vsix:Version", namespaceManager).IfNotNull(xmlNode => xmlNode.InnerText);
      if (versionValue.IsEmpty())
      {
        throw new InvalidOperationException(string.Format("Cannot read the VSIX Version out of the {0} extension manifest file.", pathManifest.QuoteIfNeeded()));
      }
      // Both parts are trimmed so that whitespace around the manifest text does not end up in the
      // value name; for example, Id " A " and Version "1.0 " give "A,1.0".
      string StringValue = NameValue.Trim() + "," + versionValue.Trim();
      string DataValue = pathManifest.Directory.FullPath;
      // Only the new value is set under the same key; other enabled extensions stay as they are.
      RegistryEx.InWin32(Registry.CurrentUser).SetStringValue(GetVsExtensionManagerEnabledExtensionsRegistryPath(vsenv), StringValue, DataValue, OnError.Throw);
      EnsureValidRegistry(vsenv);
    }

    public static void EnsureValidRegistry([NotNull] IVsEnvironmentInformation vsenv)
    {
        if (vsenv == null) throw new ArgumentNullException("vsenv");

        // Catch up by creating the key if it does not exist - [HKCU\Software\Microsoft\VisualStudio\10.0\ExtensionManager\ExtensionTypes]
        // and setting the value in there -
        //     [HKCU\Software\Microsoft\VisualStudio\10.0\ExtensionManager]
        //     "EnableAdminExtensions"="1"
      string regPath = GetVsExtensionManagerRegistryPath(vsenv) + @"\ExtensionTypes";
      // The ExtensionTypes subkey is created under the ExtensionManager key, and both registry
      // operations throw on failure.
      var regKeyHive = RegistryEx.InWin32(Registry.CurrentUser);
      regKeyHive.CreateKey(regPath, OnError.Throw);
      // regPath is reset to the parent key, because the DWORD lives on ExtensionManager itself,
      // not on ExtensionTypes.
      regPath = GetVsExtensionManagerRegistryPath(vsenv);
      RegistryEx.InWin32(Registry.CurrentUser).SetDwordValue(regPath, "EnableAdminExtensions", 1, OnError.Throw);
    }

    public static IList<FileSystemPath> FindAllCompanyExtensionsInHive(ExclusionFlags exclusionflags, [NotNull] IVsEnvironmentInformation vsenv)
    {
        if (vsenv == null) throw new ArgumentNullException("vsenv");

      // ExcludeOwnVersion needs a product to compare against, and this method takes none, so the
      // flag is rejected with ArgumentOutOfRangeException.
      if ((exclusionflags & ExclusionFlags.ExcludeOwnVersion) != 0)
      {
        throw new ArgumentOutOfRangeException("exclusionflags", exclusionflags, string.Format("{0} flag is not allowed because the product is not speicifed.", ExclusionFlags.ExcludeOwnVersion));
      }
      // Path relative to each root: the DevEnv extensions folder plus a subfolder named by
      // CompanyInfo.Name.
      var pathRelAllCompanyExtensions = VsIntegrationInstaller.DevEnvExtensionsRelPath.Combine(CompanyInfo.Name);

      List<FileSystemPath> rootFolders = new List<FileSystemPath>();
      if ((exclusionflags & ExclusionFlags.ExcludePerMachineLocation) == 0)
      {
        // With no exclusion bits set, the list gets four roots: the install dir plus the three
        // app-data paths added below.
        rootFolders.Add(vsenv.DevEnvInstallDir);
      }
      if ((exclusionflags & ExclusionFlags.ExcludePerUserPerHiveLocations) == 0)
      {
          var specialFolders = new[] { Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.CommonApplicationData };
        // Each special folder is mapped through vsenv.GetVsAppDataPath to the Visual Studio data
        // path under it.
        rootFolders.AddRange(specialFolders.Select(vsenv.GetVsAppDataPath));
      }

      // Search all relevant folders recursively
      var anythingButOnlySomeFilesFromLegacy = (from pathRoot in rootFolders
                                                from pathPossible in pathRoot.Combine(pathRelAllCompanyExtensions).IfNotNull(_ => _.GetChildFiles(VsixManifestWriter.ExtensionManifestDefaultFileName, PathSearchFlags.RecurseIntoSubdirectories).Concat(_.GetChildFiles(VsixManifestWriter.ExtensionManifestDefaultFileName + ".lnk", PathSearchFlags.RecurseIntoSubdirectories)))
                                                select pathPossible).ToList();
      // Each match is reduced to its folder, so a folder holding both a manifest and its link
      // appears once; the result is sorted by string form.
      return (from pathFile in anythingButOnlySomeFilesFromLegacy
              let path = pathFile.Directory
              select path).Distinct().OrderBy(x => x.ToString()).ToList();
    }

    /// <summary>
    /// Returns the default-named manifest in the folder if there is one; otherwise the folder must
    /// hold exactly one ".lnk" file whose name contains "vsixmanifest", and the link's target is
    /// returned.
    /// </summary>
    [NotNull]
    public static FileSystemPath FindExtensionManifest([NotNull] FileSystemPath pathExtensionFolder)
    {
        if (pathExtensionFolder == null) throw new ArgumentNullException("pathExtensionFolder");

        // Validate arguments
        if (!pathExtensionFolder.ExistsDirectory)
      {
        // A missing folder throws InvalidOperationException before any file is searched for.
        var ex = new InvalidOperationException("The extension folder does not exist.");
        throw ex;
      }
      var candidatePathFile = pathExtensionFolder.GetChildFiles(VsixManifestWriter.ExtensionManifestDefaultFileName).FirstOrDefault();
      if (candidatePathFile != null)
      {
        return candidatePathFile;
      }
      // IndexOf here is case-sensitive, so only lowercase "vsixmanifest" in a link name matches;
      // none or more than one such link throws with the matching message.
      var manifestRedirectionFile = pathExtensionFolder.GetChildFiles("*.lnk").Where(file => file.Name.IndexOf("vsixmanifest") >= 0).Single("There is no extension manifest file or a shell link to it in the extension folder.", "There are too many extension manifest shell link files in the extension folder.");
      return ShellLinkHelper.ResolveLinkTarget(manifestRedirectionFile);
    }

    [NotNull]
    public static List<FileSystemPath> GetExtensionsInHive(ExclusionFlags exclusionflags, [NotNull] IProductNameAndVersion product, [NotNull] IVsEnvironmentInformation vsenv)
    {
        if (product == null) throw new ArgumentNullException("product");
        if (vsenv == null) throw new ArgumentNullException("vsenv");

        // Two relative paths come from the product: the versioned extension folder and its parent
        // without the version number.
        FileSystemPath pathRelOurVersion = VsIntegrationInstaller.GetPerMachineExtensionFolderRelPath(product);
        FileSystemPath pathRelNoVersion = VsIntegrationInstaller.GetPerMachineExtensionFolderRelPath_NoVersionNumber(product);
      
        // Search all relevant folders 
        var searchRootFolders = new List<FileSystemPath>();
        if ((exclusionflags & ExclusionFlags.ExcludePerMachineLocation) == 0)
        {
            searchRootFolders.Add(vsenv.DevEnvInstallDir);
        }
        if ((exclusionflags & ExclusionFlags.ExcludePerUserPerHiveLocations) == 0)
        {
            // The same three app-data roots as in FindAllCompanyExtensionsInHive, kept unless
            // ExcludePerUserPerHiveLocations is set.
            var specialFolders = new[] { Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.CommonApplicationData };
            searchRootFolders.AddRange(specialFolders.Select(vsenv.GetVsAppDataPath));
        }
        // For example, if a version-less folder holds subfolders "1" and "2" and the product's own
        // folder is "2", ExcludeOwnVersion leaves only "1"; without the flag both are returned.
        var checkDirectories = from root in searchRootFolders
                               let tuple = new {
                                   OurVersion = root.Combine(pathRelOurVersion),
                                   NoVersion = root.Combine(pathRelNoVersion)
                               }
                               where tuple.NoVersion.ExistsDirectory
                               let isExcludeOwnVersion = (exclusionflags & ExclusionFlags.ExcludeOwnVersion) != 0
                               from path in tuple.NoVersion.GetChildDirectories().Where(path => isExcludeOwnVersion ? (path != tuple.OurVersion) : true)
                               select path;
        // Results from all roots are merged and sorted by their string form; roots without the
        // version-less folder add nothing.
        return checkDirectories.OrderBy(x => x.ToString()).ToList();
    }

    public static string GetVsExtensionManagerEnabledExtensionsRegistryPath([NotNull] IVsEnvironmentInformation vsenv)
    {
        if (vsenv == null) throw new ArgumentNullException("vsenv");

        // The EnabledExtensions subkey of the ExtensionManager key, where per-user extension
        // values are written.
        return string.Format(@"{0}\EnabledExtensions", GetVsExtensionManagerRegistryPath(vsenv));
    }

    public static string GetVsExtensionManagerRegistryPath([NotNull] IVsEnvironmentInformation vsenv)
    {
        if (vsenv == null) throw new ArgumentNullException("vsenv");

        // The key path comes from vsenv.GetVsRegistryKey for the ExtensionManager name.
        return vsenv.GetVsRegistryKey("ExtensionManager");
    }

    // http://blogs.msdn.com/b/visualstudio/archive/2011/11/01/known-issue-with-2012-extensions.aspx
    public static void ResetVs11ConfigurationFlag([NotNull] IProductNameAndVersion product, [NotNull] IVsEnvironmentInformation vsenv)
    {
        // Rewrites a marker under the install dir, then collects cache files, namely every file in
        // the local component model cache folder and the "*.cache" files in the product's folder
        // under local app data. Each file is deleted, or renamed aside when deletion fails.
        if (product == null) throw new ArgumentNullException("product");
        if (vsenv == null) throw new ArgumentNullException("vsenv");

        // Do not do this on versions prior to VS11
        if (vsenv.VsVersion2.Major < 11) return;

        // Touch a non-existent file to force VS to rebuild its extensions configuration after a no-reboot deployment of a C++ extension
        var pathRoot = vsenv.DevEnvInstallDir;
        // The marker file lives under the DevEnv install dir, so writing it needs access to that
        // folder.
        var pathFileToTouchToForceVsToRebuildItsConfiguration = pathRoot.Combine(VsIntegrationInstaller.Vs11MachineExtensionsConfigurationChangedFileRelPath);
        // A missing marker is only logged; WriteAllText below creates it.
        if (!pathFileToTouchToForceVsToRebuildItsConfiguration.ExistsFile)
        {
          Logger.LogMessage(string.Format(@"The file to touch to force VS rebuild its extensions configuration does not exist at {0}. Will create a new file.", pathFileToTouchToForceVsToRebuildItsConfiguration.QuoteIfNeeded()));
        }
        Logger.LogMessage(string.Format(@"Touching the file to force VS rebuild its extensions configuration at {0}.", pathFileToTouchToForceVsToRebuildItsConfiguration.QuoteIfNeeded()));
        // A new GUID in braces makes the content differ on every run, so an existing file really
        // changes.
        pathFileToTouchToForceVsToRebuildItsConfiguration.WriteAllText(
            Guid.NewGuid().ToString("B")); // If the file already exists, it WILL be modified

        // Remove the cache folder to force VS to rebuild its extensions configuration after a no-reboot deployment of a C++ extension
        IList<FileSystemPath> pathFoldersToDelete = new[]
          {
            VsEnvironmentInformation.Discovery.GetVsAppDataPath(Environment.SpecialFolder.LocalApplicationData, vsenv.VsVersion2, vsenv.VsRootSuffix)
              .Combine(VsIntegrationInstaller.Vs11LocalAppDataComponentModelCacheFolderRelPath)
          };
        // Each folder is enumerated inside Logger.Catch; a missing folder adds no files, and
        // otherwise every file below it is listed.
        var pathFilesToDelete =
            pathFoldersToDelete.SelectMany(pathFolderToDelete => Logger.Catch<IList<FileSystemPath>>(() =>
            {
              Logger.LogMessage(string.Format(@"Deleting the MEF cache folder to force VS rebuild its extensions configuration at {0}.", pathFolderToDelete.QuoteIfNeeded()));
              // Only files are collected, so the folders stay in place and only their contents are
              // deleted.
              if (!pathFolderToDelete.ExistsDirectory) return new FileSystemPath[] { };
              return pathFolderToDelete.GetChildFiles("*", PathSearchFlags.RecurseIntoSubdirectories);
            }))
            .ToList();
        // Also delete the *.cache files that might be under some extension folders to force VS* to rebuild its configuration
        var deleteExtensionCacheFilesOnlyUnderPerMachineHive = new FileSystemPath(
            VsEnvironmentInformation.Discovery.GetVsAppDataPath(Environment.SpecialFolder.LocalApplicationData, vsenv.VsVersion2, vsenv.VsRootSuffix).Combine(VsIntegrationInstaller.GetPerMachineExtensionFolderRelPath(product)).ToString())
            .GetChildFiles("*.cache").ToList();
        // This pass only logs; the files are deleted in the shared loop below after being merged
        // into pathFilesToDelete.
        deleteExtensionCacheFilesOnlyUnderPerMachineHive.ForEach(pathFileToDelete => Logger.Catch(() =>
        {
          Logger.LogMessage(string.Format(@"Deleting the cache file to force VS rebuild its extensions configuration at {0}.", pathFileToDelete.QuoteIfNeeded()));
        }));
        // Both sets go through one delete loop, so they get the same rename fallback.
        pathFilesToDelete.AddRange(deleteExtensionCacheFilesOnlyUnderPerMachineHive);

        // Delete all discovered files and folders - the natural order of the enumeration is good because it allows to delete children before attempting to delete their parents
        pathFilesToDelete.ForEach(pathToDel => Logger.Catch(() =>
        {
          // Each file gets its own Logger.Catch, so one file that fails is kept apart from the
          // rest of the loop.
          try
          {
            pathToDel.Delete();
          }
          catch (Exception e)
          {
            // The delete failure is logged, and the file is then moved aside under a new name.
            Logger.LogExceptionSilently(e);
            // The new name is the old name, a dot, a UTC timestamp in the format
            // yyyy-MM-ddTHH-mm-ss,fffffff with hyphens in place of colons (which file names cannot
            // contain), then ".MoveAside.Tmp"; the fractional seconds make it unlikely to clash
            // with earlier names.
            var alternateFilePath = pathToDel.Directory.Combine(pathToDel.Name + '.' + DateTime.UtcNow.ToString(@"yyyy-MM-ddTHH-mm-ss,fffffff") + @".MoveAside.Tmp");
            pathToDel.Move(alternateFilePath);
            // The moved file is marked hidden and temporary.
            alternateFilePath.SetAttributes(FileAttributes.Hidden | FileAttributes.Temporary);
          }
        }));
    }
  }
}
