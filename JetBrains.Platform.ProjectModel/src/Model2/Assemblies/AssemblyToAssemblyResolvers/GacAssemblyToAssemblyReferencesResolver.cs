/*
 * Resolves a reference from one assembly to another by searching the global assembly cache.
 * ResolveReference gathers candidate files for the reference's simple name from both the older GAC
 * path and the 4.0 GAC path that PlatformManager reports. It then reads each candidate's metadata
 * through AssemblyInfoCache and keeps only those whose assembly name passes
 * CompareIgnoreCultureAndVersion against the reference.
 */
using System.Collections.Generic;
using JetBrains.Metadata.Utils;
using JetBrains.ProjectModel.Impl;
using JetBrains.Util;
using System.Linq;

namespace JetBrains.ProjectModel.model2.Assemblies.AssemblyToAssemblyResolvers
{
  [JetBrains.ProjectModel.model2.Assemblies.AssemblyToAssemblyResolvers.AssemblyToAssemblyReferencesResolver(2d)]
  public class GacAssemblyToAssemblyReferencesResolver : IAssemblyToAssemblyReferencesResolver
  {
    private readonly PlatformManager myPlatformManager;
    private readonly AssemblyInfoCache myAssemblyInfoCache;

    public GacAssemblyToAssemblyReferencesResolver(PlatformManager platformManager, AssemblyInfoCache assemblyInfoCache)
    {
      myPlatformManager = platformManager;
      myAssemblyInfoCache = assemblyInfoCache;
    }

    public IEnumerable<FileSystemPath> ResolveReference(ICollection<FileSystemPath> sourceAssemblyFile, AssemblyNameInfo referenceName)
    {
      LocalList<FileSystemPath> local = new LocalList<FileSystemPath>();
      local.AddRange(GacUtil.GetCandidatesFromGac(referenceName.Name, myPlatformManager.GacPath));
      local.AddRange(GacUtil.GetCandidatesFromGac40(referenceName.Name, myPlatformManager.Gac40Path));
      // When neither cache yields a candidate, an empty sequence is returned without touching the
      // info cache.
      if (local.Count == 0)
      {
        return Enumerable.Empty<FileSystemPath>();
      }
      var accumulate = new List<FileSystemPath>();
      using (var enumerator = local.GetEnumerator())
      {
        while (enumerator.MoveNext())
        {
          var path = enumerator.Current;
          FileSystemPath planPath;
          // The factory lambda hands back the candidate path itself, so the cache reads that exact
          // file; planPath is not used afterwards.
          var info = myAssemblyInfoCache.GetAssemblyInfo(path.Directory, path.Name, (systemPath, s) => path, out planPath);
          // A null info means the candidate's metadata could not be read, and such files are
          // dropped.
          if (info != null && info.AssemblyName.CompareIgnoreCultureAndVersion(referenceName))
          {
            accumulate.Add(path);
          }
        }
      }
      return accumulate;
    }
  }
}
