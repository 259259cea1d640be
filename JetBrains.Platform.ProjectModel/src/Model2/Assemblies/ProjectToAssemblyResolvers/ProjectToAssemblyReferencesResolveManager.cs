/*
 * Chooses the single file that a project's assembly reference resolves to. ResolveReference tries
 * three stages in order. First, an absolute hint path to an existing file whose metadata can be
 * read. Next, the framework resolver's first hit. Last, the pooled candidates of all registered
 * IProjectToAssemblyReferencesResolver components, whose assembly names are read through
 * AssemblyInfoCache and handed to ChooseAssemblyName. When nothing fits, a message is logged and
 * null is returned.
 */
using System.Linq;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Metadata.Utils;
using JetBrains.ProjectModel.Impl;
using JetBrains.ProjectModel.Model2.Assemblies.Impl;
using JetBrains.ProjectModel.Model2.References;
using JetBrains.Util;
using JetBrains.ProjectModel.model2.Assemblies.AssemblyToAssemblyResolvers;
using JetBrains.Util.Special;
using System;
using System.Collections.Generic;
namespace JetBrains.ProjectModel.model2.Assemblies.ProjectToAssemblyResolvers
{
  [SolutionInstanceComponent]
  public class ProjectToAssemblyReferencesResolveManager
  {
    private readonly IEnumerable<IProjectToAssemblyReferencesResolver> myResolvers;
    private readonly AssemblyInfoCache myAssemblyInfoCache;
    private readonly FrameworkProjectToAssemblyReferencesResolver myFrameworkResolver;

    public ProjectToAssemblyReferencesResolveManager(Lifetime lifetime, IViewable<IProjectToAssemblyReferencesResolver> resolvers, AssemblyInfoCache assemblyInfoCache, FrameworkProjectToAssemblyReferencesResolver frameworkResolver)
    {
      myAssemblyInfoCache = assemblyInfoCache;
      myFrameworkResolver = frameworkResolver;
      // The resolver sequence stays live for the given lifetime and is ordered by attribute
      // priority, ascending, so a priority-2 resolver adds its candidates ahead of a priority-4
      // one.
      myResolvers = resolvers.ToLiveOrderedEnumerable<IProjectToAssemblyReferencesResolver, ProjectToAssemblyReferencesResolverAttribute>(lifetime, ((x, y) => x.Priority.CompareTo(y.Priority)));
    }

    [CanBeNull]
    public FileSystemPath ResolveReference(AssemblyReferenceTarget referenceTarget, IProject referenceSource)
    {
      FileSystemPath hintLocation = referenceTarget.HintLocation;
      // The hint is used only when it is absolute and points at an existing file; otherwise
      // resolution goes straight to the resolvers.
      if (hintLocation != null && hintLocation.IsAbsolute && hintLocation.ExistsFile)
      {
        if (myAssemblyInfoCache.GetAssemblyInfo(hintLocation.Directory, hintLocation.Name, (path, s) => hintLocation, out FileSystemPath _) != null)
        {
          return hintLocation;
        }
        // If the hint file's metadata can't be read and the reference has no name, there is
        // nothing to search by, so null is returned.
        if (string.IsNullOrEmpty(referenceTarget.AssemblyName.Name))
        {
          return null;
        }
      }
      var accum = new List<FileSystemPath>();
      accum.AddRange(myFrameworkResolver.ResolveReference(referenceTarget, referenceSource));
      // A framework hit wins outright: no prioritized resolver runs and no name comparison is
      // made.
      if (accum.Any())
      {
        return accum.FirstOrDefault();
      }
      foreach (IProjectToAssemblyReferencesResolver resolver in myResolvers)
      {
        accum.AddRange(resolver.ResolveReference(referenceTarget, referenceSource));
      }
      // source keeps one entry per candidate, in the same order, with null where metadata could
      // not be read, so an index into it is also an index into accum.
      List<AssemblyNameInfo> source = (from candidate in accum
        select myAssemblyInfoCache.GetAssemblyInfo(candidate.Directory, candidate.Name, (path, s) => candidate, out _) into candidateResult
        select candidateResult.IfNotNull(info => info.AssemblyName)).ToList();
      // bestIndex is the index of the best matching name, or negative when nothing fits.
      referenceTarget.AssemblyName.ChooseAssemblyName(source, out int bestIndex);
      if (bestIndex >= 0)
      {
        return accum[bestIndex];
      }
      Logger.LogMessage("Can't resolve reference {0} from {1}", referenceTarget.AssemblyName.FullName, referenceSource.Name);
      return null;
    }
  }
}
