/*
 * Yields global assembly cache candidates for an assembly reference made by a project. Only
 * projects whose platform identifier is .NET Framework get results. The older GAC is searched for
 * each such project, and the 4.0 GAC is added when the framework's major version is 4 or higher.
 * Candidates come by simple name only; the manager that collects them picks the best full-name
 * match afterwards.
 */
using System.Collections.Generic;
using JetBrains.Metadata.Utils;
using JetBrains.ProjectModel.model2.Assemblies.ProjectToAssemblyResolvers;
using JetBrains.ProjectModel.Model2.References;
using JetBrains.Util;

namespace JetBrains.ProjectModel.model2.Assemblies.AssemblyToAssemblyResolvers
{
  [JetBrains.ProjectModel.model2.Assemblies.ProjectToAssemblyResolvers.ProjectToAssemblyReferencesResolver(2d)]
  public class GacProjectToAssemblyReferencesResolver : IProjectToAssemblyReferencesResolver
  {
    private readonly PlatformManager myPlatformManager;

    public GacProjectToAssemblyReferencesResolver(PlatformManager platformManager)
    {
      myPlatformManager = platformManager;
    }

    public IEnumerable<FileSystemPath> ResolveReference(AssemblyReferenceTarget referenceTarget, IProject referenceSource)
    {
      PlatformID platformId = referenceSource.PlatformID;
      // A project without a platform ID, or on another framework, yields nothing.
      if (platformId != null && platformId.Identifier == FrameworkIdentifier.NetFramework)
      {
        foreach (FileSystemPath path in GacUtil.GetCandidatesFromGac(referenceTarget.AssemblyName.Name, myPlatformManager.GacPath))
        {
          yield return path;
        }
        // For example, a project on 3.5 sees only the older cache, while 4.0 or 4.8 sees both,
        // older results first.
        if (platformId.Version.Major >= 4)
        {
          foreach (FileSystemPath path2 in GacUtil.GetCandidatesFromGac40(referenceTarget.AssemblyName.Name, myPlatformManager.Gac40Path))
          {
            yield return path2;
          }
        }
      }
    }
  }
}
