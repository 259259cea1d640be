/*
 * Stores ints in an open-addressing table whose size is a prime, probing by a fixed stride; one
 * value, the marker, means an empty slot and so is never stored, yet the set treats it as always
 * present: Contains and Remove return true for it, Count adds one for it, enumeration yields it
 * once and CopyTo writes it after the stored values. Add grows and rehashes the table once the
 * count passes three quarters of capacity, and Remove shifts later chain members back, because
 * lookups stop at the first empty slot. Every change bumps a version that the enumerator checks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using JetBrains.Util.DataStructures;

namespace JetBrains.Util.dataStructures
{
  // Implements a set of non-negative integers.
  public class IntSet : ICollection<int>
  {
    /// <summary>
    /// The requested size 0 is raised to the minimum of 10 by the constructor.
    /// </summary>
    public static IntSet Empty = new IntSet(0, DefaultMarker);

    public const int DefaultMarker = 0; // Type of marker which will be used if marker is not specified.
    /// <summary>
    /// Probe stride: with a prime capacity that does not divide it, stepping by this amount visits
    /// every slot before repeating.
    /// </summary>
    private const int NextBucketShift = 4349;

    private const double LoadFactor = 0.75; // Default threshold of filling

    private int[] myArray;      // Represents hash table   
    private int myCount;        // Number of elements in hashTable
    private int myVersion;      // Version of hashtable it is increased with each update
    private int myCapacity;         // Capacity of hash table

    private readonly int myMarker;              // Marker of table (may not be added into set)

    public IntSet(int expectedNumberOfElements = 10, int marker = DefaultMarker)
    {
      myMarker = marker;

      // Sizes below 10 are raised to 10, so every table starts with room for at least ten elements
      // at the load factor.
      if (expectedNumberOfElements < 10)
        expectedNumberOfElements = 10;
      Init(expectedNumberOfElements);
    }

    private void Init(int expectedCapacity)
    {
      // The capacity is the count divided by the load factor, so a count above this bound would
      // ask for a prime larger than PrimeFinder can supply.
      if (expectedCapacity > PrimeFinder.MaxPrime()*LoadFactor)
        throw new ArgumentException("Too big capacity: " + expectedCapacity);
      // For 10 expected elements: 10 / 0.75 = 13.33, truncated to 13, then rounded up to a prime
      // by NextPrime.
      myCapacity = PrimeFinder.NextPrime((int) (expectedCapacity/LoadFactor));
      myArray = new int[myCapacity];
      myCount = 0;

      // A new int array is already all zeros, so filling is needed only when the marker is not 0.
      if (myMarker != DefaultMarker)
        FillByMarker();
    }

    private void FillByMarker()
    {
      for (int i = 0; i < myCapacity; ++i)
        myArray[i] = myMarker;
    }

    private int InitBucket(int x)
    {
      // A negative item gives a negative remainder, which is moved into range: -5 with capacity 13
      // gives -5, then 8.
      x %= myCapacity;
      if (x < 0) x += myCapacity;
      return x;
    }

    private int NextBucket(int prevBucket)
    {
      return (prevBucket + NextBucketShift) % myCapacity;
    }

    private void Resize()
    {
      int[] oldArray = myArray;
      int oldCount = myCount;
      // Passing the old capacity as the expected count grows the table by about a third: capacity
      // 13 asks for 13 / 0.75 = 17, rounded to a prime.
      Init(myCapacity);
      for (int i = 0; i < oldArray.Length; i++)
        if (oldArray[i] != myMarker)
          AddInternal(oldArray[i]);
      // Init resets myCount to 0 and AddInternal does not count, so the saved count is restored
      // after reinsertion.
      myCount = oldCount;
      myVersion++;
    }

    private void EnsureCapacity()
    {
      // The check runs before the insert, so after Add the count may sit just above three quarters
      // of capacity.
      if ((myCount) > myCapacity*LoadFactor)
        Resize();
    }

    private bool AddInternal(int item)
    {
      int bucket = InitBucket(item);

      // Walks the probe chain until an empty slot; meeting the item on the way means it is already
      // present and nothing changes.
      while (myArray[bucket] != myMarker)
      {
        if (myArray[bucket] == item)
          return false;

        bucket = NextBucket(bucket);
      }
      myArray[bucket] = item;
      return true;
    }

    public void Add(int item)
    {
      // The marker cannot be stored, since it would read as an empty slot.
      if (item == myMarker)
        return;
      EnsureCapacity();

      var added = AddInternal(item);
      if (added)
      {
        myCount++;
        myVersion++;
      }
    }

    public void Clear()
    {
      FillByMarker();
      myCount = 0;
      myVersion++;
    }

    public bool Contains(int item)
    {
      if (item == myMarker)
        return true;
      int bucket = InitBucket(item);

      while (myArray[bucket] != myMarker)
      {
        if (myArray[bucket] == item)
          return true;

        bucket = NextBucket(bucket);
      }
      return false;
    }

    public void CopyTo(int[] array, int arrayIndex)
    {
      if (array == null) throw new ArgumentNullException();
      if (arrayIndex < 0) throw new ArgumentOutOfRangeException("arrayIndex: " + arrayIndex);
      if (arrayIndex + Count > array.Length) throw new ArgumentException("Not enought space in array; array length: " +array.Length + ", arrayIndex: " + arrayIndex + " , number of elements: " + Count);

      int target = arrayIndex;
      for (int i = 0; i < myArray.Length; i++)
        if (myArray[i] != myMarker)
          array[target++] = myArray[i];
      // After the stored values the marker is written as one more element; the space check above
      // uses Count, which already includes it, so there is room.
      array[target] = myMarker;
    }

    public bool Remove(int item)
    {
      if (item == myMarker)
        return true;
      bool found = false;
      int bucket, lastBucket;
      // Finds the item on its probe chain; a chain ending in an empty slot first means it is
      // absent.
      for (bucket = InitBucket(item); myArray[bucket] != myMarker; bucket = NextBucket(bucket))
      {
        if (myArray[bucket] == item)
        {
          found = true;
          lastBucket = NextBucket(bucket);
          // home counts probe steps from the current hole (bucket) to lastBucket.
          int home = 1;
          while (myArray[lastBucket] != myMarker)
          {
            int lastBucketHome = InitBucket(myArray[lastBucket]);
            bool next = true;
            // Steps from the element's home slot up to home-1 times looking for lastBucket;
            // reaching it means the home lies after the hole on the chain, so the element must
            // stay where lookups will find it.
            for (int i = 0; i < home; i++)
            {
              if (lastBucketHome == lastBucket)
              {
                next = false;
                break;
              }
              lastBucketHome = NextBucket(lastBucketHome);
            }
            if (next)
            {
              // Otherwise the element moves back into the hole, the hole moves to its old slot,
              // and the step count restarts from there.
              myArray[bucket] = myArray[lastBucket];
              bucket = lastBucket;
              home = 0;
            }
            lastBucket = NextBucket(lastBucket);
            home++;
          }
          // The last hole left after the shifting ends the chain.
          myArray[bucket] = myMarker;
          break;
        }
      }
      if (found)
      {
        myCount--;
        myVersion++;
      }

      return found;
    }

    public int Count
    {
      // The marker is counted as a member, so an empty set reports 1.
      get { return myCount + 1; } // with marker
    }

    public int Capacity
    {
      get { return myCapacity; }
    }

    public bool IsReadOnly
    {
      get { return false; }
    }

    #region Enumerators

    public struct IntSetEnumerator : IEnumerator<int>
    {
      private readonly IntSet mySet;
      private readonly int myVersion;

      private int myIndex;
      private bool myMarkerOut;

      internal IntSetEnumerator(IntSet set)
      {
        mySet = set;
        myVersion = set.myVersion;
        myIndex = -1;
        myMarkerOut = false;
      }

      #region IEnumerator<int> Members

      public void Dispose()
      {}

      public bool MoveNext()
      {
        ++myIndex;
        // Any Add, Remove, Clear or resize after the enumerator was created makes the next
        // MoveNext throw.
        if (myVersion != mySet.myVersion)
          throw new InvalidOperationException("Collection has been modified");
        for (; myIndex < mySet.myCapacity; ++myIndex)
        {
          if (mySet.myArray[myIndex] != mySet.myMarker)
            return true;
          // At the first empty slot the marker, which that slot holds, is yielded once; later
          // empty slots are skipped.
          if (!myMarkerOut)
            return myMarkerOut = true;
        }
        return false;
      }

      public void Reset()
      {
        myIndex = -1;
        myMarkerOut = false;
      }

      public int Current
      {
        // Reads the slot directly, so after the marker has been yielded it returns the marker
        // value.
        get { return mySet.myArray[myIndex]; }
      }

      #endregion

      #region IEnumerator Members

      object IEnumerator.Current
      {
        get { return Current; }
      }

      #endregion
    }

    public IntSetEnumerator GetEnumerator()
    {
      return new IntSetEnumerator(this);
    }

    IEnumerator<int> IEnumerable<int>.GetEnumerator()
    {
      return GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }

    #endregion
  }
}
