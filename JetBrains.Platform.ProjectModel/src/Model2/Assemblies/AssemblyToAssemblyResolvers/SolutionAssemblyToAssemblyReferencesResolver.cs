/*
 * Resolves an assembly's reference against assemblies already known to the solution's
 * AssemblyCollection. Every collected assembly whose name passes CompareIgnoreCultureAndVersion
 * against the reference contributes the locations of all its files not marked missing. The LINQ
 * query runs lazily, each time the result is enumerated, so it reflects the collection as it is at
 * that moment.
 */
using System.Collections.Generic;
using JetBrains.DataFlow;
using JetBrains.Metadata.Utils;
using JetBrains.ProjectModel.Impl;
using JetBrains.ProjectModel.Model2.Assemblies.Impl;
using JetBrains.ProjectModel.Model2.Assemblies.Interfaces;
using JetBrains.ProjectModel.Model2.References;
using JetBrains.Util;
using System.Linq;

namespace JetBrains.ProjectModel.model2.Assemblies.AssemblyToAssemblyResolvers
{
  [JetBrains.ProjectModel.model2.Assemblies.AssemblyToAssemblyResolvers.AssemblyToAssemblyReferencesResolver(4d)]
  public class SolutionAssemblyToAssemblyReferencesResolver : IAssemblyToAssemblyReferencesResolver
  {
    private readonly AssemblyCollection myAssemblyCollection;

    public SolutionAssemblyToAssemblyReferencesResolver(JetBrains.ProjectModel.Model2.Assemblies.Impl.AssemblyCollection assemblyCollection)
    {
      myAssemblyCollection = assemblyCollection;
    }

    public IEnumerable<FileSystemPath> ResolveReference(ICollection<JetBrains.Util.FileSystemPath> sourceAssemblyFile, AssemblyNameInfo referenceName)
    {
      return
        myAssemblyCollection.GetAllAssemblies().Where(x => x.AssemblyName.CompareIgnoreCultureAndVersion(referenceName)).SelectMany(
          assembly => assembly.GetFiles()).Where(x => !x.IsMissing).Select(x => x.Location);
    }
  }
}
