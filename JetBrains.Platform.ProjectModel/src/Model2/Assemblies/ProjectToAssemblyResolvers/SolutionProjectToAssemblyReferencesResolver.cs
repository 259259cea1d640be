/*
 * Resolves a project's assembly reference against assemblies already in the solution's
 * AssemblyCollection. It is registered with priority 4, after the GAC resolver's 2. Names are
 * matched with CompareIgnoreCultureAndVersion, and each file not marked missing is yielded. The
 * manager then picks among all pooled candidates by name.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.Metadata.Utils;
using JetBrains.ProjectModel.Model2.Assemblies.Impl;
using JetBrains.ProjectModel.Model2.References;
using JetBrains.Util;

namespace JetBrains.ProjectModel.model2.Assemblies.ProjectToAssemblyResolvers
{
  [ProjectToAssemblyReferencesResolver(4d)]
  public class SolutionProjectToAssemblyReferencesResolver : IProjectToAssemblyReferencesResolver
  {
    private readonly AssemblyCollection myAssemblyCollection;

    public SolutionProjectToAssemblyReferencesResolver(AssemblyCollection assemblyCollection)
    {
      myAssemblyCollection = assemblyCollection;
    }

    public IEnumerable<FileSystemPath> ResolveReference(AssemblyReferenceTarget referenceTarget, IProject referenceSource)
    {
      return
        myAssemblyCollection.GetAllAssemblies().Where(x => x.AssemblyName.CompareIgnoreCultureAndVersion(referenceTarget.AssemblyName)).SelectMany(
          assembly => assembly.GetFiles()).Where(x => !x.IsMissing).Select(x => x.Location);
    }
  }
}
