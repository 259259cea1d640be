/*
 * Wraps an enumerator so each item appears converted; movement, reset and disposal pass straight
 * to the wrapped one.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace JetBrains.Util.DataStructures {
  /// <summary>
  /// Enumerates the items of another enumerator, each passed through the converter.
  /// </summary>
  public class ConvertedEnumerator<T1, T2> : IEnumerator<T2> {
    readonly IEnumerator<T1> myOriginal;
    readonly Converter<T1, T2> myConverter;

    public ConvertedEnumerator(IEnumerator<T1> original, Converter<T1, T2> converter) {
      myOriginal = original;
      myConverter = converter;
    }

    public T2 Current {
      // The converter runs on every read of Current, so reading twice converts twice and nothing
      // is cached.
      get { return myConverter(myOriginal.Current); }
    }

    object IEnumerator.Current {
      get { return Current; }
    }

    public bool MoveNext() {
      return myOriginal.MoveNext();
    }

    public void Reset() {
      myOriginal.Reset();
    }

    public void Dispose() {
      myOriginal.Dispose();
    }
  }
}
