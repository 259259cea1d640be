namespace JetBrains.Metadata.Utils.Pdb.CvStruct
{
  internal struct ThunkSym32
  {
    public uint Parent; // pointer to the parent
    public uint End; // pointer to this blocks end
    public uint Next; // pointer to next symbol
    public uint Off;
    public ushort Seg;
    public ushort Len; // length of thunk
    public byte Ord; // ordinal number of thunk
    public string Name; // length-prefixed name

    /// <summary>
    /// Reads fields in record order; Len here is only two bytes, unlike ProcSym32.
    /// </summary>
    public static ThunkSym32 ReadFromStream(IBinaryReader moduleStream)
    {
      ThunkSym32 result = new ThunkSym32();

      result.Parent = moduleStream.ReadUInt32();
      result.End = moduleStream.ReadUInt32();
      result.Next = moduleStream.ReadUInt32();
      result.Off = moduleStream.ReadUInt32();
      result.Seg = moduleStream.ReadUInt16();
      result.Len = moduleStream.ReadUInt16();
      result.Ord = moduleStream.ReadByte();
      result.Name = moduleStream.ReadCString();

      return result;
    }
  }
}
