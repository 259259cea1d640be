/*
 * Reads a 32-bit block symbol record: four 32-bit fields, a 16-bit segment and a C string name.
 * Initializer assignments run in textual order, so they fix the read order.
 */
namespace JetBrains.Metadata.Utils.Pdb.CvStruct
{
  internal struct BlockSym32
  {
    public uint Parent;
    public uint End;
    public uint Len;
    public uint Off;
    public ushort Seg;
    public string Name;

    public static BlockSym32 ReadFromStream(IBinaryReader moduleStream)
    {
      return new BlockSym32
                {
                  Parent = moduleStream.ReadUInt32(),
                  End = moduleStream.ReadUInt32(),
                  Len = moduleStream.ReadUInt32(),
                  Off = moduleStream.ReadUInt32(),
                  Seg = moduleStream.ReadUInt16(),
                  Name = moduleStream.ReadCString()
                };
    }
  }
}
