using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Metadata.Utils;
using JetBrains.Util;

namespace JetBrains.ProjectModel.impl
{
  /// <summary>
  /// Contributes target platforms of one family to the platform manager, with the folders their
  /// assemblies live in, and tells an assembly's platform from its references.
  /// </summary>
  public interface IPlatformsProvider
  {
    [NotNull] IList<PlatformInfo> GetPlatforms();
    [NotNull] IDictionary<FileSystemPath, PlatformID> GetPlatformFoldersPrefixes(IList<PlatformInfo> platforms);
    [CanBeNull] PlatformID DetectPlatformIdByReferences(AssemblyNameInfo corlibReference, AssemblyNameInfo[] otherReferences, IList<PlatformInfo> platforms);
  }
}
