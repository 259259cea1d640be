/*
 * Resolves an assembly reference by looking for the named assembly in each additional assembly
 * folder of the platform that applies. There are two entry points. For a reference made from
 * assembly files, the platform is worked out from those files through the assembly info cache. For
 * a reference made from a project, the platform comes from the project's platform ID. Both paths
 * go through Resolve, which collects every folder match rather than stopping at the first one.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Metadata.Utils;
using JetBrains.ProjectModel.Impl;
using JetBrains.ProjectModel.model2.Assemblies.AssemblyToAssemblyResolvers;
using JetBrains.ProjectModel.model2.Assemblies.ProjectToAssemblyResolvers;
using JetBrains.ProjectModel.model2.Assemblies;
using JetBrains.ProjectModel.Model2.References;
using JetBrains.Util;

namespace JetBrains.ProjectModel.model2.Assemblies {
  [ProjectToAssemblyReferencesResolver(1.0d)]
  [AssemblyToAssemblyReferencesResolver(1.0d)]
  public class AssemblyFoldersAssemblyResolver
    : IAssemblyToAssemblyReferencesResolver, IProjectToAssemblyReferencesResolver {
    [NotNull] private readonly AssemblyInfoCache myAssemblyInfoCache;
    [NotNull] private readonly PlatformManager myPlatformManager;
    [NotNull] private readonly AssemblyNamesInterner myInterner;

    public AssemblyFoldersAssemblyResolver(
      [NotNull] AssemblyInfoCache assemblyInfoCache, [NotNull] PlatformManager platformManager,
      [NotNull] AssemblyNamesInterner interner) {
      myAssemblyInfoCache = assemblyInfoCache;
      myPlatformManager = platformManager;
      myInterner = interner;
    }

    public IEnumerable<FileSystemPath> ResolveReference(ICollection<FileSystemPath> sourceAssemblyFile, AssemblyNameInfo referenceName) {
      PlatformInfo platformInfo = AssemblyReferencesResolverUtil.GetPlatformInfo(sourceAssemblyFile, myAssemblyInfoCache, myPlatformManager);
      return Resolve(referenceName, platformInfo);
    }

    public IEnumerable<FileSystemPath> ResolveReference(AssemblyReferenceTarget referenceTarget, IProject referenceSource) {
      var platformInfo = myPlatformManager.GetPlatformInfo(referenceSource.PlatformID);
      // A project whose platform ID the platform manager doesn't know resolves to an empty
      // sequence instead of failing.
      if (platformInfo == null)
        return Enumerable.Empty<FileSystemPath>();
      return Resolve(referenceTarget.AssemblyName, platformInfo);
    }

    /// <summary>
    /// Folders are searched in the order the platform lists them, and a folder without a match is
    /// skipped, so the result can hold several paths or none.
    /// </summary>
    private IEnumerable<FileSystemPath> Resolve(AssemblyNameInfo referenceName, PlatformInfo platformInfo) {
      var result = new LocalList<FileSystemPath>();
      foreach (FileSystemPath path in platformInfo.AdditionalAssemblyFolders) {
        FileSystemPath fullPath = AssemblyReferencesResolverUtil.ResolveInDirectory(referenceName, path, myAssemblyInfoCache, myInterner);
        if (fullPath != null)
          result.Add(fullPath);
      }
      return result.ResultingList();
    }
  }
}
