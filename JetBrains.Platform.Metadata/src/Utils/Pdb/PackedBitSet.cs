/*
 * Reads a word count and that many 32-bit words, then answers whether a given bit position is set.
 */
using JetBrains.Util.DataStructures;

namespace JetBrains.Metadata.Utils.Pdb
{
  public class PackedBitSet
  {
    private const int MaxDataItems = 1048576;

    private readonly ChunkList<uint> myData;
    private readonly int mySize;

    public PackedBitSet(IBinaryReader reader)
    {
      mySize = reader.ReadInt32();
      
      // The cap of 1048576 words rejects an oversized count before any storage is allocated.
      if (mySize > MaxDataItems)
        throw new PdbException("PackedBitSet is too large to read: "+ mySize);
      
      myData = new ChunkList<uint>(mySize);
      for (int i = 0; i < mySize; i++)
        myData[i] = reader.ReadUInt32();
    }

    public bool IsSet(int position)
    {
      // Bit n lives in word n / 32 at bit n % 32, so position 37 tests mask 0x20 in word 1.
      // Positions past the stored words give false.
      int dataIndex = position/32;
      if (dataIndex < 0 || dataIndex >= mySize)
        return false;

      uint bitmask = GetBitMask(position);
      return (myData[dataIndex] & bitmask) != 0;
    }

    private static uint GetBitMask(int position)
    {
      return 1U << position%32;
    }

    public bool IsEmpty()
    {
      return mySize == 0;
    }
  }
}
