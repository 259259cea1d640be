using System;
using System.Collections;
using System.Collections.Generic;

namespace JetBrains.Util.DataStructures {
  public class ConvertedEnumerable<T1, T2> : IEnumerable<T2> {
    readonly IEnumerator<T1> myOriginal;
    readonly IEnumerable<T1> myOriginalEnumerable;
    readonly Converter<T1, T2> myConverter;

    public ConvertedEnumerable(IEnumerator<T1> original, Converter<T1, T2> converter) {
      myOriginal = original;
      myConverter = converter;
    }

    public ConvertedEnumerable(IEnumerable<T1> original, Converter<T1, T2> converter) {
      // The source sequence is kept here, and every enumerator returned below wraps
      // a fresh source enumerator.
      myOriginalEnumerable = original;
      myConverter = converter;
    }

    #region IEnumerable implementation

    public IEnumerator<T2> GetEnumerator() {
      // Each call passes a fresh source enumerator when a source sequence is available.
      return new ConvertedEnumerator<T1, T2>(myOriginalEnumerable != null ? myOriginalEnumerable.GetEnumerator() : myOriginal, myConverter);
    }

    IEnumerator IEnumerable.GetEnumerator() {
      return GetEnumerator();
    }

    #endregion
  }
}
