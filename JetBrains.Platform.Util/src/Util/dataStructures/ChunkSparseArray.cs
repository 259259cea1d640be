/*
 * Fixed-length array that allocates its storage in 256-element chunks, each only when an element
 * in that chunk is first written. Reading from a chunk that was never allocated returns
 * default(T).
 */
using System;
using System.Diagnostics.Contracts;
using JetBrains.Annotations;

namespace JetBrains.Util.DataStructures
{
  public class ChunkSparseArray<T>
  {
    private const int myChunkSize = 256;

    private readonly int myCount;

    private readonly T[][] myChunks;

    private readonly int myLastChunkSize;

    public ChunkSparseArray(int initialSize)
    {
      if (initialSize <= 0)
        throw new ArgumentOutOfRangeException();

      myCount = initialSize;
      // Ceiling division. For example, 600 elements give (599/256)+1 = 3 chunks, and the last
      // chunk holds 600 - 512 = 88 elements.
      int length = (initialSize - 1)/myChunkSize + 1;
      myLastChunkSize = myCount - (myChunkSize)*(length - 1);
      myChunks = new T[length][];
    }

    public T this[int index]
    {
      get
      {
        if (index >= myCount)
          throw new ArgumentOutOfRangeException("index", string.Format("Index={0}, Length={1}", index, myCount));

        int chunkIndex = index/ myChunkSize;
        var chunk = myChunks[chunkIndex];
        return chunk == null ? default(T) : chunk[index - chunkIndex * myChunkSize];
      }

      set
      {
        if (index >= myCount)
          throw new ArgumentOutOfRangeException("index", string.Format("Index={0}, Length={1}", index, myCount));

        int chunkIndex = index / myChunkSize;
        var chunk = myChunks[chunkIndex];
        if (chunk == null)
          myChunks[chunkIndex] = chunk = new T[chunkIndex == myChunks.Length - 1 ? myLastChunkSize : myChunkSize];

        chunk[index - chunkIndex * myChunkSize] = value;
      }
    }
  }
}
