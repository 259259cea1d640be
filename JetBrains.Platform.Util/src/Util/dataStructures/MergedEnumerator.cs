/*
 * Chains several enumerators into one sequence, in both generic and non-generic forms, while
 * MergedEnumerable makes a fresh chain each time it is enumerated. The enumerator tracks the index
 * and the instance of the current source. MoveNext advances through the sources and sets the
 * current one to null once the last source is used up, so later calls return false. Disposing
 * disposes every source, whether or not it has been reached. Reset throws NotSupportedException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace JetBrains.Util.DataStructures
{
  public class MergedEnumerator<T> : IEnumerator<T>
  {
    private readonly IEnumerator<T>[] myEnumerators;
    private int myCurrentEnumeratorIndex;
    private IEnumerator<T> myCurrentEnumerator;

    public MergedEnumerator(params IEnumerator<T>[] enumerators)
    {
      myEnumerators = enumerators;
      // With no enumerators the current source is null, so the first MoveNext returns false.
      myCurrentEnumerator = enumerators.FirstOrDefault();
    }

    public T Current
    {
      get { return myCurrentEnumerator.Current; }
    }

    object IEnumerator.Current
    {
      get { return Current; }
    }

    void IDisposable.Dispose()
    {
      for (int i = 0; i < myEnumerators.Length; i++)
        myEnumerators[i].Dispose();
    }

    public bool MoveNext()
    {
      if (myCurrentEnumerator == null) return false;
      if (myCurrentEnumerator.MoveNext()) return true;
      // Once the last source is used up, the current source is cleared, so repeated MoveNext calls
      // end at the null check instead of calling the finished enumerator again.
      if (myCurrentEnumeratorIndex == myEnumerators.Length - 1) {
        myCurrentEnumerator = null;
        return false;
      }
      myCurrentEnumerator = myEnumerators[++myCurrentEnumeratorIndex];
      // Continues with the next enumerator, skipping any that are empty.
      return MoveNext();
    }

    public void Reset()
    {
      throw new NotSupportedException();
    }
  }

  public class MergedEnumerable<T> : IEnumerable<T>
  {
    private readonly IEnumerable<T>[] myEnumerables;
    
    public MergedEnumerable(params IEnumerable<T>[] enumerables)
    {
      myEnumerables = enumerables;
    }

    public IEnumerator<T> GetEnumerator()
    {
      // New source enumerators are created on every call, so the merged sequence can be walked
      // more than once and each walk starts from the beginning.
      IEnumerator<T>[] enumerators = new IEnumerator<T>[myEnumerables.Length];
      for (int i = 0; i < myEnumerables.Length; i++)
        enumerators[i] = myEnumerables[i].GetEnumerator();

      return new MergedEnumerator<T>(enumerators);
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }
  }

  public class MergedEnumerator : IEnumerator, IDisposable
  {
    private readonly IEnumerator[] myEnumerators;
    private int myCurrentEnumeratorIndex;
    private IEnumerator myCurrentEnumerator;

    public MergedEnumerator(params IEnumerator[] enumerators)
    {
      myEnumerators = enumerators;
      myCurrentEnumerator = enumerators.FirstOrDefault();
    }

    object IEnumerator.Current
    {
      get { return myCurrentEnumerator.Current; }
    }

    void IDisposable.Dispose()
    {
      // Non-generic enumerators need not be disposable, so only those that implement IDisposable
      // are disposed.
      foreach(var disposable in myEnumerators.OfType<IDisposable>())
        disposable.Dispose();
    }

    bool IEnumerator.MoveNext()
    {
      if (myCurrentEnumerator == null) return false;
      if (myCurrentEnumerator.MoveNext()) return true;
      if (myCurrentEnumeratorIndex == myEnumerators.Length - 1) {
        myCurrentEnumerator = null;
        return false;
      }
      myCurrentEnumerator = myEnumerators[++myCurrentEnumeratorIndex];
      // Like the generic form, empty enumerators in the middle are skipped.
      return ((IEnumerator)this).MoveNext();
    }

    void IEnumerator.Reset()
    {
      throw new NotSupportedException();
    }
  }
}
