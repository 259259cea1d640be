/*
 * Decodes a field signature into a type by skipping its leading byte and passing the rest to
 * TypeBlobDecoder with the caller's builder.
 */
using JetBrains.Metadata.Utils;

namespace JetBrains.Metadata.Reader.Impl
{
  public class FieldSignatureBlobDecoder
  {
    public static TFieldType DecodeFieldSig<TFieldType, TMethodSig>(IBlob signature, ITypeBuilder<TFieldType, TMethodSig> builder)
    {
      var blob = signature.CreateReader();
      blob.ReadByte();
      return TypeBlobDecoder.DecodeType(blob, builder);
    }
  }
}
