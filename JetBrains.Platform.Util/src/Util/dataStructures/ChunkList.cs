/*
 * A growable list stored as an array of chunks instead of one contiguous array, so growth never
 * copies all items and no single allocation exceeds ChunkSize elements. Every chunk except the
 * last holds exactly myChunkSize slots, and an index maps to chunk index / myChunkSize at offset
 * index % myChunkSize. The last chunk starts small and doubles until it reaches the chunk size;
 * after that, whole new chunks are appended. myCount is the logical length, and slots past it may
 * still be allocated.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace JetBrains.Util.DataStructures
{
  public partial class ChunkList<T> : IList<T>
  {
    /// <summary>
    /// Every constructor overwrites this with the virtual ChunkSize, so a subclass can choose its
    /// own size. It must not change over the list's lifetime, because all index math divides by it.
    /// </summary>
    private readonly int myChunkSize = 4096;
    public const int InitialCapacity = 10;
    private int myCount;
    private T[][] myChunks;

    /// <summary>
    /// Struct enumerator used by foreach on ChunkList itself; it captures Count and the chunk size
    /// when created, so items added afterwards are not visited.
    /// </summary>
    public struct Enumerator : IEnumerator<T>
    {
      private int myIndex;
      private int myChunkIndex;
      private int myIndexInside;
      private T myCurrent;
      private readonly ChunkList<T> myChunkList;
      private readonly int myCount;
      private readonly int myChunkSize;
      private T[] myCurrentChunk;

      internal Enumerator(ChunkList<T> chunkList)
      {
        myCount = chunkList.Count;
        myChunkSize = chunkList.ChunkSize;
        myChunkList = chunkList;
        myChunkIndex = 0;
        myIndexInside = 0;
        myIndex = 0;
        myCurrent = default(T);
        if (myChunkList.myChunks.Length > 0)
          myCurrentChunk = myChunkList.myChunks[0];
        else
          myCurrentChunk = null;
      }

      public void Dispose()
      {
      }

      public bool MoveNext()
      {
        if (myIndex >= myCount)
          return false;

        myCurrent = myCurrentChunk[myIndexInside];

        myIndexInside++;
        myIndex++;

        // At the end of a chunk, moves on to the next one but fetches it only if items remain,
        // since a full last chunk has no successor in myChunks.
        if (myIndexInside >= myChunkSize)
        {
          myIndexInside = 0;
          myChunkIndex++;
          if (myIndex < myCount)
            myCurrentChunk = myChunkList.myChunks[myChunkIndex];
        }

        return true;
      }

      public void Reset()
      {
        myChunkIndex = 0;
        myIndexInside = 0;
        myIndex = 0;
        myCurrent = default(T);
        if (myChunkList.myChunks.Length > 0)
          myCurrentChunk = myChunkList.myChunks[0];
        else
          myCurrentChunk = null;
      }

      public T Current
      {
        get { return myCurrent; }
      }

      object IEnumerator.Current
      {
        get { return myCurrent; }
      }
    }

    public ChunkList(IEnumerable<T> items) : this()
    {
      foreach (var item in items)
        Add(item);
    }

    public ChunkList()
    {
      myChunkSize = ChunkSize;
      Clear();
    }

    public ChunkList(int initialSize)
    {
      if (initialSize < 0) throw new ArgumentOutOfRangeException();
      myChunkSize = ChunkSize;
      myCount = initialSize;
      if (initialSize == 0)
      {
        myChunks = EmptyArray<T[]>.Instance;
        return;
      }
      // For example, initialSize 10000 with chunk size 4096 gives 3 chunks, the last holding 10000
      // - 8192 = 1808 slots; every item starts as default(T).
      int nChunks = (initialSize - 1) / myChunkSize + 1;
      int itemsInLastChunk = (myCount - myChunkSize * (nChunks - 1));
      try
      {
        myChunks = new T[nChunks][];
        for (int i = 0; i < nChunks; i++)
        {
          int l = i < (nChunks - 1) ? myChunkSize : itemsInLastChunk;
          myChunks[i] = new T[l];
        }
      } catch (OutOfMemoryException _)
      {
        // On OutOfMemoryException, reports the requested size and GC total memory through
        // Assertion.Fail and falls back to an empty chunk array.
        var totalMem = GC.GetTotalMemory(false);
        Assertion.Fail("OutOfMemory thrown when creating ChunkList({0}), totalMem = {1}", initialSize, totalMem);
        myChunks = new T[0][];
      }
    }

    public virtual int ChunkSize
    {
      get { return 1024 * 4; }
    }

    public T this[int index]
    {
      get
      {
        if (index >= myCount)
          throw new ArgumentOutOfRangeException("index", string.Format("Index={0}, Length={1}", index, myCount));
        // With chunk size 4096, index 5000 maps to chunk 1 at offset 904.
        int chunkIndex = index / myChunkSize;
        int elementIndex = index - chunkIndex * myChunkSize;
        return myChunks[chunkIndex][elementIndex];
      }
      set
      {
        if (index >= myCount)
          throw new ArgumentOutOfRangeException("index", string.Format("Index={0}, Length={1}", index, myCount));
        int chunkIndex = index / myChunkSize;
        int elementIndex = index - chunkIndex * myChunkSize;
        myChunks[chunkIndex][elementIndex] = value;
      }
    }

    /// <summary>
    /// Drops unused trailing chunks and shrinks the last chunk to exactly the items it holds; for
    /// example, 5000 items leave 2 chunks, the last resized to 904 slots. An empty list is left
    /// with no chunks.
    /// </summary>
    public void Compact()
    {
      if (Count == 0)
      {
        myChunks = EmptyArray<T[]>.Instance;
        return;
      }
      // Remove redundant items in the last chunk
      var nChunks = (myCount - 1) / myChunkSize + 1;
      if (myChunks.Length > nChunks) Array.Resize(ref myChunks, nChunks);
      var newLastArray = new T[myCount - myChunkSize * (myChunks.Length - 1)];

      Array.Copy(myChunks[myChunks.Length - 1], newLastArray, newLastArray.Length);

      myChunks[myChunks.Length - 1] = newLastArray;
    }

    public void Clear()
    {
      // Starts over with one small chunk of InitialCapacity slots; the old chunks are dropped, not
      // cleared.
      myCount = 0;
      myChunks = new T[1][];
      myChunks[0] = new T[InitialCapacity];
    }

    public int Add(T item)
    {
      // The count is raised before the item is stored, so the indexer's bound check accepts the
      // new last index.
      ProvideSpaceFor(myCount = myCount + 1);
      this[myCount - 1] = item;
      return myCount - 1;
    }

    void ICollection<T>.Add(T item)
    {
      Add(item);
    }

    public void CopyTo(int srcIndex, T[] dst, int dstIndex, int length)
    {
      // Copies in runs that never cross a chunk boundary: srcIndex 4000 and length 200 with chunk
      // size 4096 copy 96 items from chunk 0, then 104 from chunk 1 starting at offset 0.
      while (length > 0)
      {
        var chunk = myChunks[srcIndex / myChunkSize];
        var index = srcIndex % myChunkSize;

        var toCopy = Math.Min(length, myChunkSize - index);

        Array.Copy(chunk, index, dst, dstIndex, toCopy);

        srcIndex += toCopy;
        dstIndex += toCopy;
        length -= toCopy;
      }
    }

    private void ProvideSpaceFor(int nItems)
    {
      var numberOfChunks = (nItems - 1) / myChunkSize + 1;
      // Already having more chunks than needed returns at once, which relies on every chunk but
      // the last being full size.
      if (myChunks.Length > numberOfChunks) return;
      if (myChunks.Length == numberOfChunks)
      {
        // Resize last chunk
        var lastChunk = myChunks[myChunks.Length - 1];
        var lastChunkSize = lastChunk.Length;
        var usedSize = (myChunks.Length - 1) * myChunkSize + lastChunkSize;
        if (nItems <= usedSize) return;

        // Doubling from InitialCapacity gives 10, 20, 40, and so on up to 2560, then 4096 at the
        // cap; the 11th Add finds usedSize 10 and grows the last chunk to 20.
        var newLastChunkSize = Math.Min(lastChunkSize * 2, myChunkSize);
        var newLastChunk = new T[newLastChunkSize];
        Array.Copy(lastChunk, newLastChunk, lastChunkSize);
        myChunks[myChunks.Length - 1] = newLastChunk;
        return;
      }
      try
      {
        // New chunks are allocated at full size, and only the references to the existing chunks
        // are copied.
        var result = new T[numberOfChunks][];
        Array.Copy(myChunks, result, myChunks.Length);
        for (var i = myChunks.Length; i < result.Length; i++)
          result[i] = new T[myChunkSize];

        myChunks = result;
      } catch (OutOfMemoryException _)
      {
        Logger.LogError("OutOfMemory thrown when resizing ChunkList to {0} chunks", numberOfChunks);
      }
    }

    /// <summary>
    /// The comparer takes an item and returns a positive value when the target lies after it, a
    /// negative value when it lies before, and zero on a match, so the list must be sorted to agree
    /// with it. Returns the matching index, or the bitwise complement of the insertion point.
    /// </summary>
    public int BinarySearch(Func<T, int> comparer)
    {
      if (myCount == 0)
        return -1;
      var left = 0;
      var right = myCount - 1;
      while (left < right)
      {
        var middle = (right + left) / 2;
        var cmp = comparer(this[middle]);
        if (cmp > 0)
          left = middle + 1;
        else if (cmp < 0)
          right = middle - 1;
        else
          return middle;
      }
      var cmpOne = comparer(this[left]);
      if (cmpOne == 0)
        return left;
      // If the remaining item lies after the target, the insertion point is left; otherwise it is
      // left + 1, which ~left - 1 encodes because it equals ~(left + 1).
      return cmpOne < 0 ? ~left : ~left - 1;
    }

    public void Sort(Func<T, T, int> comparer)
    {
      if (Count > 1)
        QuickSort(0, Count - 1, comparer);
    }

    /// <summary>
    /// Hoare-style partition around the middle element. It recurses into the smaller part and loops
    /// on the larger one, so recursion depth stays logarithmic, and it orders a two-item range with
    /// a single comparison.
    /// </summary>
    private void QuickSort(int left, int right, Func<T, T, int> comparer)
    {
      if (right - left == 1)
      {
        if (comparer(this[left], this[right]) > 0) Swap(left, right);
        return;
      }
      do
      {
        var i = left;
        var j = right;
        var pivot = this[i + ((j - i) >> 1)];
        do
        {
          while (comparer(this[i], pivot) < 0) ++i;
          while (comparer(pivot, this[j]) < 0) --j;
          if (i > j) break;
          if (i < j) Swap(i, j);
          if (i < Count) ++i;
          if (j > 0) --j;
        } while (i <= j);
        if (j - left <= right - i)
        {
          if (left < j) QuickSort(left, j, comparer);
          left = i;
        }
        else
        {
          if (i < right) QuickSort(i, right, comparer);
          right = j;
        }
      } while (left < right);
    }

    private void Swap(int i, int j)
    {
      var t = this[i];
      this[i] = this[j];
      this[j] = t;
    }

    public Enumerator GetEnumerator()
    {
      return new Enumerator(this);
    }

    IEnumerator<T> IEnumerable<T>.GetEnumerator()
    {
      for (var i = 0; i < myCount; ++i)
        yield return this[i];
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      throw new InvalidOperationException();
    }

    public bool Contains(T item)
    {
      var equalityComparer = EqualityComparer<T>.Default;
      for (var i = 0; i < myCount; i++)
        if (equalityComparer.Equals(this[i], item)) return true;
      return false;
    }

    public void CopyTo(T[] array, int arrayIndex)
    {
      CopyTo(0, array, arrayIndex, myCount);
    }

    public bool Remove(T item)
    {
      var index = IndexOf(item);
      if (index < 0) return false;
      RemoveAt(index);
      return true;
    }

    public int Count
    {
      get { return myCount; }
    }

    public bool IsReadOnly
    {
      get { return false; }
    }

    /// <summary>
    /// Filters in place and keeps order: kept items move down, vacated slots are reset to
    /// default(T) so they release references, and the count shrinks while the chunks keep their
    /// size. toRemove.Contains runs once per item.
    /// </summary>
    public void RemoveRange(ICollection<T> toRemove)
    {
      int currentIdx = 0;
      for (var i = 0; i < myCount; i++)
        if (!toRemove.Contains(this[i])) this[currentIdx++] = this[i];
      for (var i = currentIdx; i < myCount; i++)
        this[i] = default(T);
      myCount = currentIdx;
    }

    public void Insert(int index, T item)
    {
      if (index < 0 || index > myCount) throw new IndexOutOfRangeException();
      // Grows by one default slot, then shifts items from index onward one step right; index equal
      // to Count appends.
      Add(default(T));
      for (var i = myCount - 1; i > index; i--)
        this[i] = this[i - 1];

      this[index] = item;
    }

    public void RemoveAt(int index)
    {
      if (index < 0 || index >= myCount) throw new IndexOutOfRangeException();
      var i = index;
      for (; i < myCount - 1; i++)
        this[i] = this[i + 1];
      // Clears the vacated last slot so that it holds no stale reference.
      this[i] = default(T);
      myCount = i;
    }

    public int Capacity
    {
      // Counts the full chunks plus the current length of the last one; a fresh list reports 10.
      get
      {
        if (myChunks.Length == 0) return 0;
        int lastCapacity = myChunks[myChunks.Length - 1].Length;
        return (myChunks.Length - 1) * myChunkSize + lastCapacity;
      }
    }
  }
}
