/*
 * Wraps an enumerator and remembers whether its latest MoveNext returned false, exposing that as
 * AtEnd; the other members pass straight through.
 */
using System.Collections;
using System.Collections.Generic;

namespace JetBrains.Util.DataStructures
{
  public class EnumeratorWithEnd<T> : IEnumeratorWithEnd<T>
  {
    private bool myEndReached;
    private readonly IEnumerator<T> myUnderlyingEnumerator;

    public EnumeratorWithEnd(IEnumerator<T> underlyingEnumerator)
    {
      myUnderlyingEnumerator = underlyingEnumerator;
    }

    public void Dispose()
    {
      myUnderlyingEnumerator.Dispose();
    }

    public bool MoveNext()
    {
      var hasMore = myUnderlyingEnumerator.MoveNext();
      // AtEnd stays false before the first MoveNext and after Reset, even for an empty sequence;
      // only a MoveNext that returns false sets it.
      myEndReached = !hasMore;
      return hasMore;
    }

    public void Reset()
    {
      myUnderlyingEnumerator.Reset();
      myEndReached = false;
    }

    object IEnumerator.Current
    {
      get { return Current; }
    }

    public T Current
    {
      get { return myUnderlyingEnumerator.Current; }
    }

    public bool AtEnd
    {
      get { return myEndReached; }
    }
  }
}
