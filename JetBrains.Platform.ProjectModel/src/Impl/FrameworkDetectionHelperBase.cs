/*
 * Discovers target platforms and SDKs from folders on disk and leaves machine-specific locations
 * to subclasses through abstract members. GetFrameworksFromReferenceAssembliesFolder turns one
 * framework folder's version and Profile subfolders into PlatformInfo objects. It treats a
 * RedistList/FrameworkList.xml file as the sign of reference assemblies and follows that file's
 * IncludeFramework attribute to a base framework folder. GetThirdPartyFrameworks applies it to
 * each unfamiliar folder under the reference assemblies root, and GetExtensionSdks lists
 * ExtensionSDKs name and version folders under several roots.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.ProjectModel.Impl.Sdk;
using JetBrains.Util;
using System.Xml;

namespace JetBrains.ProjectModel.impl
{
  public abstract class FrameworkDetectionHelperBase : IFrameworkDetectionHelper
  {
    /// <summary>
    /// Folder names, compared ignoring case, that GetThirdPartyFrameworks skips under the reference
    /// assemblies root.
    /// </summary>
    private static readonly string[] ourHandledReferenceAssembliesDirectories = {
      ".NETFramework",
      ".NETMicroFramework",
      "Silverlight",

      // we create platforms for existing framework folders
      // so don't recreate them from reference assemblies
      // in case if framework folder is removed
      ".NETCore",
    };

    public abstract IList<LightPlatformDefinition> GetSilverlightPlatforms();
    public abstract IList<LightPlatformDefinition> GetCompactPlatforms();

    /// <summary>
    /// May be empty, in which case GetThirdPartyFrameworks returns an empty list.
    /// </summary>
    [NotNull] protected abstract FileSystemPath GetMicrosoftReferenceAssembliesRoot();
    [NotNull, ItemNotNull] protected abstract IEnumerable<FileSystemPath> GetExtensionSdksFolders();

    [NotNull]
    public abstract IList<SdkInfo> GetWindowsSdk();

    [NotNull]
    public abstract IList<SdkInfo> GetDotNetSdk();

    public abstract IList<LightPlatformDefinition> GetMicroFrameworkPlatforms();

    [NotNull]
    public abstract FileSystemPath GetNetFrameworkReferenceAssembliesPath();

    [NotNull]
    public abstract FileSystemPath GetNetCoreFrameworkReferenceAssembliesPath();

    [NotNull]
    public abstract FileSystemPath GetWindows8PlatfromSdkFolder();

    [NotNull]
    public abstract FileSystemPath GetNetFrameworkV3AssembliesPath(int minorVersion);

    [NotNull]
    public abstract FileSystemPath[] GetNetFrameworkGlobalAssemblyFolders();

    [NotNull]
    public abstract FileSystemPath[] GetNetFrameworkAssemblyFolders(Version version);

    [NotNull]
    public abstract FileSystemPath GetNetFrameworkDirectory(Version version);

    public abstract Version[] EnumerateInstalledNetFrameworks();
    public abstract event Action DetectionDataChanged;

    /// <summary>
    /// Treats each child of the reference assemblies root as a framework folder, except those with
    /// empty names, names that parse as an exact version, or the handled names above. The callbacks
    /// supply no assembly folders, no runtime directory and never allow a runtime platform. These
    /// platforms therefore get empty compiler and config paths, and no Runtime-profile platform is
    /// added. A null result from Lifetimes.Using becomes an empty list.
    /// </summary>
    [NotNull, ItemNotNull]
    public IList<PlatformInfo> GetThirdPartyFrameworks()
    {
      return Lifetimes.Using(lifetime =>
      {
        var result = new List<PlatformInfo>();

        FileSystemPath path = GetMicrosoftReferenceAssembliesRoot();

        if (path.IsEmpty)
          return result;

        IEnumerable<FileSystemPath> candidateDirectories = path.GetChildDirectories("*");

        foreach (FileSystemPath candidateDirectory in candidateDirectories)
        {
          if (StringUtil.IsEmpty(candidateDirectory.Name))
            continue;

          if (FrameworkDetectionUtils.ExtractExactVersion(candidateDirectory.Name) != null)
            continue;

          if (ArrayUtil.Contains(ourHandledReferenceAssembliesDirectories, candidateDirectory.Name, StringComparer.OrdinalIgnoreCase))
            continue;

          result.AddRange(GetFrameworksFromReferenceAssembliesFolder(
            candidateDirectory,
            id => EmptyList<FileSystemPath>.InstanceList,
            id => null,
            id => false));
        }


        return result;
      }) ?? EmptyList<PlatformInfo>.InstanceList;
    }

    /// <summary>
    /// Builds platforms from one framework folder whose name is the framework identifier. For each
    /// child whose name gives an exact version, it adds a Default-profile platform when that folder
    /// has its own framework list, and one platform for each Profile subfolder that has one. If any
    /// were added, it also adds a Runtime-profile platform when addRuntimeFramework agrees and
    /// getRuntimeDir returns a directory. Example: a version folder with a list plus Profile/Client
    /// and Profile/Full subfolders that each have lists yields three platforms, or four with the
    /// runtime one.
    /// </summary>
    [NotNull, ItemNotNull]
    public IList<PlatformInfo> GetFrameworksFromReferenceAssembliesFolder([NotNull] FileSystemPath path,
                                                                          [NotNull] Func<PlatformID, IList<FileSystemPath>> getAssemblyFolders,
                                                                          [NotNull] Func<Version, FileSystemPath> getRuntimeDir,
                                                                          [NotNull] Func<Version, bool> addRuntimeFramework)
    {
      return Lifetimes.Using(_ =>
      {
        var result = new List<PlatformInfo>();

        // detect reference assemblies main framework
        var frameworkId = new FrameworkIdentifier(path.Name);

        // The identifier built from the folder name is replaced by the well-known instance that
        // Equals it, when there is one.
        foreach (FrameworkIdentifier wellKnownId in FrameworkIdentifier.GetWellKnownIdentifiers())
          if (wellKnownId.Equals(frameworkId))
            frameworkId = wellKnownId;

        foreach (var subPath in path.GetChildDirectories("*"))
        {
          var version = FrameworkDetectionUtils.ExtractExactVersion(subPath.Name);
          if (version == null)
            continue;

          bool versionFolderAdded = false;

          // reference assemblies folder contains target files for if framework
          // without client profiles
          if (GetFrameworkListPath(subPath).ExistsFile)
          {
            var platformId = new PlatformID(frameworkId, version, ProfileIdentifier.Default);
            PlatformInfo platformInfo = GetPlatformInfoFromFrameworkDir(
              subPath, platformId, getAssemblyFolders, getRuntimeDir);

            if (platformInfo != null)
            {
              versionFolderAdded = true;
              result.Add(platformInfo);
            }
          }

          // loop through profile sub folders (Client, Full)
          var profilesDir = subPath.Combine("Profile");
          if (profilesDir.ExistsDirectory)
            foreach (var profilesSubDir in profilesDir.GetChildDirectories("*"))
            {
              var platformId = new PlatformID(frameworkId, version, new ProfileIdentifier(profilesSubDir.Name));
              PlatformInfo platformInfo = GetPlatformInfoFromFrameworkDir(
                profilesSubDir, platformId, getAssemblyFolders, getRuntimeDir);

              if (platformInfo != null)
              {
                versionFolderAdded = true;
                result.Add(platformInfo);
              }
            }

          // A runtime platform is offered only for versions that produced at least one
          // reference-assemblies platform.
          if (versionFolderAdded && addRuntimeFramework(version))
          {
            var runtimeDir = getRuntimeDir(version);
            if (runtimeDir != null)
            {
              // runtime version has no own reference assemblies
              var platformId = new PlatformID(frameworkId, version, ProfileIdentifier.Runtime);
              // The runtime directory serves as both the target and the reference folder, and the
              // compilers and config are looked up inside it.
              result.Add(new PlatformInfo(
                           platformId,
                           new[] {runtimeDir},
                           runtimeDir.Combine("csc.exe"),
                           runtimeDir.Combine("vbc.exe"),
                           runtimeDir.Combine("Temporary ASP.NET Files"),
                           runtimeDir.Combine("Config"),
                           getAssemblyFolders(platformId),
                           new[] {runtimeDir}));
            }
          }
        }

        return result;
      }) ?? EmptyList<PlatformInfo>.InstanceList;
    }

    /// <summary>
    /// Returns null when the folder has no framework list. The target folders are the folder
    /// itself, followed by its base framework folder if the list names one. The compiler, ASP.NET
    /// temporary and config paths are empty when no runtime directory is found for the version.
    /// </summary>
    [CanBeNull]
    private PlatformInfo GetPlatformInfoFromFrameworkDir([NotNull] FileSystemPath frameworkDir,
                                                         PlatformID platformID,
                                                         [NotNull] Func<PlatformID, IList<FileSystemPath>> getAssemblyFolders,
                                                         [NotNull] Func<Version, FileSystemPath> getRuntimeDir)
    {
      // if framework list is missing, the source framework folder does not exist, so platform is not enabled
      if (!GetFrameworkListPath(frameworkDir).ExistsFile)
        return null;

      // target dirs contains both reference assemblies of current and base 
      // framework (if any)
      var targetDirs = new List<FileSystemPath> {frameworkDir};
      FileSystemPath baseFrameworkDir = GetBaseFrameworkDir(frameworkDir);
      if (baseFrameworkDir != null)
        targetDirs.Add(baseFrameworkDir);

      FileSystemPath runtimeDir = getRuntimeDir == null ? null : getRuntimeDir(platformID.Version);

      return new PlatformInfo(
        platformID,
        targetDirs,
        runtimeDir == null ? FileSystemPath.Empty : runtimeDir.Combine("csc.exe"),
        runtimeDir == null ? FileSystemPath.Empty : runtimeDir.Combine("vbc.exe"),
        runtimeDir == null ? FileSystemPath.Empty : runtimeDir.Combine("Temporary ASP.NET Files"),
        runtimeDir == null ? FileSystemPath.Empty : runtimeDir.Combine("Config"),
        getAssemblyFolders(platformID),
        targetDirs);
    }

    [NotNull]
    private FileSystemPath GetFrameworkListPath([NotNull] FileSystemPath frameworkDir)
    {
      return frameworkDir.Combine("RedistList").Combine("FrameworkList.xml");
    }

    /// <summary>
    /// Reads the IncludeFramework attribute from the root element of the folder's framework list
    /// and resolves its value against the folder's parent. Example: for a/b/Client with the value
    /// Full, it returns a/b/Full if that directory exists. Returns null when the list, the root,
    /// the attribute or the directory is missing; exceptions while reading are caught by
    /// CatchSilent.
    /// </summary>
    [CanBeNull]
    private FileSystemPath GetBaseFrameworkDir([NotNull] FileSystemPath frameworkDir)
    {
      FileSystemPath frameworkListPath = GetFrameworkListPath(frameworkDir);
      if (!frameworkListPath.ExistsFile)
        return null;

      return Logger.CatchSilent(() =>
                                  {
                                    using (var stream = frameworkListPath.OpenFileForReading())
                                    using (XmlReader reader = XmlReader.Create(stream))
                                    {
                                      reader.MoveToContent();

                                      XDocument document = XDocument.Load(reader);

                                      if (document.Root == null)
                                        return null;

                                      // Attributes are matched by local name only, so a namespace
                                      // on the attribute does not matter.
                                      string baseFrameworkPath = (from a in document.Root.Attributes() where a.Name.LocalName == "IncludeFramework" select a.Value).FirstOrDefault();

                                      if (baseFrameworkPath == null)
                                        return null;

                                      FileSystemPath dir = (frameworkDir.Directory.Combine(baseFrameworkPath));
                                      if (!dir.ExistsDirectory)
                                        return null;

                                      return dir;
                                    }
                                  });
    }

    /// <summary>
    /// Looks in sdkRoot first and then, for each extension SDK folder supplied by the subclass, in
    /// its targetPlatformIdentifier/targetPlatformVersion subfolder. Results are concatenated in
    /// that order without removing duplicates, so an SDK found under two roots appears twice.
    /// </summary>
    [NotNull, ItemNotNull]
    protected IList<SdkInfo> GetExtensionSdks([NotNull] FileSystemPath sdkRoot, string targetPlatformIdentifier, string targetPlatformVersion)
    {
      IEnumerable<FileSystemPath> allExtensionSdkFolders =
        GetExtensionSdksFolders().Select(a => a.Combine(targetPlatformIdentifier).Combine(targetPlatformVersion));

      return allExtensionSdkFolders.Prepend(sdkRoot).SelectMany(GetExtensionSdks).ToList();
    }

    /// <summary>
    /// Expects the layout ExtensionSDKs/name/version under sdkRoot; for example,
    /// ExtensionSDKs/Foo/1.2 yields an SDK named Foo with version 1.2. Version folders whose names
    /// System.Version cannot parse, such as latest, are skipped.
    /// </summary>
    [NotNull, ItemNotNull]
    protected IList<SdkInfo> GetExtensionSdks([NotNull] FileSystemPath sdkRoot)
    {
      var infos = new LocalList<SdkInfo>();
      foreach (FileSystemPath sdkFolder in sdkRoot.Combine("ExtensionSDKs").GetChildDirectories("*"))
        foreach (FileSystemPath versionFolder in sdkFolder.GetChildDirectories("*"))
        {
          if (versionFolder.IsEmpty) continue;

          Version parsedVersion = Logger.CatchSilent(() => new Version(versionFolder.Name));
          if (parsedVersion == null) continue;

          infos.Add(new SdkInfo(new SdkIdentifier(sdkFolder.Name), parsedVersion, versionFolder, null));
        }
      return infos.ResultingList();
    }

    [NotNull, ItemNotNull]
    public abstract ICollection<FileSystemPath> GetSdkInstallationFolders();
  }
}
