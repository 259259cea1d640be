/*
 * Looks for a referenced assembly in the folder of the assembly that references it. Each path
 * given for the source assembly has its directory searched through
 * AssemblyReferencesResolverUtil.ResolveInDirectory, with the shared info cache and name interner.
 * Every non-null hit is yielded lazily, so a source with several files can produce several
 * results, including the same file more than once.
 */
using System.Collections.Generic;
using JetBrains.Metadata.Utils;
using JetBrains.ProjectModel.Impl;
using JetBrains.ProjectModel.Model2.Assemblies.Impl;
using JetBrains.Util;

namespace JetBrains.ProjectModel.model2.Assemblies.AssemblyToAssemblyResolvers
{
  [JetBrains.ProjectModel.model2.Assemblies.AssemblyToAssemblyResolvers.AssemblyToAssemblyReferencesResolver(3d)]
  public class NearAssemblyToAssemblyAssemblyToAssemblyReferencesResolver : IAssemblyToAssemblyReferencesResolver
  {
    private readonly AssemblyInfoCache myAssemblyInfoCache;
    private readonly AssemblyNamesInterner myInterner;

    public NearAssemblyToAssemblyAssemblyToAssemblyReferencesResolver(AssemblyInfoCache assemblyInfoCache, AssemblyNamesInterner interner)
    {
      myAssemblyInfoCache = assemblyInfoCache;
      myInterner = interner;
    }

    public IEnumerable<FileSystemPath> ResolveReference(ICollection<FileSystemPath> sourceAssemblyFile, AssemblyNameInfo referenceName)
    {
      foreach (FileSystemPath path in sourceAssemblyFile)
      {
        var result = AssemblyReferencesResolverUtil.ResolveInDirectory(referenceName, path.Directory, myAssemblyInfoCache, myInterner);
        if (result != null)
        {
          yield return result;
        }
      }
    }
  }
}
