/*
 * Describes one key's run of values in the multimap storage with two ints: the start index, and a
 * packed length whose low 26 bits hold the value count and top 6 bits an index into
 * FibFinder.FibSeq giving the reserved capacity, with 0 meaning exact fit. A zero length marks a
 * table slot with no run: index 0 means free and index -1 removed, so a default instance is free.
 * Mutators return changed copies; only TrimCapacity changes the instance itself.
 */
namespace JetBrains.Util.dataStructures
{
  using Fib = FibFinder;

  internal struct ValueRefEntry
  {
    private const int RemovedMarkerIndex = -1;

    private const int ExactFitCapacity = 0;
    private const int SizeNBits = 26;
    private const int SizeMask = (1 << SizeNBits) - 1;
    private const int CapacityNBits = 6; // 6 most significant bits for the capacity
    private const int CapacityOffset = sizeof (int) * 8 - CapacityNBits; // =26

    /// <summary>
    /// Only the top six bits of this mask survive the shift by CapacityOffset, so the result is the
    /// Fibonacci index alone.
    /// </summary>
    private const int CapacityMask = -SizeMask;

    #region Members

    private int myIndex;
    private int myLen;

    private static ValueRefEntry CreateMarker(int index)
    {
      return new ValueRefEntry()
             {
                 myIndex = index,
                 myLen = 0
             };
    }

    public static readonly ValueRefEntry FreeMarker = new ValueRefEntry();
    public static readonly ValueRefEntry RemovedMarker = CreateMarker(RemovedMarkerIndex);

    #endregion

    internal ValueRefEntry(CapacityPolicy capacityPolicy, int index, int size = 1)
    {
      this.myIndex = index;
      this.myLen = size;
      // For size 5 the smallest Fibonacci number not below 5 is FibSeq[4] = 5, so index 4 is
      // stored above the count; other policies leave index 0, exact fit.
      if (capacityPolicy == CapacityPolicy.FibGrow)
        SetFibCapacity(myLen);
    }

    internal SlotState State
    {
      get
      {
        if (myLen == 0)
          return myIndex == 0 ? SlotState.Free : SlotState.Removed;

        return SlotState.Occupied;
      }
    }

    internal int Index
    {
      get { return myIndex; }
    }

    internal int Capacity
    {
      get
      {
        int capacity = (myLen & CapacityMask) >> CapacityOffset;
        // Exact fit reserves no spare room, so capacity equals the count.
        return capacity == default(int) ? Count : Fib.FibSeq[capacity];
      }
    }

    internal bool IsExactFit
    {
      get { return ((myLen & CapacityMask) >> CapacityOffset == 0); }
    }

    internal int Count
    {
      get { return myLen & SizeMask; }
    }

    internal bool IsFull
    {
      // An exact-fit entry is always full, since its capacity is its count.
      get { return Count >= Capacity; }
    }

    #region Mutate

    internal ValueRefEntry WithIndex(int newIndex)
    {
      var res = this;
      res.myIndex = newIndex;
      return res;
    }

    internal ValueRefEntry WithCount(int newCount)
    {
      // Shrinking keeps the reserved capacity; only growing may raise it.
      if (newCount < Count)
        return WithReducedCount(Count - newCount);

      var res = this;
      res.myLen += (newCount - res.Count);
      res.IncreaseCapacityConditionally();
      return res;
    }

    internal ValueRefEntry WithReducedCount(int reduceCount)
    {
      var res = this;
      res.myLen -= reduceCount;
      return res;
    }

    internal ValueRefEntry WithAdvancedCount()
    {
      var res = this;
      ++res.myLen;
      // Past capacity the Fibonacci index steps up by one: count 5 at capacity 5 (index 4) becomes
      // count 6 at capacity 8 (index 5); an exact-fit entry never enters here.
      if (res.Count > res.Capacity)
        res.myLen += 1 << CapacityOffset;
      return res;
    }

    private void IncreaseCapacityConditionally()
    {
      int size = Count;
      if (size <= Capacity)
        return;

      SetFibCapacity(size);
    }

    private void SetFibCapacity(int cnt)
    {
      var fibindex = Fib.NextFibIndex(cnt);
      // Rebuilds the packed length from the count and the new index, replacing the old capacity
      // bits.
      myLen = cnt | (fibindex << CapacityOffset);
    }

    /// <summary>
    /// use it to get a minimal storage memory usage
    /// </summary>
    public void TrimCapacity()
    {
      // Changes this instance, so a call on a copy leaves the original unchanged; an entry with
      // count 6 and capacity 21 drops to capacity 8.
      if (IsExactFit) return;

      int size = Count;
      SetFibCapacity(size);
    }

    #endregion
  }
}
