/*
 * Reads a six-byte file checksum header: a 32-bit Name value followed by one-byte length and type
 * fields.
 */
namespace JetBrains.Metadata.Utils.Pdb.CvStruct
{
  internal struct CV_FileCheckSum
  {
    public int Name;
    public byte Len;
    public byte Type;

    public static CV_FileCheckSum ReadFromStream(IBinaryReader moduleStream)
    {
      return new CV_FileCheckSum { Name = moduleStream.ReadInt32(), Len = moduleStream.ReadUInt8(), Type = moduleStream.ReadUInt8() };
    }
  }
}
