using JetBrains.Metadata.Access;
using JetBrains.Metadata.Reader.API;

namespace JetBrains.Metadata.Reader.Impl
{
  /// <summary>
  /// The tokens under which an entity of one assembly appears in this assembly: its own definition, or the references to it.
  /// </summary>
  public interface IEntityPresentations
  {
    MetadataToken[] GetFieldPresentations(IMetadataField field);
    MetadataToken[] GetTypePresentations(IMetadataTypeInfo typeInfo);
    MetadataToken GetTokenFromTypeInfo(IMetadataTypeInfo typeInfo);
    MetadataToken[] GetMethodPresentations(IMetadataMethod method);
  }
}
