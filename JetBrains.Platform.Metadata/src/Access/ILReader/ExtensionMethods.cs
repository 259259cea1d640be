/*
 * GetRID keeps the low 24 bits of a raw token, so 0x06000012 gives 0x12.
 */
namespace JetBrains.Metadata.Access.ILReader
{
  public static class ExtensionMethods
  {
    internal static MetadataToken ToMetadataToken(this uint value)
    {
      return new MetadataToken(value);
    }

    internal static uint GetRID(this uint value)
    {
      return value & 0xFFFFFF;
    }
  }
}
