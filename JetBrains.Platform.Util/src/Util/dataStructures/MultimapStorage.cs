using System;

namespace JetBrains.Util.dataStructures
{
  using Fib = FibFinder;

  internal class MultimapStorage<TValue>
  {
    private readonly int myChunkOffset; // 1 << myChunkOffset = ChunkSize, Eg 8b style
    private readonly int myChunkMask;
    private int myChunkCount;
    private TValue[][] myChunks;

    private int ChunkSize
    {
      get { return myChunkMask + 1; }
    }

    internal MultimapStorage(int chunkSizeLog2 = 9, int initialChunkNumber = 1)
    {
      myChunkOffset = chunkSizeLog2;
      myChunkMask = (1 << chunkSizeLog2) - 1;

      // Rounds the initial count up to whole chunks. Example: size 512, one initial element gives
      // 1 chunk.
      int len = (initialChunkNumber + ChunkSize - 1) >> myChunkOffset; // for indexing,  >> nbits = / size
      myChunks = new TValue[len][];
      myChunkCount = 0;
    }

    internal TValue this[int index]
    {
      get
      {
        // Note: mind indexerOut of range
        return myChunks[index >> myChunkOffset][index & myChunkMask];
      }
      set
      {
        EnsureCapacity(index);
        SetInternal(index, value);
      }
    }

    internal void SetInternal(int index, TValue value)
    {
      // BEWARE: don't use it if you aren't Multimap
      myChunks[index >> myChunkOffset][index & myChunkMask] = value;
    }

    private void EnsureCapacity(int index)
    {
      if (index < myChunkCount * ChunkSize)
        return;

      // Chunks needed to cover index. Example: chunk 512, index 600 gives 2.
      int chunkCount = (index + ChunkSize) >> myChunkOffset;
      if (index >= (myChunks.Length * ChunkSize))
      {
        // The array of chunk references grows to a Fibonacci length; chunk contents are shared,
        // not copied.
        int newLenBuckets = Fib.NextFib(chunkCount);
        var newBuckets = new TValue[newLenBuckets][];
        Array.Copy(myChunks, newBuckets, myChunkCount);
        myChunks = newBuckets;
      }
      // Chunks are allocated only up to the needed count, so capacity in the reference array can
      // stay unfilled.
      while (myChunkCount < chunkCount)
        myChunks[myChunkCount++] = new TValue[ChunkSize];
    }

    internal void CompactToNewCount(int newCount)
    {
      int newHeadChunksCount = (newCount + ChunkSize - 1) >> myChunkOffset;
      // Chunks past the new count are released for collection.
      for (int i = newHeadChunksCount; i < myChunkCount; ++i)
        myChunks[i] = null;

      if (newHeadChunksCount > 0 && (newCount & myChunkMask) != 0)
      {
        // Clears the tail of the last kept chunk so stale values are not referenced. When newCount
        // is a chunk multiple, the last kept chunk is full and nothing is cleared.
        for (int i = newCount & myChunkMask; i <= myChunkMask; ++i)
          myChunks[newHeadChunksCount - 1][i] = default(TValue);
      }
      myChunkCount = newHeadChunksCount;
    }
  }
}
