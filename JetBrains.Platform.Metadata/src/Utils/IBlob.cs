namespace JetBrains.Metadata.Utils
{
  /// <summary>
  /// Read-only bytes read at absolute offsets; little-endian.
  /// </summary>
  public interface IBlob
  {
    int Length { get; }
    IBlob Clone();
    IBinaryReader CreateReader(int position);
    IBlob Slice(int position, int length);

    byte ReadByte(int offset);
    ushort ReadUInt16(int offset);
    uint ReadUInt32(int offset);
    ulong ReadUInt64(int offset);
    void Read(int sourceOffset, byte[] buffer, int bufferOffset, int count);
    string ReadStringUtf8(int offset, out int bytesLen);
    uint ReadCompressedInteger(int offset, out int size);
    string ReadUtf8Constant(int offset, out int len);
  }

  public static class BlobReaderEx
  {
    /// <summary>A reader from the start of the blob.</summary>
    public static IBinaryReader CreateReader(this IBlob blob)
    {
      return blob.CreateReader(0);
    }
  }
}
