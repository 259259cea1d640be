/*
 * Supplies third-party platforms to the platform machinery by reading them from the framework
 * detection helper. It maps each platform's first folder to that platform's ID so the folder can
 * be used as a path prefix.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.Metadata.Utils;
using JetBrains.Util;

namespace JetBrains.ProjectModel.impl
{
  [PlatformsProvider]
  public class ThirdPartyFrameworksProvider : IPlatformsProvider
  {
    private readonly IFrameworkDetectionHelper myFrameworkDetectionHelper;

    public ThirdPartyFrameworksProvider(IFrameworkDetectionHelper frameworkDetectionHelper)
    {
      myFrameworkDetectionHelper = frameworkDetectionHelper;
    }

    public IList<PlatformInfo> GetPlatforms()
    {
      return myFrameworkDetectionHelper.GetThirdPartyFrameworks();
    }

    public IDictionary<FileSystemPath, PlatformID> GetPlatformFoldersPrefixes(IList<PlatformInfo> platforms)
    {
      // Each platform must have at least one folder, or First throws. Two platforms with the same
      // first folder make Add throw on the duplicate key.
      Dictionary<FileSystemPath, PlatformID> prefixes = new Dictionary<FileSystemPath, PlatformID>();
      foreach (PlatformInfo platform in platforms)
      {
        prefixes.Add(platform.PlatformFolders.First(), platform.PlatformID);
      }

      return prefixes;
    }

    public PlatformID DetectPlatformIdByReferences(AssemblyNameInfo corlibReference, AssemblyNameInfo[] otherReferences, IList<PlatformInfo> platforms)
    {
      return null;
    }
  }
}
