using JetBrains.Metadata.Access;
using JetBrains.Metadata.Utils;
using JetBrains.Util;

namespace JetBrains.Metadata.Reader.API
{
  /// <summary>
  /// Finds an assembly by name. Gives its metadata, or only its location for the loader to open,
  /// or null with a null location when it cannot be found.
  /// </summary>
  public interface IAssemblyResolver
  {
    IMetadataAccess ResolveAssembly(AssemblyNameInfo name, out FileSystemPath assemblyLocation);
  }
}
