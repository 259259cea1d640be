namespace JetBrains.Metadata.Reader.API
{
  /// <summary>
  /// The type information of an array type, which has no TypeDef row of its own.
  /// </summary>
  public interface IMetadataArrayTypeInfo
  {
    IMetadataArrayType ArrayType { get; }
  }
}
