/*
 * Reads the twelve-byte header before one file's line entries: an index, an entry count and a
 * Linsiz value, each 32 bits.
 */
namespace JetBrains.Metadata.Utils.Pdb.CvStruct
{
  internal struct CV_SourceFile
  {
    public uint Index;
    public uint Count;
    public uint Linsiz;

    public static CV_SourceFile ReadFromStream(IBinaryReader moduleStream)
    {
      return new CV_SourceFile { Index = moduleStream.ReadUInt32(), Count = moduleStream.ReadUInt32(), Linsiz = moduleStream.ReadUInt32() };
    }
  }
}
