/*
 * Enumerates an untyped, possibly null sequence as TItem, skipping every element that is not a
 * TItem, including nulls. GetEnumerator copies all matching items into a list first. An exception
 * raised while walking the source is therefore logged, and the caller gets an empty enumerator
 * rather than a partial result.
 */
using System.Collections;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Util.DataStructures;

namespace JetBrains.Util {
  public class SafeEnumerable<TItem> : IEnumerable<TItem> {
    private readonly IEnumerable myUnsafeEnumerable;

    public SafeEnumerable([CanBeNull] IEnumerable unsafeEnumerable) {
      myUnsafeEnumerable = unsafeEnumerable;
    }


    private IEnumerator<TItem> GetTypedEnumerator() {
      if (myUnsafeEnumerable != null) {
        foreach (object rawCurrent in myUnsafeEnumerable) {
          if (rawCurrent is TItem) {
            yield return (TItem) rawCurrent;
          }
        }
      } // if
    }

    IEnumerator IEnumerable.GetEnumerator() {
      return GetEnumerator();
    }

    public IEnumerator<TItem> GetEnumerator() {
      try {
        var items = new List<TItem>();
        using (IEnumerator<TItem> typedEnumerator = GetTypedEnumerator()) {
          while (typedEnumerator.MoveNext()) {
            items.Add(typedEnumerator.Current);
          }
        }
        // The returned enumerator walks the copied list, so later changes to the source are not
        // seen.
        return items.GetEnumerator();
      } catch (System.Exception ex) {
        Logger.LogExceptionSilently(ex);
        return EmptyEnumerator<TItem>.INSTANCE;
      }
    }
  }
}
