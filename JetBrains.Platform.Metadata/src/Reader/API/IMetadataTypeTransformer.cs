namespace JetBrains.Metadata.Reader.API
{
  /// <summary>
  /// Maps a metadata type to another by its kind; see <see cref="IMetadataType.Transform"/>.
  /// </summary>
  public interface IMetadataTypeTransformer
  {
    IMetadataType TransformArrayType(IMetadataArrayType arrayType);
    IMetadataType TransformClassType(IMetadataClassType classType);
    IMetadataType TransformPointerType(IMetadataPointerType pointerType);
    IMetadataType TransformReferenceType(IMetadataReferenceType referenceType);
    IMetadataType TransformGenericArgumentReferenceType(IMetadataGenericArgumentReferenceType genericArgumentReferenceType);
    IMetadataType TransformFunctionPointerType(IMetadataFunctionPointerType functionPointerType);
  }
}
