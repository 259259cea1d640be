namespace JetBrains.Metadata.Utils.Pdb.CvStruct
{
  internal struct ProcSym32
  {
    internal uint Parent;	// pointer to the parent
    internal uint End;	// pointer to this blocks end
    internal uint Next;	// pointer to next symbol
    internal uint Len;	// Proc length
    internal uint DbgStart;	// Debug start offset
    internal uint DbgEnd;	// Debug end offset
    internal uint Typind;	// Type index
    internal uint Off;
    internal ushort Seg;
    internal byte Flags;		// Proc flags
    internal string Name;	// Length-prefixed name

    /// <summary>
    /// Field order follows the record layout on disk; reordering these reads shifts every later
    /// field.
    /// </summary>
    public static ProcSym32 ReadFromStream(IBinaryReader moduleStream)
    {
      ProcSym32 result = new ProcSym32();

      result.Parent = moduleStream.ReadUInt32();
      result.End = moduleStream.ReadUInt32();
      result.Next = moduleStream.ReadUInt32();
      result.Len = moduleStream.ReadUInt32();
      result.DbgStart = moduleStream.ReadUInt32();
      result.DbgEnd = moduleStream.ReadUInt32();
      result.Typind = moduleStream.ReadUInt32();
      result.Off = moduleStream.ReadUInt32();
      result.Seg = moduleStream.ReadUInt16();
      result.Flags = moduleStream.ReadByte();
      // Name is read as a zero-terminated string.
      result.Name = moduleStream.ReadCString();

      return result;
    }
  }
}
