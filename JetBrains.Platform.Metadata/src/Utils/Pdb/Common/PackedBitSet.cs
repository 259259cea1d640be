/*
 * Holds a bit set read from a binary reader as a word count followed by that many 32-bit words,
 * and answers per-bit queries against those words.
 */
using JetBrains.Util.DataStructures;

namespace JetBrains.Metadata.Utils.Pdb.Common
{
  public class PackedBitSet
  {
    /// <summary>
    /// Word counts above this bound throw PdbException before any storage is allocated.
    /// </summary>
    private const int MaxDataItems = 0x100000;

    private readonly ChunkList<uint> myData;
    private readonly int mySize;

    public PackedBitSet(IBinaryReader reader)
    {
      mySize = reader.ReadInt32();
      if (mySize > MaxDataItems)
        throw new PdbException("PackedBitSet is too large to read: " + mySize);

      myData = new ChunkList<uint>(mySize);
      for (int i = 0; i < mySize; i++)
      {
        myData[i] = reader.ReadUInt32();
      }
    }

    /// <summary>
    /// Position p lives in word p/32 under mask 1 &lt;&lt; (p%32). For example, position 37 tests
    /// bit 5 (0x20) of word 1, and a word index past the stored count returns false.
    /// </summary>
    public bool IsSet(int position)
    {
      int index = position/32;

      if (index < 0 || index >= mySize)
        return false;

      return (myData[index] & GetBitMask(position)) != 0;
    }

    private static uint GetBitMask(int position)
    {
      return (uint) (1 << (position%32));
    }

    public bool IsEmpty()
    {
      return mySize == 0;
    }
  }
}
