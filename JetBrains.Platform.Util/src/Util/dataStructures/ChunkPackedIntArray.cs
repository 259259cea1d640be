/*
 * A fixed-length array of values that are valueBits wide, each read and written as a uint array,
 * split across UncheckedPackedIntArray chunks. Every chunk except the last holds
 * myStandardChunkLength items. Each accessor turns the index into a chunk and an offset and passes
 * myValueBits along with it. To widen values, IncreaseValueBits copies the contents into a new
 * instance.
 */
using System;

namespace JetBrains.Util.DataStructures
{
  public class ChunkPackedIntArray
  {
    private const int MAX_CHUNK_SIZE = 1024 * 64;

    private readonly int myLength;
    private readonly int myValueBits;
    private readonly int myStandardChunkLength;
    private readonly UncheckedPackedIntArray[] myChunks;

    public ChunkPackedIntArray(int length, int valueBits)
    {
      if (length <= 0)
        throw new ArgumentOutOfRangeException();
      if (valueBits <= 0)
        throw new ArgumentOutOfRangeException();

      myLength = length;
      myValueBits = valueBits;
      // Wider values mean fewer items per chunk; valueBits 16 gives 524256 / 16 = 32766 items.
      myStandardChunkLength = 524256 / valueBits;

      var nChunks = (length - 1) / myStandardChunkLength + 1;
      // Length 70000 with 32766 items per chunk gives 3 chunks, the last holding 70000 - 65532 =
      // 4468 items.
      var itemsInLastChunk = myLength - myStandardChunkLength * (nChunks - 1);

      try
      {
        myChunks = new UncheckedPackedIntArray[nChunks];

        for (var i = 0; i < nChunks; i++)
        {
          var lenChunk = i < (nChunks - 1) ? myStandardChunkLength : itemsInLastChunk;
          myChunks[i] = new UncheckedPackedIntArray(lenChunk, valueBits);
        }
      } catch (OutOfMemoryException _)
      {
        // On OutOfMemoryException, logs the sizes and GC total memory and leaves the instance with
        // no chunks.
        var totalMem = GC.GetTotalMemory(false);
        Logger.LogError("OutOfMemory thrown when creating ChunkPackedIntArray({0}, {1}), totalMem = {2}", length, valueBits,
          totalMem);
        myChunks = EmptyArray<UncheckedPackedIntArray>.Instance;
      }
    }

    public uint[] this[int index]
    {
      get
      {
        if (index >= myLength)
          throw new ArgumentOutOfRangeException();

        var chunkIndex = index / myStandardChunkLength;
        var elementIndex = index - chunkIndex * myStandardChunkLength;

        var chunk = myChunks[chunkIndex];
        return chunk[elementIndex, myValueBits];
      }
      set
      {
        if (index >= myLength)
          throw new ArgumentOutOfRangeException();

        var chunkIndex = index / myStandardChunkLength;
        var elementIndex = index - chunkIndex * myStandardChunkLength;

        var chunk = myChunks[chunkIndex];
        chunk[elementIndex, myValueBits] = value;
      }
    }

    public uint GetItem(int index, int iSubIndex)
    {
      if (index >= myLength)
        throw new ArgumentOutOfRangeException();

      var chunkIndex = index / myStandardChunkLength;
      var elementIndex = index - chunkIndex * myStandardChunkLength;

      var chunk = myChunks[chunkIndex];
      return chunk.GetItem(elementIndex, myValueBits, iSubIndex);
    }

    public int Length
    {
      get { return myLength; }
    }

    public int ValueBits
    {
      get { return myValueBits; }
    }

    public int ValueInts
    {
      get { return UncheckedPackedIntArray.ValueInts(myValueBits); }
    }

    /// <summary>
    /// Builds a new array of the same length with a strictly larger bit width and copies every item
    /// into it; the old array is not changed. When the wider width needs more ints, each item is
    /// copied into a longer new array, so the added high ints stay zero.
    /// </summary>
    public static ChunkPackedIntArray IncreaseValueBits(ChunkPackedIntArray oldArray, int newValueBits)
    {
      if (newValueBits <= oldArray.ValueBits)
        throw new ArgumentException();

      var length = oldArray.Length;
      var newArray = new ChunkPackedIntArray(length, newValueBits);

      var newValueInts = UncheckedPackedIntArray.ValueInts(newValueBits);
      var oldValueInts = UncheckedPackedIntArray.ValueInts(oldArray.myValueBits);
      for (var j = 0; j < length; j++)
      {
        var oldArrayItem = oldArray[j];
        uint[] newArrayItem;
        if (newValueInts == oldValueInts)
        {
          // The int count is unchanged, so the array read from the old instance is stored as it
          // is.
          newArrayItem = oldArrayItem;
        }
        else
        {
          newArrayItem = new uint[newValueInts];
          Array.Copy(oldArrayItem, newArrayItem, oldArrayItem.Length);
        }
        newArray[j] = newArrayItem;
      }

      return newArray;
    }

    public void Clear()
    {
      foreach (var chunk in myChunks)
        chunk.Clear();
    }
  }
}
