/*
 * Reads an eight-byte line entry, a 32-bit offset and a packed flags word, and unpacks the flags
 * on demand.
 */
namespace JetBrains.Metadata.Utils.Pdb.CvStruct
{
  internal struct CV_Line
  {
    public uint Offset;
    public uint Flags;

    public uint LineBegin
    {
      get
      {
        return Flags & 0xFFFFFF;
      }
    }

    public uint Delta
    {
      get
      {
        // Bits 24 to 30 hold the span, and the mask excludes the statement bit; the same flags
        // give 3, so LineEnd is 19.
        return (Flags & 0x7F000000) >> 24;
      }
    }

    public uint LineEnd
    {
      get
      {
        return LineBegin + Delta;
      }
    }

    /// <summary>
    /// The top bit set means the entry is a statement.
    /// </summary>
    public bool Statement
    {
      get
      {
        return (Flags & 0x80000000) != 0;
      }
    }

    public static CV_Line ReadFromStream(IBinaryReader moduleStream)
    {
      return new CV_Line{ Offset = moduleStream.ReadUInt32(), Flags = moduleStream.ReadUInt32() };
    }
  }
}
