using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Utils;

namespace JetBrains.ProjectModel.Model2.Assemblies.Interfaces
{
  /// <summary>
  /// Corrects the list of assemblies an assembly references, beyond what its metadata says.
  /// </summary>
  public interface ICustomReferencedAssemblyNamesProvider
  {
    [NotNull] ICollection<AssemblyNameInfo> PatchReferencedAssemblies([NotNull] IMetadataAssembly assembly, [NotNull] ICollection<AssemblyNameInfo> referencedAssemblies);
  }
}
