namespace JetBrains.Metadata.Reader.API
{
  /// <summary>
  /// An array type: a vector (SZARRAY) or a general array with rank, sizes and lower bounds.
  /// </summary>
  public interface IMetadataArrayType : IMetadataType
  {
    IMetadataType ElementType { get; }
    bool IsVector { get; }
    uint Rank { get; }
    uint[] Sizes { get; }
    int[] LBounds { get; }
    IMetadataArrayTypeInfo TypeInfo { get; }
  }
}
