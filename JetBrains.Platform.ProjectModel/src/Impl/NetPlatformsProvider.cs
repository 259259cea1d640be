/*
 * Discovers installed desktop framework platforms from three sources and maps a project's corlib
 * reference to one of them. GetPlatforms always adds the runtime frameworks found for each
 * installed version. Unless myRuntimeAssembliesOnly is set, it also adds the 4.x
 * reference-assembly profiles and the 3.0/3.5 entries layered on the 2.0 runtime. Each search runs
 * inside Logger.Catch and falls back to an empty list when that yields null.
 * GetPlatformFoldersPrefixes enters the fixed 3.0/3.5 folders before the rest, and
 * DetectPlatformIdByReferences checks the corlib token before choosing by version rules.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Application;
using JetBrains.Interop.WinApi;
using JetBrains.Metadata.Utils;
using JetBrains.Util;

namespace JetBrains.ProjectModel.impl
{
  [PlatformsProvider]
  public class NetPlatformsProvider : IPlatformsProvider
  {
    private static readonly byte[] NetFrameworkPublicToken = new byte[] { 0xb7, 0x7a, 0x5c, 0x56, 0x19, 0x34, 0xe0, 0x89 };

    private readonly IFrameworkDetectionHelper myFrameworkDetectionHelper;
    /// <summary>
    /// When true, GetPlatforms returns only the runtime frameworks, and those get the Default
    /// profile instead of Runtime.
    /// </summary>
    protected bool myRuntimeAssembliesOnly;

    public NetPlatformsProvider(IFrameworkDetectionHelper frameworkDetectionHelper)
    {
      myFrameworkDetectionHelper = frameworkDetectionHelper;
    }

    public IList<PlatformInfo> GetPlatforms()
    {
      var platforms = new List<PlatformInfo>();
      platforms.AddRange(SearchRuntimeFrameworks());
      if (!myRuntimeAssembliesOnly)
      {
        platforms.AddRange(SearchSurfaceAssembliesProfiles());
        platforms.AddRange(SearchV3Frameworks());
      }
      return platforms;
    }

    public IDictionary<FileSystemPath, PlatformID> GetPlatformFoldersPrefixes(IList<PlatformInfo> platforms)
    {
      var result = new Dictionary<FileSystemPath, PlatformID>();
      // Order matters: AddOtherPrefixes never overwrites a key, so the fixed 3.0/3.5 folder
      // entries win over any platform that shares those folders.
      AddV3Prefixes(result);
      AddOtherPrefixes(platforms, result);
      return result;
    }

    private void AddOtherPrefixes(IEnumerable<PlatformInfo> platforms, Dictionary<FileSystemPath, PlatformID> result)
    {
      var v35ClientPlatformId = new PlatformID(FrameworkIdentifier.NetFramework, new Version(3, 5),
        ProfileIdentifier.Client);
      foreach (var platform in platforms)
      {
        PlatformID id = platform.PlatformID;
        // Version 3 platforms, such as the 3.5 Runtime entry, are skipped; only 3.5 Client gets
        // through. Each remaining platform is keyed by its first folder, and the first platform
        // seen for a folder keeps it.
        if (id.Version.Major == 3 && id != v35ClientPlatformId)
          continue;
        var netFrameworkDir = platform.PlatformFolders.First();
        if (!result.ContainsKey(netFrameworkDir))
          result[netFrameworkDir] = platform.PlatformID;
      }
    }

    private void AddV3Prefixes(Dictionary<FileSystemPath, PlatformID> result)
    {
      var version35 = new Version(3, 5);
      var version3 = new Version(3, 0);

      // Later assignments overwrite earlier ones for the same path, so if the 3.5 and 3.0 lookups
      // return the same folder it ends up mapped to 3.0. A lookup that returns null adds no entry.
      FileSystemPath v3Path5 = myFrameworkDetectionHelper.GetNetFrameworkV3AssembliesPath(5);
      if (v3Path5 != null)
        result[v3Path5] = new PlatformID(FrameworkIdentifier.NetFramework, version35, ProfileIdentifier.Default);
      FileSystemPath v35Path = myFrameworkDetectionHelper.GetNetFrameworkDirectory(version35);
      if (v35Path != null)
        result[v35Path] = new PlatformID(FrameworkIdentifier.NetFramework, version35, ProfileIdentifier.Default);

      FileSystemPath v3Path0 = myFrameworkDetectionHelper.GetNetFrameworkV3AssembliesPath(0);
      if (v3Path0 != null)
        result[v3Path0] = new PlatformID(FrameworkIdentifier.NetFramework, version3, ProfileIdentifier.Default);
      FileSystemPath v3Path = myFrameworkDetectionHelper.GetNetFrameworkDirectory(version3);
      if (v3Path != null)
        result[v3Path] = new PlatformID(FrameworkIdentifier.NetFramework, version3, ProfileIdentifier.Default);
    }

    public PlatformID DetectPlatformIdByReferences(AssemblyNameInfo cr, AssemblyNameInfo[] otherReferences,
                                                   IList<PlatformInfo> platforms)
    {
      // If any other reference satisfies IsWindowsWinmd, detection ends with null before the token
      // is examined.
      if (otherReferences.Any(info => info.IsWindowsWinmd()))
        return null;

      var publicKeyToken = cr.GetPublicKeyToken();
      if (publicKeyToken == null)
        return null;

      // Only a corlib token equal to the stored eight-byte token continues.
      if (!ArrayUtil.Equals(publicKeyToken, NetFrameworkPublicToken))
        return null;

      Version mscorlibVersion = cr.Version;

      // <.NET 2.0 runtime version isn't creating platform versions, so searching for 1.1
      if (mscorlibVersion.Major == 1 && mscorlibVersion.Minor == 0 && mscorlibVersion.Build >= 5000)
      {
        var id11 = FrameworkDetectionUtils.FindPlatform(platforms, FrameworkIdentifier.NetFramework, new Version(1, 1), ProfileIdentifier.Default);
        // Example: if the list holds 3.0 Default and 3.5 Default but no 1.1, the query below
        // returns 3.0; with no Default platform above major 1 it returns null.
        if (id11 != null)
          return id11;
        // if version 1.1 not present, take the lowest newer default profile
        return platforms.Where(p => p.Profile == ProfileIdentifier.Default && p.Version.Major > 1)
          .OrderBy(p => p.Version)
          .Select(p => p.PlatformID)
          .FirstOrDefault();
      }

      // A 2.x corlib is chosen by preference: 3.5 Default if listed, then the lowest Default at
      // major 4 or higher when System.Core is referenced, then 3.0 Default, and otherwise the
      // generic 2.0 lookup below.
      if (mscorlibVersion.Major == 2)
      {
        var v35Default = new PlatformID(FrameworkIdentifier.NetFramework, new Version(3, 5), ProfileIdentifier.Default);
        PlatformInfo platform = platforms.FirstOrDefault((p) => p.PlatformID == v35Default);
        if (platform != null)
          return platform.PlatformID;

        // The System.Core name match ignores case, and this branch is reached only when 3.5
        // Default is absent.
        if (otherReferences.Any(x => x.Name.Equals("System.Core", StringComparison.OrdinalIgnoreCase)))
        {
          PlatformInfo platform35 = platforms
            .Where(p => p.Version.Major >= 4 && p.Profile == ProfileIdentifier.Default)
            .OrderBy(p => p.Version).FirstOrDefault();

          if (platform35 != null)
            return platform35.PlatformID;
        }

        var v30Default = new PlatformID(FrameworkIdentifier.NetFramework, new Version(3, 0), ProfileIdentifier.Default);
        PlatformInfo platform30 = platforms.FirstOrDefault((p) => p.PlatformID == v30Default);
        if (platform30 != null)
          return platform30.PlatformID;
      }

      // Other versions, and 2.x cases where none of the preferred platforms is listed, go through
      // the overridable lookup.
      return FindPlatformForCorlibReference(mscorlibVersion, platforms);
    }

    /// <summary>
    /// Virtual so a subclass can change the match. Here it searches NetFramework Default by the
    /// corlib's major.minor, so 4.0.30319.0 becomes 4.0.
    /// </summary>
    protected virtual PlatformID FindPlatformForCorlibReference(Version mscorlibVersion, IList<PlatformInfo> platforms)
    {
      return FrameworkDetectionUtils.FindPlatform(platforms, FrameworkIdentifier.NetFramework,
        new Version(mscorlibVersion.Major, mscorlibVersion.Minor), ProfileIdentifier.Default);
    }

    private IEnumerable<PlatformInfo> SearchRuntimeFrameworks()
    {
      return Logger.Catch(() =>
      {
        IList<PlatformInfo> platformsToReturn = new List<PlatformInfo>();

        FileSystemPath[] gacFolders = myFrameworkDetectionHelper.GetNetFrameworkGlobalAssemblyFolders();

        foreach (var version in myFrameworkDetectionHelper.EnumerateInstalledNetFrameworks())
        {
          if (version.Major == 3)
            continue; // skip secondary major version which is not mscorlib version.

          var netFxDir = myFrameworkDetectionHelper.GetNetFrameworkDirectory(version);
          if (netFxDir == null)
            continue;

          FileSystemPath[] assemFolders = myFrameworkDetectionHelper.GetNetFrameworkAssemblyFolders(version);

          // Versions above major 2 get the Runtime profile unless only runtime assemblies are
          // wanted. For example, 4.0 normally becomes 4.0 Runtime, while 2.0 is always Default.
          var platformId = new PlatformID(FrameworkIdentifier.NetFramework, version,
            version.Major > 2 && !myRuntimeAssembliesOnly ? ProfileIdentifier.Runtime : ProfileIdentifier.Default);

          var assemblyFolders = new List<FileSystemPath>();
          assemblyFolders.Add(netFxDir);

          var wpfDir = netFxDir.Combine("WPF");

          // The WPF subfolder is added only if it exists and holds at least one dll.
          if (wpfDir.ExistsDirectory && wpfDir.GetChildFiles("*.dll").Any())
            assemblyFolders.Add(wpfDir);

          // The compiler, ASP.NET temporary and config paths all sit in the framework directory,
          // and the reference folders list the global assembly folders before the version's own.
          platformsToReturn.Add(new PlatformInfo(platformId, assemblyFolders,
            netFxDir.Combine("csc.exe"), netFxDir.Combine("vbc.exe"),
            netFxDir.Combine("Temporary ASP.NET Files"), netFxDir.Combine("Config"),
            gacFolders.Concat(assemFolders).ToList()));
        }

        return platformsToReturn;
      }) ?? EmptyList<PlatformInfo>.InstanceList;
    }

    private IEnumerable<PlatformInfo> SearchV3Frameworks()
    {
      return Logger.Catch(() =>
      {
        IList<PlatformInfo> platforms = new List<PlatformInfo>();

        var version20 = new Version(2, 0);
        var version30 = new Version(3, 0);
        var version35 = new Version(3, 5);

        FileSystemPath v3Assemblies = myFrameworkDetectionHelper.GetNetFrameworkV3AssembliesPath(0);
        FileSystemPath v3Assemblies5 = myFrameworkDetectionHelper.GetNetFrameworkV3AssembliesPath(5);
        FileSystemPath netFxDir2 = myFrameworkDetectionHelper.GetNetFrameworkDirectory(version20);
        FileSystemPath netFxDir3 = myFrameworkDetectionHelper.GetNetFrameworkDirectory(version30);
        FileSystemPath netFxDir35 = myFrameworkDetectionHelper.GetNetFrameworkDirectory(version35);
        FileSystemPath[] gacFolders = myFrameworkDetectionHelper.GetNetFrameworkGlobalAssemblyFolders();
        FileSystemPath[] assemFolders2 = myFrameworkDetectionHelper.GetNetFrameworkAssemblyFolders(version20);
        FileSystemPath[] assemFolders3 = myFrameworkDetectionHelper.GetNetFrameworkAssemblyFolders(version30);
        FileSystemPath[] assemFolders35 = myFrameworkDetectionHelper.GetNetFrameworkAssemblyFolders(version35);

        // The 3.0 entry needs its extra assemblies folder plus the 3.0 and 2.0 framework
        // directories; if any of them is missing, nothing is returned.
        if (v3Assemblies == null || netFxDir3 == null || netFxDir2 == null)
          return platforms;

        var fw30ID = new PlatformID(FrameworkIdentifier.NetFramework, version30, ProfileIdentifier.Default);
        // Folder order puts the 3.0 additions ahead of the 2.0 directory, and the tool and config
        // paths come from the 2.0 directory.
        platforms.Add(new PlatformInfo(fw30ID, new []
                                       {
                                         v3Assemblies, netFxDir3, netFxDir2
                                       }, netFxDir2.Combine("csc.exe"), netFxDir2.Combine("vbc.exe"),
                                       netFxDir2.Combine("Temporary ASP.NET Files"), netFxDir2.Combine("Config"),
                                       gacFolders.Concat(assemFolders3).Concat(assemFolders2).ToList()));

        // 3.5 also needs its own directory and assemblies folder; if either is missing, only the
        // 3.0 entry is returned.
        if (netFxDir35 == null || v3Assemblies5 == null)
          return platforms;

        var fw35ID = new PlatformID(FrameworkIdentifier.NetFramework, version35, ProfileIdentifier.Default);
        platforms.Add(new PlatformInfo(fw35ID, new[]
                                       {
                                         v3Assemblies5, v3Assemblies, netFxDir35, netFxDir3, netFxDir2
                                       }, netFxDir2.Combine("csc.exe"), netFxDir2.Combine("vbc.exe"),
                                       netFxDir2.Combine("Temporary ASP.NET Files"), netFxDir2.Combine("Config"),
                                         gacFolders.Concat(assemFolders35).Concat(assemFolders3).Concat(assemFolders2).ToList()));
        // A Runtime-profile 3.5 entry with the same folders follows the Default one.
        var fw35IDRuntime = new PlatformID(FrameworkIdentifier.NetFramework, version35, ProfileIdentifier.Runtime);
        platforms.Add(new PlatformInfo(fw35IDRuntime, new[]
                                       {
                                         v3Assemblies5, v3Assemblies, netFxDir35, netFxDir3, netFxDir2
                                       }, netFxDir2.Combine("csc.exe"), netFxDir2.Combine("vbc.exe"),
                                      netFxDir2.Combine("Temporary ASP.NET Files"), netFxDir2.Combine("Config"),
                                         gacFolders.Concat(assemFolders35).Concat(assemFolders3).
                                      Concat(assemFolders2).ToList()));
        return platforms;
      }) ?? EmptyList<PlatformInfo>.InstanceList;
    }

    private IEnumerable<PlatformInfo> SearchSurfaceAssembliesProfiles()
    {
      // Catch logger here to prevent probiting search if something went wrong 
      return Logger.Catch(() =>
      {
        var refAssemsPath = myFrameworkDetectionHelper.GetNetFrameworkReferenceAssembliesPath();
        
        // Without a reference assemblies path, no profiles are searched.
        if (refAssemsPath == null)
          return EmptyList<PlatformInfo>.InstanceList;

        // 4.0 RTM doesn't contains any profile information
        var v40 = new Version(4, 0);
        // The filter admits only major-4 versions other than exactly 4.0, so 4.5 passes while 4.0
        // and 3.5 do not. Each found ID gets its assembly folders from GetAssemblyFolders and its
        // runtime directory from GetRuntimeDir.
        return myFrameworkDetectionHelper.GetFrameworksFromReferenceAssembliesFolder(refAssemsPath, id => GetAssemblyFolders(id.Version),
                                                                                      GetRuntimeDir, v => v.Major == 4 && v != v40);
      }) ?? EmptyList<PlatformInfo>.InstanceList;
    }

    private List<FileSystemPath> GetAssemblyFolders(Version version)
    {
      var folders = new List<FileSystemPath>(myFrameworkDetectionHelper.GetNetFrameworkGlobalAssemblyFolders());
      folders.AddRange(myFrameworkDetectionHelper.GetNetFrameworkAssemblyFolders(version));
      // For 3.5, the 2.0 and 3.0 assembly folders are appended after its own.
      if (version == new Version(3, 5))
      {
        folders.AddRange(myFrameworkDetectionHelper.GetNetFrameworkAssemblyFolders(new Version(2, 0)));
        folders.AddRange(myFrameworkDetectionHelper.GetNetFrameworkAssemblyFolders(new Version(3, 0)));
      }
      return folders;
    }

    private FileSystemPath GetRuntimeDir(Version version)
    {
      // 3.0 -> 2.0
      // 3.5 -> 2.0
      // 4.0 -> 4.0
      if (version.Major == 3) version = new Version(2, 0);
      // Any 4.x version, such as 4.5, maps to the 4.0 directory; other majors are looked up
      // unchanged.
      if (version.Major == 4) version = new Version(4, 0);
      return myFrameworkDetectionHelper.GetNetFrameworkDirectory(version);
    }
  }
}
