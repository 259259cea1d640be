using System.Diagnostics;

namespace JetBrains.Metadata.Utils.PE
{
  /// <summary>
  /// Almost every header in PE format ends with DataDirectory structure.
  /// </summary>
  [DebuggerDisplay("RVA={myRva} Size={mySize}")]
  public sealed class DataDirectory
  {
    private readonly uint myRva;
    private readonly int mySize;

    /// <summary>
    /// Reads a 4-byte RVA and then a 4-byte size, eight bytes in total.
    /// </summary>
    public DataDirectory(IBinaryReader reader)
    {
      myRva = reader.ReadUInt32();
      // The size is read signed, so a stored value above int.MaxValue comes back negative.
      mySize = reader.ReadInt32();
    }

    public uint RVA
    {
      get { return myRva; }
    }

    public int Size
    {
      get { return mySize; }
    }
  }
}
