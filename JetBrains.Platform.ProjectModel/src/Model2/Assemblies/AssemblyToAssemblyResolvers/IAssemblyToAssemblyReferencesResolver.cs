using System.Collections.Generic;
using JetBrains.Metadata.Utils;
using JetBrains.Util;

namespace JetBrains.ProjectModel.model2.Assemblies.AssemblyToAssemblyResolvers
{
  /// <summary>
  /// Finds the candidate files of an assembly referenced from the metadata of another assembly,
  /// given that assembly's own files.
  /// </summary>
  public interface IAssemblyToAssemblyReferencesResolver
  {
    IEnumerable<FileSystemPath> ResolveReference(ICollection<FileSystemPath> sourceAssemblyFile, AssemblyNameInfo referenceName);
  }
}
