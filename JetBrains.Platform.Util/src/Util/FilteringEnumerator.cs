/*
 * Wraps another enumerator and yields only the items the predicate accepts, pulling from the base
 * enumerator lazily on each MoveNext and caching the accepted item for Current.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using JetBrains.Annotations;

namespace JetBrains.Util
{
  public class FilteringEnumerator<T> : IEnumerator<T>
  {
    private readonly IEnumerator<T> myBaseEnumerator;
    private readonly Predicate<T> myPredicate;
    /// <summary>
    /// Holds the last accepted item; neither Reset nor a MoveNext that returns false clears it.
    /// </summary>
    private T myCurrent;

    public FilteringEnumerator([NotNull] IEnumerator<T> baseEnumerator, [NotNull] Predicate<T> predicate)
    {
      if (baseEnumerator == null) throw new ArgumentNullException("baseEnumerator");
      if (predicate == null) throw new ArgumentNullException("predicate");

      myBaseEnumerator = baseEnumerator;
      myPredicate = predicate;
    }

    #region IEnumerator Members

    T IEnumerator<T>.Current
    {
      get { return myCurrent;}
    }

    public void Dispose()
    {
      // Disposing the filter disposes the base enumerator too, so the filter owns it.
      myBaseEnumerator.Dispose();
    }

    public bool MoveNext()
    {
      while (myBaseEnumerator.MoveNext())
      {
        if (myPredicate(myBaseEnumerator.Current))
        {
          myCurrent = myBaseEnumerator.Current;
          return true;
        }
      }
      return false;
    }

    public void Reset()
    {
      myBaseEnumerator.Reset();
    }

    public object Current
    {
      get { return ((IEnumerator<T>) this).Current; }
    }
    #endregion
  }
}
