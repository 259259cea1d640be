using System.Collections.Generic;
using JetBrains.Metadata.Access;

namespace JetBrains.Metadata.Reader.API
{
  /// <summary>
  /// Anything read from a metadata table row of an assembly; carries the row's token and custom
  /// attributes.
  /// </summary>
  public interface IMetadataEntity
  {
    IMetadataAssembly Assembly { get; }
    MetadataToken Token { get; }
    IMetadataCustomAttribute[] CustomAttributes { get; }
    MetadataTypeReference[] CustomAttributesTypeNames { get; }
    IList<IMetadataCustomAttribute> GetCustomAttributes(string attributeClassFullyQualifiedName);
    bool HasCustomAttribute(string attributeClassFullyQualifiedName);
    /// <summary>False for placeholders of entities that could not be found.</summary>
    bool IsResolved { get; }
  }
}
