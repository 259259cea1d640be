/*
 * Reports two .NET Core platforms at version 4.5, with the Default and Runtime profiles. Both
 * share one set of folders and take their compiler, ASP.NET temporary-files and config paths from
 * the .NET Framework 4.5 directory. The folders come from three places: the reference assemblies
 * path, the Windows 8 platform SDK content root, and the SDK installation folders. Later lookups
 * map folders and references back to the Default-profile core id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Metadata.Utils;
using JetBrains.Util;

namespace JetBrains.ProjectModel.impl
{
  [PlatformsProvider]
  public class NetCoreProvider : IPlatformsProvider
  {
    private readonly IFrameworkDetectionHelper myFrameworkDetectionHelper;
    /// <summary>
    /// Drives both the platform ids and the reference assemblies subfolder name, which is "v4.5".
    /// </summary>
    private static readonly Version ourVersion = new Version(4, 5);

    public NetCoreProvider(IFrameworkDetectionHelper frameworkDetectionHelper)
    {
      myFrameworkDetectionHelper = frameworkDetectionHelper;
    }

    public IList<PlatformInfo> GetPlatforms()
    {
      var defaultPlatformId = GetCorePlatformId(ProfileIdentifier.Default);
      var runtimePlatformId = GetCorePlatformId(ProfileIdentifier.Runtime);

      // Folders are gathered before the directory check, so they are collected even when the
      // method then returns an empty list.
      var platformFolders = GetNetCorePlatformFolders();

      var netFrameworkDir = myFrameworkDetectionHelper.GetNetFrameworkDirectory(ourVersion);
      // Without a .NET Framework 4.5 directory, no .NET Core platform is reported at all.
      if (netFrameworkDir == null)
        return EmptyList<PlatformInfo>.InstanceList;

      var defaultPlatformInfo = new PlatformInfo(
          defaultPlatformId, platformFolders,
          netFrameworkDir.Combine("csc.exe"), netFrameworkDir.Combine("vbc.exe"),
          netFrameworkDir.Combine("Temporary ASP.NET Files"), netFrameworkDir.Combine("Config"),
          EmptyList<FileSystemPath>.InstanceList, null);
      var runtimePlatformInfo = new PlatformInfo(
          runtimePlatformId, platformFolders,
          netFrameworkDir.Combine("csc.exe"), netFrameworkDir.Combine("vbc.exe"),
          netFrameworkDir.Combine("Temporary ASP.NET Files"), netFrameworkDir.Combine("Config"),
          EmptyList<FileSystemPath>.InstanceList, null);
      return new List<PlatformInfo> {defaultPlatformInfo, runtimePlatformInfo};
    }

    /// <summary>
    /// Builds a new id on each call, with a null profile, unlike the Default and Runtime ids that
    /// GetPlatforms reports.
    /// </summary>
    public static PlatformID NetCorePlatformID
    {
      get { return new PlatformID(FrameworkIdentifier.NetCore, ourVersion, null); }
    }

    private static PlatformID GetCorePlatformId(ProfileIdentifier profileIdentifier)
    {
      return new PlatformID(FrameworkIdentifier.NetCore, ourVersion, profileIdentifier);
    }

    public ICollection<FileSystemPath> GetNetCorePlatformFolders()
    {
      var platformFolders = new List<FileSystemPath>();
      var referenceAssemblies = myFrameworkDetectionHelper.GetNetCoreFrameworkReferenceAssembliesPath();
      if (referenceAssemblies != null)
      {
        // Adds the version-specific subfolder, e.g. "<reference assemblies>\v4.5".
        platformFolders.Add(referenceAssemblies.Combine(string.Format("v{0}", ourVersion)));
      }

      var platformSdkFolder = myFrameworkDetectionHelper.GetWindows8PlatfromSdkFolder();
      var contentFolder = ToolLocationHelper.GetMostSpecificContentRoot(platformSdkFolder.FullPath, null, null);
      // The content root is added only when one is found and the directory exists.
      if (contentFolder != null && contentFolder.ExistsDirectory)
        platformFolders.Add(contentFolder);

      var sdkFolders = myFrameworkDetectionHelper.GetSdkInstallationFolders();
      platformFolders.AddRange(sdkFolders);

      return platformFolders;
    }

    /// <summary>
    /// Every folder of a Default-profile platform maps to the Default core id. Add throws if the
    /// same path appears twice.
    /// </summary>
    public IDictionary<FileSystemPath, PlatformID> GetPlatformFoldersPrefixes(IList<PlatformInfo> platforms)
    {
      var result = new Dictionary<FileSystemPath, PlatformID>();

      var corePlatformId = GetCorePlatformId(ProfileIdentifier.Default);
      foreach (var platform in platforms)
      {
        if (platform.PlatformID.Profile != ProfileIdentifier.Default)
          continue;

        foreach (var path in platform.PlatformFolders)
          result.Add(path, corePlatformId);
      }

      return result;
    }

    public PlatformID DetectPlatformIdByReferences(AssemblyNameInfo corlibReference, AssemblyNameInfo[] otherReferences, IList<PlatformInfo> platforms)
    {
      // A corlib major version of 255, or any Windows winmd reference, marks the project as .NET
      // Core.
      if (corlibReference.Version.Major == 255 || otherReferences.Any(info => info.IsWindowsWinmd()))
      {
        var corePlatformId = GetCorePlatformId(ProfileIdentifier.Default);
        // Returns the Default core id only if it is among the given platforms; otherwise the
        // result is null.
        return platforms.Where(info => info.PlatformID.Equals(corePlatformId)).Select(info => info.PlatformID).FirstOrDefault();
      }
      return null;
    }
  }
}
