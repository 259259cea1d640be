#region Using directives

using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using JetBrains.Annotations;

#endregion

namespace JetBrains.Util {
  /// <summary>
  /// Provides weak collection of <typeparamref name="T"/> objects, implemented as simple object array.
  /// The class does not support <c>RemoveAt</c> operation.
  /// </summary> 
  public class WeakCollection<T> : IEnumerable<T>, IDisposable where T : class {
    #region Enumerator

    /// <summary>
    /// Struct-based enumerator of <see cref="WeakCollection{T}"/> for high-performance enumeration.
    /// + doesn't generate any garbage
    /// + doesn't make any interface calls
    /// + doesn't make any allocations 
    /// - supports enumeration only; doesn't support synchronization and copying to an object array.     
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Auto)]
    public struct ElementEnumerator : IEnumerator<T>
    {
      /// <summary>
      /// The enumerator works on the live array with no snapshot; any Add, Remove, Clear or Sweep
      /// bumps the version and makes it fail.
      /// </summary>
      private readonly WeakCollection<T> myCollection;
      private readonly int myVersion;

      private int myIndex;
      private T myCurrent;

      internal ElementEnumerator(WeakCollection<T> collection)
      {
        myCollection = collection;
        myVersion = collection.myVersion;
        myIndex = 0;
        myCurrent = null;
      }

      public bool MoveNext()
      {
        if (myVersion != myCollection.myVersion)
          throw new InvalidOperationException("Collection has been modified");

        var array = myCollection.myArray;
        if (array == null)
          return false;

        while (myIndex < myCollection.myFirstFreeIndex)
        {
          if (array[myIndex].Allocated)
          {
            T target = array[myIndex].Target;
            if (target != null)
            {
              myCurrent = target;
              myIndex++;
              return true;
            }
            // Slots whose target was collected are freed while enumerating, without a version
            // bump.
            array[myIndex].Dispose();
          }
          myIndex++;
        }
        // Setting the index past the end marks enumeration as finished, which Current checks.
        myIndex = myCollection.myFirstFreeIndex + 1;
        myCurrent = null;
        return false;
      }

      public T Current
      {
        get
        {
          if (myIndex == 0 || myIndex == myCollection.myFirstFreeIndex + 1)
            throw new InvalidOperationException("Enumeration was not started or already ended");
          return myCurrent;
        }
      }

      public void Dispose() { }

      object IEnumerator.Current
      {
        get { return Current; }
      }

      void IEnumerator.Reset()
      {
        if (myVersion != myCollection.myVersion)
          throw new InvalidOperationException("Collection has been modified");
        myIndex = 0;
        myCurrent = null;
      }
    }

    #endregion
    
    private WeakHolder<T>[] myArray;
    private int myFirstFreeIndex;
    private int myVersion;
    /// <summary>
    /// myNextSize is the next array size; each growth adds the current length, so sizes grow as 4,
    /// 8, 12, 20 and so on.
    /// </summary>
    private int myNextSize = 4;

    private static readonly Statistics Statistics = Statistics.Allocate(string.Format("Collections.WeakCollection.<{0}>", typeof(T).Name));

    public WeakCollection() {}

    public WeakCollection(ICollection<T> collection) : this() {
      // An empty collection here yields a zero-length array; the first Add then grows it to
      // myNextSize.
      myArray = new WeakHolder<T>[collection.Count];
      myNextSize = collection.Count + 4;
      foreach (T value in collection)
      {
        myArray[myFirstFreeIndex++] = new WeakHolder<T>(value);
      }
    }

    /// <summary>
    /// Gets count of elements ever added to the collection, including all the items, not including sweeped weak references.
    /// </summary>
    public int Capacity {
      get { return myFirstFreeIndex; }
    }

    /// <summary>
    /// Gets value indicating whether the collection is empty.
    /// </summary>
    public bool IsEmpty {
      get {
        if (myArray == null)
          return true;
        for (int i = 0; i < myFirstFreeIndex; i++) {
          if (myArray[i].Allocated) {
            T target = myArray[i].Target;
            if (target != null)
              return false;
          }
        }
        return true;
      }
    }

    /// <summary>
    /// Compute number of the alive items in the collection. 
    /// </summary>
    public int CountLive() {
      if (myArray == null)
        return 0;

      int res = 0;
      for (int i = 0; i < myFirstFreeIndex; i++)
        if (myArray[i].Allocated) {
          T target = myArray[i].Target;
          if (target != null)
            res++;
        }
      return res;
    }

    #region IEnumerable<T> Members

    IEnumerator IEnumerable.GetEnumerator() {
      return GetEnumerator();
    }

    IEnumerator<T> IEnumerable<T>.GetEnumerator() {
      return GetEnumerator();
    }

    public ElementEnumerator GetEnumerator() {
      return new ElementEnumerator(this);
    }

    #endregion

    #region ICollection<T> Members

    /// <summary>
    /// Adds element to the collection.
    /// </summary>
    /// <param name="item">item to be added to collection.</param>
    public void Add(T/*!*/ item) {
      // The version is captured before any change so concurrent modification during Add can be
      // detected at the end.
      int v = ++myVersion;
      if (myArray == null) {
        // initing array with myNextSize will avoid resizing in future
        myArray = new WeakHolder<T>[myNextSize];
        myNextSize += myArray.Length;
      } else {
        // A sweep is tried before growing so that slots of collected items are reused first.
        if (myFirstFreeIndex >= myArray.Length) // sweep weakholders
          SweepCore();
        if (myFirstFreeIndex >= myArray.Length) { // still not enough space
          WeakHolder<T>[] newArray = new WeakHolder<T>[myNextSize];
          myNextSize += myArray.Length;
          myArray.CopyTo(newArray, 0);
          myArray = newArray;
        }
      }
      myArray[myFirstFreeIndex++] = new WeakHolder<T>(item);
      if (v != myVersion)
        throw new InvalidOperationException("Unsynchronized access to " + GetType() + " during Add operation");
    }

    /// <summary>
    /// Removes element from the collection.
    /// </summary>
    /// <returns>Returns <c>true</c> if item was found and removed; <c>false</c> otherwise.</returns>
    public bool Remove(T/*!*/item) {
      myVersion++;
      if (myArray == null)
        return false;
      for (int i = 0; i < myFirstFreeIndex; i++) {
        if (myArray[i].Allocated && myArray[i].Equals(item)) {
          myArray[i].Dispose();
          // Only a removal of the last slot shrinks the used range; other removals leave a hole
          // until a sweep.
          if (myFirstFreeIndex == i + 1)
            myFirstFreeIndex--;
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Finds out whether the element is in the collection.
    /// </summary>
    public bool Contains(T/*!*/item) {
      if (myArray == null)
        return false;
      for (int i = 0; i < myFirstFreeIndex; i++) {
        if (myArray[i].Allocated && myArray[i].Equals(item))
          return true;
      }
      return false;
    }

    /// <summary>
    /// Converts collection to array.
    /// </summary>
    public T[] ToArray() {
      return ToList().ToArray();
    }

    [Pure]
    public List<T> ToList() {
      return new List<T>(this);
    }

    /// <summary>
    /// Copies the collection into the array.
    /// </summary>
    /// <param name="array">
    /// The new array to copy collection into. The array must have compatible type and 
    /// have enough space to fit the collection at position <paramref name="arrayIndex"/>.
    /// </param>
    /// <param name="arrayIndex">starting position in <paramref name="array"/>.</param>
    public void CopyTo(T[] array, int arrayIndex) {
      // Dead slots found while copying are freed, so this copy also modifies the collection.
      if (myArray == null)
        return;
      int j = arrayIndex;
      for (int i = 0; i < myFirstFreeIndex; i++) {
        if (myArray[i].Allocated) {
          T target = myArray[i].Target;
          if (target != null)
            array[j++] = target;
          else
            myArray[i].Dispose();
        }
      }
    }

    /// <summary>
    /// Removes all the items from the collection.
    /// </summary>
    public void Clear() {
      myVersion++;
      if (myArray == null)
        return;
      for (int i = 0; i < myFirstFreeIndex; i++) {
        if (myArray[i].Allocated)
          myArray[i].Dispose();
      }
      myFirstFreeIndex = 0;
      // Dropping the array and resetting the growth size restores the state of a new collection.
      myArray = null;
      myNextSize = 4;
    }

    #endregion

    #region IDisposable Members

    /// <summary>
    /// Clears the collection.
    /// </summary>
    public void Dispose() {
      Clear();
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The finalizer frees the holders so their handles do not outlive the collection.
    /// </summary>
    ~WeakCollection() {
      Clear();
    }

    #endregion

    public T First() {
      return First(null);
    }

    public T First(Func<T, bool> predicate) {
      if (myArray == null)
        return null;
      for (int i = 0; i < myFirstFreeIndex; i++) {
        if (myArray[i].Allocated) {
          T target = myArray[i].Target;
          if (target != null) {
            if (predicate == null || predicate(target))
              return target;
          }
        }
      }
      return null;
    }

    public T Last() {
      return Last(null);
    }

    public T Last(Func<T, bool> predicate) {
      if (myArray == null)
        return null;
      // Scans from the newest slot backwards, so the most recently added live match wins.
      for (int i = myFirstFreeIndex - 1; i >= 0; i--) {
        if (myArray[i].Allocated) {
          T target = myArray[i].Target;
          if (target != null) {
            if (predicate == null || predicate(target))
              return target;
          }
        }
      }
      return null;
    }

    private void SweepCore() {
      int startVersion = myVersion;
      if (myArray == null)
        return;

      int i = 0;
      int j = 0;
      // Compacts live holders to the front in original order and frees dead ones; new adds start
      // after the last live slot.
      while (i < myFirstFreeIndex) {
        WeakHolder<T> holder = myArray[i];
        if (holder.Allocated) {
          if (holder.Target != null) {
            if (i != j)
              myArray[j] = holder;
            j++;
          } else {
            myArray[i].Dispose();
          }
        }
        i++;
      }
      myFirstFreeIndex = j;
      // Sweep checks the version against the value seen on entry, so only a change made elsewhere
      // during the sweep throws.
      if (startVersion != myVersion)
        throw new InvalidOperationException("Unsynchronized access to " + GetType() + " during sweep operation");
    }

    public void Sweep() {
      // deletes null weak holders
      myVersion++;
      SweepCore();
    }
  }
}
