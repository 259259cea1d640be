/*
 * Picks the default platform: among .NET Framework platforms, the one with the highest version,
 * preferring the default profile at equal versions; returns null when there are none.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Util;

namespace JetBrains.ProjectModel.impl
{
  public static class DefaultPlatformUtil
  {
    public static PlatformInfo GetDefaultPlatformInfo(IEnumerable<PlatformInfo> allPlatforms)
    {
      return allPlatforms.Where(x => x.PlatformID.Identifier == FrameworkIdentifier.NetFramework).OrderBy(
        JetFunc<PlatformInfo>.Identity,
        Comparer.Create<PlatformInfo>(ComparePlatformsForDefaultPlatform)).FirstOrDefault();
    }

    /// <summary>
    /// The version comparison is reversed so that newer versions sort first; for example, 4.5
    /// Client comes before 4.0 Default.
    /// </summary>
    private static int ComparePlatformsForDefaultPlatform(PlatformInfo x, PlatformInfo y)
    {
      int i = y.Version.CompareTo(x.Version);
      if (i != 0)
        return i;

      return GetProfileWeight(x.Profile).CompareTo(GetProfileWeight(y.Profile));
    }

    private static int GetProfileWeight(ProfileIdentifier profileIdentifier)
    {
      return profileIdentifier == ProfileIdentifier.Default ? 0 : 1;
    }
  }
}
