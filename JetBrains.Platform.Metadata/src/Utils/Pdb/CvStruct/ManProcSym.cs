/*
 * Reads a managed procedure symbol record in stream order: six 32-bit fields, a 32-bit value
 * wrapped as a MetadataToken, a 32-bit offset, a 16-bit segment, a one-byte Flags, a 16-bit RetReg
 * and a C string name. ManagedFunctionListVisitor wraps each record read here in a PdbFunction, so
 * changing the layout affects every function collected from a module.
 */
using JetBrains.Metadata.Access;

namespace JetBrains.Metadata.Utils.Pdb.CvStruct
{
  internal struct ManProcSym
  {
    public uint Parent;
    public uint End;
    public uint Next;
    public uint Len;
    public uint DbgStart;
    public uint DbgEnd;
    public MetadataToken Token;
    public uint Off;
    public ushort Seg;
    public byte Flags;
    public ushort RetReg;
    public string Name;

    public static ManProcSym ReadFromStream(IBinaryReader moduleStream)
    {
      return new ManProcSym
               {
                 Parent = moduleStream.ReadUInt32(),
                 End = moduleStream.ReadUInt32(),
                 Next = moduleStream.ReadUInt32(),
                 Len = moduleStream.ReadUInt32(),
                 DbgStart = moduleStream.ReadUInt32(),
                 DbgEnd = moduleStream.ReadUInt32(),
                 Token = new MetadataToken(moduleStream.ReadUInt32()),
                 Off = moduleStream.ReadUInt32(),
                 Seg = moduleStream.ReadUInt16(),
                 Flags = moduleStream.ReadUInt8(),
                 RetReg = moduleStream.ReadUInt16(),
                 Name = moduleStream.ReadCString()
               };
    }
  }
}
