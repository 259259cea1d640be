namespace JetBrains.Metadata.Utils
{
  /// <summary>
  /// Little-endian sequential reader; every read advances <see cref="Position"/>.
  /// </summary>
  public interface IBinaryReader
  {
    int Position { get; set; }
    int Length { get; }

    /// <summary>A reader over the same data with its own position, starting where this one is.</summary>
    IBinaryReader Clone();

    char ReadChar();
    float ReadSingle();
    double ReadDouble();
    short ReadInt16();
    sbyte ReadSByte();
    byte ReadUInt8();
    byte ReadByte();
    ushort ReadUInt16();
    int ReadInt32();
    uint ReadUInt32();
    long ReadInt64();
    ulong ReadUInt64();
    /// <summary>Zero-terminated UTF-8 string.</summary>
    string ReadStringUtf8();
    string ReadStringUnicode(int length);
    void Read(byte[] buffer, int offset, int count);
    /// <summary>Compressed unsigned integer (ECMA-335 II.23.2).</summary>
    uint ReadCompressedInteger();
    /// <summary>Length-prefixed UTF-8 string of a blob (ECMA-335 II.23.3); null for the 0xFF prefix.</summary>
    string ReadUtf8Constant();
    void Skip(int bytes);
  }
}
