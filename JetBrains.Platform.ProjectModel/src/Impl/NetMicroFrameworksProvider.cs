/*
 * Wraps the helper's micro framework platform definitions as PlatformInfo objects, leaves the
 * folder-to-ID map to FrameworkDetectionUtils, and matches a corlib reference by its version.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Application;
using JetBrains.Metadata.Utils;
using JetBrains.Util;

namespace JetBrains.ProjectModel.impl
{
  [PlatformsProvider]
  public class NetMicroFrameworksProvider : IPlatformsProvider
  {
    private readonly IFrameworkDetectionHelper myFrameworkDetectionHelper;

    public NetMicroFrameworksProvider(IFrameworkDetectionHelper frameworkDetectionHelper)
    {
      myFrameworkDetectionHelper = frameworkDetectionHelper;
    }

    public IList<PlatformInfo> GetPlatforms()
    {
      return myFrameworkDetectionHelper.GetMicroFrameworkPlatforms()
          .Select(p => p.ToPlatformInfo())
          .ToArray();
    }

    public IDictionary<FileSystemPath, PlatformID> GetPlatformFoldersPrefixes(IList<PlatformInfo> platforms)
    {
      return FrameworkDetectionUtils.ToPlatformFoldersPrefixes(platforms);
    }

    public PlatformID DetectPlatformIdByReferences(AssemblyNameInfo corlibReference, AssemblyNameInfo[] otherReferences,
      IList<PlatformInfo> platforms)
    {
      var publicKeyToken = corlibReference.GetPublicKeyToken();
      if (publicKeyToken == null)
        return null;
      if (publicKeyToken.Length != 0)
        return null;
      return FrameworkDetectionUtils.FindPlatform(platforms, FrameworkIdentifier.NetMicroFramework,
        new Version(corlibReference.Version.Major, corlibReference.Version.Minor));
    }
  }
}
