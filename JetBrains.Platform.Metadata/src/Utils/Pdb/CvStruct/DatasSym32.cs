/*
 * Reads a data symbol record: a 32-bit Typind, a 32-bit offset, a 16-bit segment and a C string
 * name, in that order, which leaves the reader after the name.
 */
namespace JetBrains.Metadata.Utils.Pdb.CvStruct
{
  internal struct DatasSym32
  {
    internal uint Typind;
    internal uint Off;
    internal ushort Seg;
    internal string Name;

    public static DatasSym32 ReadFromStream(IBinaryReader moduleStream)
    {
      return new DatasSym32
                {
                  Typind = moduleStream.ReadUInt32(),
                  Off = moduleStream.ReadUInt32(),
                  Seg = moduleStream.ReadUInt16(),
                  Name = moduleStream.ReadCString()
                };
    }
  }
}
