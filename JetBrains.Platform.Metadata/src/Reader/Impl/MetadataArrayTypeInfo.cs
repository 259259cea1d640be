/*
 * Wraps an array type where type information is expected; it holds only that array type and hands
 * it back unchanged.
 */
using JetBrains.Metadata.Reader.API;

namespace JetBrains.Metadata.Reader.Impl
{
  /// <summary>
  /// Type information of an array type.
  /// </summary>
  internal class MetadataArrayTypeInfo : IMetadataArrayTypeInfo
  {
    private readonly IMetadataArrayType myArrayType;

    public MetadataArrayTypeInfo(IMetadataArrayType arrayType)
    {
      myArrayType = arrayType;
    }

    public IMetadataArrayType ArrayType
    {
      get { return myArrayType; }
    }
  }
}
