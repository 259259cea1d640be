/*
 * Wraps the helper's Silverlight platform definitions as PlatformInfo objects, leaves the
 * folder-to-ID map to FrameworkDetectionUtils, and matches only corlib references that carry the
 * stored token.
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
  public class SilverlightPlatformsProvider : IPlatformsProvider
  {
    private readonly IFrameworkDetectionHelper myFrameworkDetectionHelper;

    public SilverlightPlatformsProvider(IFrameworkDetectionHelper frameworkDetectionHelper)
    {
      myFrameworkDetectionHelper = frameworkDetectionHelper;
    }

    public IList<PlatformInfo> GetPlatforms()
    {
      return myFrameworkDetectionHelper.GetSilverlightPlatforms()
          .Select(p => p.ToPlatformInfo())
          .ToArray();
    }

    public IDictionary<FileSystemPath, PlatformID> GetPlatformFoldersPrefixes(IList<PlatformInfo> platforms)
    {
      return FrameworkDetectionUtils.ToPlatformFoldersPrefixes(platforms);
    }

    private static readonly byte[] SilverlightPublicToken = new byte[] { 0x7c, 0xec, 0x85, 0xd7, 0xbe, 0xa7, 0x79, 0x8e };

    public PlatformID DetectPlatformIdByReferences(AssemblyNameInfo cr, AssemblyNameInfo[] otherReferences,
      IList<PlatformInfo> platforms)
    {
      var publicKeyToken = cr.GetPublicKeyToken();
      if (publicKeyToken == null)
        return null;
      if (!ArrayUtil.Equals(publicKeyToken, SilverlightPublicToken))
        return null;

      if (cr.Version.Major >= 2 && cr.Version.Major <= 4)
      {
        return platforms.Where(p => p.Identifier == FrameworkIdentifier.Silverlight &&
           p.Version.Major >= 2 && p.Version.Major <= 4 && p.Profile == ProfileIdentifier.Default)
          .OrderByDescending(p => p.Version)
          .Select(p => p.PlatformID)
          .FirstOrDefault();
      }
      else
        return FrameworkDetectionUtils.FindPlatform(platforms, FrameworkIdentifier.Silverlight,
          new Version(cr.Version.Major, cr.Version.Minor));
    }
  }
}
