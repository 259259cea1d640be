/*
 * Reads one attributed slot symbol record: three 32-bit values, two 16-bit values and then a C
 * string name, in the initializer's order, which leaves the reader just past the name.
 */
namespace JetBrains.Metadata.Utils.Pdb.CvStruct
{
  internal struct AttrSlotSym
  {
    public uint SlotIndex;
    public uint Typind;
    public uint OffCod;
    public ushort SegCod;
    public ushort Flags;
    public string Name;

    public static AttrSlotSym ReadFromStream(IBinaryReader moduleStream)
    {
      return new AttrSlotSym
                {
                  SlotIndex = moduleStream.ReadUInt32(),
                  Typind = moduleStream.ReadUInt32(),
                  OffCod = moduleStream.ReadUInt32(),
                  SegCod = moduleStream.ReadUInt16(),
                  Flags = moduleStream.ReadUInt16(),
                  Name = moduleStream.ReadCString()
                };
    }
  }
}
