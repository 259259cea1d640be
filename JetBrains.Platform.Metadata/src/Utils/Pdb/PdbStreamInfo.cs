/*
 * Reads a 32-bit size and discards the following 32-bit value, consuming eight bytes.
 */
using System.IO;

namespace JetBrains.Metadata.Utils.Pdb
{
  public struct PdbStreamInfo
  {
    private readonly uint mySize;

    public PdbStreamInfo(BinaryReader reader)
    {
      mySize = reader.ReadUInt32();
      reader.ReadUInt32();
    }

    public uint Size
    {
      get { return mySize; }
    }
  }
}
