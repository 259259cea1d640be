/*
 * Resolves assembly references for a project whose parent folder is itself a project, by searching
 * that parent's Bin and then ClientBin folders. Each folder is combined with the parent's location
 * and searched with ResolveInDirectory. Every hit is yielded, so up to two paths come back, Bin's
 * first. A reference source with no project, or one whose parent is not a project, yields nothing.
 */
namespace JetBrains.VsIntegration.ProjectModel
{
  using System.Collections.Generic;
  using JetBrains.ProjectModel.model2.Assemblies.AssemblyToAssemblyResolvers;
  using JetBrains.Metadata.Utils;
  using JetBrains.ProjectModel;
  using JetBrains.ProjectModel.Assemblies;
  using JetBrains.ProjectModel.Impl;
  using JetBrains.ProjectModel.model2.Assemblies.ProjectToAssemblyResolvers;
  using JetBrains.Util;
  using JetBrains.ProjectModel.Model2.References;

  [ProjectToAssemblyReferencesResolver(20.0)]
  public class WebBinProjectToAssemblyReferencesResolver : IProjectToAssemblyReferencesResolver
  {
    readonly AssemblyInfoCache myAssemblyInfoCache;
    readonly AssemblyNamesInterner myInterner;

    public WebBinProjectToAssemblyReferencesResolver(AssemblyInfoCache assemblyInfoCache, AssemblyNamesInterner interner)
    {
      myAssemblyInfoCache = assemblyInfoCache;
      myInterner = interner;
    }

    static readonly string[] FoldersToSearch = new[] { "Bin", "ClientBin" };

    public IEnumerable<FileSystemPath> ResolveReference(AssemblyReferenceTarget referenceTarget, IProject referenceSource)
    {
      var sourceProject = referenceSource.GetProject();
      if (sourceProject != null)
      {
        var parentWebsite = sourceProject.ParentFolder as IProject;
        if (parentWebsite != null)
        {
          var baseLocation = parentWebsite.Location;
          foreach (var folderName in FoldersToSearch)
          {
            var path = baseLocation.Combine(folderName);
            var fullName = AssemblyReferencesResolverUtil.ResolveInDirectory(referenceTarget.AssemblyName, path, myAssemblyInfoCache, myInterner);
            // A null result means the assembly is not in this folder, and the search moves on to
            // the next one.
            if (fullName != null) yield return fullName;
          }
        }
      }
    }
  }
}
