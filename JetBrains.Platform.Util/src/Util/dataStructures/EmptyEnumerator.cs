/*
 * A stateless, reusable empty sequence that is both the enumerable and its own enumerator.
 * MoveNext always returns false and Current always throws InvalidOperationException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;

namespace JetBrains.Util.DataStructures
{
  [ImmutableObject(true)]
  public class EmptyEnumerator<T> : IEnumerator<T>, IEnumerable<T>
  {
    public static readonly EmptyEnumerator<T> INSTANCE = new EmptyEnumerator<T>();

    #region IEnumerator<T> Members

    public T Current
    {
      get { throw new InvalidOperationException(); }
    }

    #endregion

    #region IEnumerator Members

    object IEnumerator.Current
    {
      get { throw new InvalidOperationException(); }
    }

    public bool MoveNext()
    {
      return false;
    }

    public void Reset()
    {
    }

    #endregion

    #region IDisposable Members

    public void Dispose()
    {
    }

    #endregion
    
    #region IEnumerable<T> Members

    public IEnumerator<T> GetEnumerator()
    {
      // Returning this is possible because there is no position state, so the shared INSTANCE can
      // serve any number of enumerations at once.
      return this;
    }

    #endregion

    #region IEnumerable Members

    IEnumerator IEnumerable.GetEnumerator()
    {
      return this;
    }

    #endregion
  }
}
