/*
 * Resolves a qualified type name to type info within a named assembly, optionally also searching
 * its referenced assemblies.
 */
using JetBrains.Metadata.Reader.API;

namespace JetBrains.Metadata.Reader.Impl
{
  public interface ITypeInfoByNameProvider
  {
    IMetadataTypeInfo GetTypeInfoFromQualifiedName(string name, string assemblyName, bool searchReferencedAssemblies);
  }
}
