/*
 * Reads a four-byte column entry made of a 16-bit start offset followed by a 16-bit end offset.
 */
namespace JetBrains.Metadata.Utils.Pdb.CvStruct
{
  internal struct CV_Column
  {
    public ushort OffColumnStart;
    public ushort OffColumnEnd;

    public static CV_Column ReadFromStream(IBinaryReader moduleStream)
    {
      return new CV_Column { OffColumnStart = moduleStream.ReadUInt16(), OffColumnEnd = moduleStream.ReadUInt16() };
    }
  }
}
