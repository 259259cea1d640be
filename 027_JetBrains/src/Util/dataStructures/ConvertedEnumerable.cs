using System;
using System.Collections;
using System.Collections.Generic;

namespace JetBrains.Util.DataStructures {
  public class ConvertedEnumerable<T1, T2> : IEnumerable<T2> {
    readonly IEnumerator<T1> myOriginal;
    readonly Converter<T1, T2> myConverter;

    public ConvertedEnumerable(IEnumerator<T1> original, Converter<T1, T2> converter) {
      myOriginal = original;
      myConverter = converter;
    }

    public ConvertedEnumerable(IEnumerable<T1> original, Converter<T1, T2> converter) {
      // The source enumerator is obtained once here, and every enumerator returned below wraps
      // that same instance.
      myOriginal = original.GetEnumerator();
      myConverter = converter;
    }

    #region IEnumerable implementation

    public IEnumerator<T2> GetEnumerator() {
      // Each call passes the single shared source enumerator rather than a fresh one.
      return new ConvertedEnumerator<T1, T2>(myOriginal, myConverter);
    }

    IEnumerator IEnumerable.GetEnumerator() {
      return GetEnumerator();
    }

    #endregion
  }
}
