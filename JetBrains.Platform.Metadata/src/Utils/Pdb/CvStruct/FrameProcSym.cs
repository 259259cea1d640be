/*
 * Reads a frame procedure record with no name: five 32-bit fields, a 16-bit section value and a
 * final 32-bit Flags, 26 bytes in all. The initializer order is the stream layout, so the
 * assignments must not be reordered.
 */
namespace JetBrains.Metadata.Utils.Pdb.CvStruct
{
  internal struct FrameProcSym
  {
    public uint CbFrame;
    public uint CbPad;
    public uint OffPad;
    public uint CbSaveRegs;
    public uint OffExHdlr;
    public ushort SecExHdlr;
    public uint Flags;

    public static FrameProcSym ReadFromStream(IBinaryReader moduleStream)
    {
      return new FrameProcSym
               {
                 CbFrame = moduleStream.ReadUInt32(),
                 CbPad = moduleStream.ReadUInt32(),
                 OffPad = moduleStream.ReadUInt32(),
                 CbSaveRegs = moduleStream.ReadUInt32(),
                 OffExHdlr = moduleStream.ReadUInt32(),
                 SecExHdlr = moduleStream.ReadUInt16(),
                 Flags = moduleStream.ReadUInt32()
               };
    }
  }
}
