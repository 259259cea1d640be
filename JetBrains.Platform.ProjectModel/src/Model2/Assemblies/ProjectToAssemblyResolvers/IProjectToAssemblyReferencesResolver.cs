using System.Collections.Generic;
using JetBrains.ProjectModel.Model2.References;
using JetBrains.Util;

namespace JetBrains.ProjectModel.model2.Assemblies.ProjectToAssemblyResolvers
{
  /// <summary>
  /// Finds the candidate files of an assembly a project references.
  /// </summary>
  public interface IProjectToAssemblyReferencesResolver
  {
    IEnumerable<FileSystemPath> ResolveReference(AssemblyReferenceTarget referenceTarget, IProject referenceSource);
  }
}
