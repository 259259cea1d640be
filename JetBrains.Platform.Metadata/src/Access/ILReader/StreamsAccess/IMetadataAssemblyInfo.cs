using System.Collections.Generic;
using JetBrains.Metadata.Utils;

namespace JetBrains.Metadata.Access.ILReader.StreamsAccess
{
  /// <summary>
  /// The assembly-level rows of one image: its name, the referenced assemblies and files, and the
  /// exported types.
  /// </summary>
  public interface IMetadataAssemblyInfo
  {
    AssemblyNameInfo GetAssemblyName();
    Dictionary<MetadataToken, AssemblyReference> GetReferencedAssembliesNames();
    ExportedTypeProperty[] GetExportedTypes();
    FileReference[] GetReferencedFiles();
    MetadataToken GetToken();
  }
}
