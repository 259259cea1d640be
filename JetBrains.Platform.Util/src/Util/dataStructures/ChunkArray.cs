/*
 * Stores Length elements in chunks of 4096, where every chunk but the last is full and the last
 * holds exactly the remainder. Allocate sets up this layout, and Resize and CreateCopy keep it.
 * GetLocation maps an index to a chunk and an offset, both for the indexer and for callers that
 * write through the returned chunk. Copies of the struct share chunk arrays, while CreateCopy
 * allocates new ones.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace JetBrains.Util.DataStructures
{
  /// <summary>
  /// Fully dynamic array backed by an array of arrays of constant size, so large arrays are allocated in chunks
  /// rather than as a single array. This allows for efficient enlarging of the array since no copying of elements
  /// is rquired.
  /// </summary>
  public struct ChunkArray<T> : IEnumerable<T>
  {
    private const int ChunkSize = 4096;

    #region Data members

    private T[][] myChunks;
    public int Length;

    #endregion

    #region Construction

    public ChunkArray(int length)
    {
      // A struct constructor must assign every field before calling an instance method, so the
      // value is zeroed before Allocate runs.
      this = new ChunkArray<T>();
      Allocate(length);
    }

    #endregion

    #region Basic operations

    public Location GetLocation(int index)
    {
      // inline of (int)Math.DivRem((double), (double), out)
      int chunk = index / ChunkSize;
      // For index 5000 this gives chunk 1, offset 904. An out-of-range index throws from the array
      // accesses rather than from a check here.
      int indexInChunk = index - chunk * ChunkSize;

      return new Location(myChunks[chunk], indexInChunk);
    }

    public ChunkArray<T> CreateCopy()
    {
      return CreateCopy(Length);
    }

    public ChunkArray<T> CreateCopy(int newLength)
    {
      ChunkArray<T> newArray = new ChunkArray<T>(newLength);
      // Copies the overlapping prefix one chunk at a time. Growing 5000 to 10000 copies 4096 and
      // then 904 elements, leaving the rest default.
      for (int i = 0; i < Math.Min(myChunks.Length, newArray.myChunks.Length); i++)
      {
        T[] chunk = myChunks[i];
        T[] newChunk = newArray.myChunks[i];
        Array.Copy(chunk, newChunk, Math.Min(chunk.Length, newChunk.Length));
        if (i == myChunks.Length - 1 || i == newArray.myChunks.Length - 1)
          break;
      }
      return newArray;
    }

    public void Resize(int newLength)
    {
      // inline of Math.DivRem((int), (int), out)

      int chunk = (newLength - 1) / ChunkSize;
      // Growing from 5000 to 10000 gives chunk 2 and offset 1807 for the new last element.
      int indexInChunk = newLength - 1 - chunk * ChunkSize;

      if (newLength < Length)
      {
        // shrink
        T[][] chunks = new T[chunk + 1][];
        int i = 0;
        for (; i < chunk; i++)
        {
          chunks[i] = myChunks[i];
        }
        // Trims the last kept chunk to exactly indexInChunk + 1 elements; a newLength of 0 leaves
        // one empty chunk.
        chunks[i] = new T[indexInChunk + 1];
        Array.Copy(myChunks[i], chunks[i], indexInChunk + 1);
        myChunks = chunks;
        Length = newLength;
        return;
      }

      // expand     
      if (chunk == (Length - 1) / ChunkSize)
      {
        // optimize for the case of expanding a single chunk only
        ExpandLastChunk(indexInChunk + 1);
        Length = newLength;
        return;
      }

      // first expand the last chunk
      ExpandLastChunk(ChunkSize);

      // The old last chunk was padded to full size above. Going from 5000 to 10000 keeps chunks 0
      // and 1 and adds a chunk 2 of 1808 elements.
      T[][] newChunks = new T[chunk + 1][];
      int k = 0;
      for (; k < myChunks.Length; k++)
      {
        newChunks[k] = myChunks[k];
      }
      // add new chunks for the rest
      for (; k < chunk; k++)
      {
        newChunks[k] = new T[ChunkSize];
      }
      newChunks[k] = new T[indexInChunk + 1];

      myChunks = newChunks;
      Length = newLength;
    }

    /// <summary>
    /// Size must be at least the current last-chunk length, or Array.Copy throws. A Location taken
    /// earlier still points at the replaced array.
    /// </summary>
    private void ExpandLastChunk(int size)
    {
      T[] newLastChunk = new T[size];
      T[] oldLastChunk = myChunks[myChunks.Length - 1];
      Array.Copy(oldLastChunk, 0, newLastChunk, 0, oldLastChunk.Length);
      myChunks[myChunks.Length - 1] = newLastChunk;
    }

    private void Allocate(int length)
    {
      Length = length;
      // For length 10000, chunkCount is 9999/4096 + 1 = 3 and the last chunk holds 10000 - 8192 =
      // 1808. Length 0 gives one empty chunk, because -1/4096 truncates to 0.
      int chunkCount = ((length - 1) / ChunkSize) + 1;
      int lastChunkLength = length - (ChunkSize * (chunkCount - 1));
      myChunks = new T[chunkCount][];
      int i = 0;
      for (; i < chunkCount - 1; i++)
      {
        myChunks[i] = new T[ChunkSize];
      }
      myChunks[i] = new T[lastChunkLength];
    }

    #endregion

    #region API

    public struct Location
    {
      /// <summary>
      /// Exposes the chunk itself, so callers can write through Array[Offset], since the indexer
      /// has no setter.
      /// </summary>
      public readonly T[] Array;
      public readonly int Offset;

      public Location(T[] array, int offset)
      {
        Array = array;
        Offset = offset;
      }

      public T Value
      {
        get { return Array[Offset]; }
      }
    }

    public T this[int index]
    {
      get
      {
        Location location = GetLocation(index);
        return location.Array[location.Offset];
      }
    }

    public void SetAll(T value)
    {
      for (int i = 0; i < myChunks.Length; i++)
      {
        T[] chunk = myChunks[i];
        for (int j = 0; j < chunk.Length; j++)
        {
          chunk[j] = value;
        }
      }
    }

    public void Clear()
    {
      for (int i = 0; i < myChunks.Length; i++)
      {
        var chunk = myChunks[i];
        System.Array.Clear(chunk, 0, chunk.Length);
      }
    }

    #endregion

    #region Enumeration

    /// <summary>
    /// Returning the struct lets foreach run without boxing; the interface versions below box it.
    /// The enumerator keeps the chunk table it was given.
    /// </summary>
    public Enumerator GetEnumerator()
    {
      return new Enumerator(myChunks);
    }


    public struct Enumerator : IEnumerator<T>
    {
      public Enumerator(T[][] chunks)
        : this()
      {
        myChunks = chunks;
        myIndexInChunk = -1;
        Index = -1;
      }

      public void Dispose()
      {
        myChunks = null;
      }

      /// <summary>
      /// When the offset reaches the end of a chunk, it moves to offset 0 of the next. With chunks
      /// of 4096 and 904, the 4097th call lands on chunk 1. It stops once the chunk index equals
      /// the chunk count, so a single empty chunk yields nothing.
      /// </summary>
      public bool MoveNext()
      {
        if (myChunks == null)
          return false;

        if (myChunkIndex == myChunks.Length)
          return false;

        if (myIndexInChunk == myChunks[myChunkIndex].Length - 1)
        {
          myChunkIndex++;
          myIndexInChunk = 0;
          Index++;
          return myChunkIndex != myChunks.Length;
        }

        myIndexInChunk++;
        Index++;
        return true;
      }

      public void Reset()
      {
        myChunkIndex = 0;
        myIndexInChunk = -1;
        Index = -1;
      }

      public T Current
      {
        get
        {
          if (myIndexInChunk < 0)
            throw new InvalidOperationException("Enumeration has not been started or already finished");
          return myChunks[myChunkIndex][myIndexInChunk];
        }
      }

      object IEnumerator.Current
      {
        get { return Current; }
      }

      private T[][] myChunks;
      private int myChunkIndex;
      private int myIndexInChunk;
      public int Index;
    }

    #region IEnumerable<T> Members

    IEnumerator<T> IEnumerable<T>.GetEnumerator()
    {
      return GetEnumerator();
    }

    #endregion

    #region IEnumerable Members

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }

    #endregion

    #endregion
  }
}
