/*
 * Reads the twelve-byte header of a lines subsection: a 32-bit offset, a 16-bit section, 16-bit
 * flags and a 32-bit Cod value.
 */
namespace JetBrains.Metadata.Utils.Pdb.CvStruct
{
  internal struct CV_LineSection
  {
    public uint Off;
    public ushort Sec;
    public ushort Flags;
    public uint Cod;

    public static CV_LineSection ReadFromStream(IBinaryReader moduleStream)
    {
      return new CV_LineSection
               { Off = moduleStream.ReadUInt32(), Sec = moduleStream.ReadUInt16(), Flags = moduleStream.ReadUInt16(), Cod = moduleStream.ReadUInt32() };
    }
  }
}
