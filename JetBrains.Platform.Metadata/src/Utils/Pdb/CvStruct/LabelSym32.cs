/*
 * Reads a label symbol record: a 32-bit offset, a 16-bit segment, one flags byte and a C string
 * name, consumed in that order.
 */
namespace JetBrains.Metadata.Utils.Pdb.CvStruct
{
  internal struct LabelSym32
  {
    internal uint Off;
    internal ushort Seg;
    internal byte Flags;
    internal string Name;

    public static LabelSym32 ReadFromStream(IBinaryReader moduleStream)
    {
      return new LabelSym32
                {
                  Off = moduleStream.ReadUInt32(),
                  Seg = moduleStream.ReadUInt16(),
                  Flags = moduleStream.ReadByte(),
                  Name = moduleStream.ReadCString()
                };
    }
  }
}
