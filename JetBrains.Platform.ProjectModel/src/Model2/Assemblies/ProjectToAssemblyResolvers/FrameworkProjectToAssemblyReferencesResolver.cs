/*
 * Finds a project's referenced assembly among the folders of the platform the project targets.
 * ResolveReference asks PlatformManager for the PlatformInfo of the project's platform ID and
 * searches each platform folder with AssemblyReferencesResolverUtil.ResolveInDirectory, collecting
 * every hit. ProjectToAssemblyReferencesResolveManager calls it before any prioritized resolver
 * and returns its first hit when there is one. It is a plain solution component, not one of the
 * priority-ordered resolvers.
 */
using System.Collections.Generic;
using JetBrains.Application;
using JetBrains.Metadata.Utils;
using JetBrains.ProjectModel.Impl;
using JetBrains.ProjectModel.model2.Assemblies.AssemblyToAssemblyResolvers;
using JetBrains.ProjectModel.Model2.References;
using JetBrains.Util;
using System.Linq;

namespace JetBrains.ProjectModel.model2.Assemblies.ProjectToAssemblyResolvers
{
  [SolutionInstanceComponent]
  public class FrameworkProjectToAssemblyReferencesResolver
  {
    private readonly PlatformManager myPlatformManager;
    private readonly AssemblyInfoCache myAssemblyInfoCache;
    private readonly AssemblyNamesInterner myInterner;

    public FrameworkProjectToAssemblyReferencesResolver(PlatformManager platformManager, AssemblyInfoCache assemblyInfoCache, AssemblyNamesInterner interner)
    {
      myPlatformManager = platformManager;
      myAssemblyInfoCache = assemblyInfoCache;
      myInterner = interner;
    }

    public IEnumerable<FileSystemPath> ResolveReference(AssemblyReferenceTarget referenceTarget, IProject referenceSource)
    {
      PlatformID platformId = referenceSource.PlatformID;
      // With no platform ID, or no platform info registered for it, there is nothing to search, so
      // an empty sequence comes back.
      if (platformId == null)
      {
        return Enumerable.Empty<FileSystemPath>();
      }
      PlatformInfo platformInfo = myPlatformManager.GetPlatformInfo(platformId);
      if (platformInfo == null)
      {
        return Enumerable.Empty<FileSystemPath>();
      }
      var accumulate = new LocalList<FileSystemPath>();
      // Folders are searched in the order PlatformFolders gives, so the first folder holding a
      // match supplies the manager's answer.
      foreach (FileSystemPath platformFolder in platformInfo.PlatformFolders)
      {
        FileSystemPath result = AssemblyToAssemblyResolvers.AssemblyReferencesResolverUtil.ResolveInDirectory(referenceTarget.AssemblyName, platformFolder, myAssemblyInfoCache, myInterner);
        if (result != null)
        {
          accumulate.Add(result);
        }
      }
      return accumulate.ResultingList();
    }
  }
}
