/*
 * An immutable two-value struct with value equality, plus helpers to build pairs and project
 * sequences of them. The hash is computed once in the constructor, and the ordering compares
 * First, then Second.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace JetBrains.Util {
  [StructLayout(LayoutKind.Auto)]
  public struct Pair<T1, T2> {
    public readonly T1 First;
    public readonly T2 Second;
    private readonly int myHashCode;

    public Pair(T1 first, T2 second) {
      First = first;
      Second = second;

      // Null fields hash as 0, and Second is weighted by 29 so that (a, b) and (b, a) usually hash
      // differently.
      myHashCode = (First != null ? First.GetHashCode() : 0) + 29 * (Second != null ? Second.GetHashCode() : 0);
    }

    public override int GetHashCode() {
      return myHashCode;
    }

    public override bool Equals(object obj) {
      if (!(obj is Pair<T1, T2>))
        return false;

      var p = (Pair<T1, T2>)obj;
      if (!object.Equals(First, p.First))
        return false;
      if (!object.Equals(Second, p.Second))
        return false;

      return true;
    }

    public Pair<T2, T1> Reverse() {
      return new Pair<T2, T1>(Second, First);
    }

    /// <summary>
    /// Falls back to comparing Second only when the First values compare equal under
    /// Comparer&lt;T1&gt;.Default.
    /// </summary>
    public static int DefaultComparer(Pair<T1,T2> p1, Pair<T1, T2> p2) {
      var firstCompare = System.Collections.Generic.Comparer<T1>.Default.Compare(p1.First, p2.First);
      if (firstCompare != 0)
        return firstCompare;
      return System.Collections.Generic.Comparer<T2>.Default.Compare(p1.Second, p2.Second);
    }

    public override string ToString() {
      return string.Format("({0}, {1})", First, Second);
    }

    public static IComparer<Pair<T1, T2>> Comparer {
      // A new comparer wrapping DefaultComparer is built on each access.
      get { return new Comparer<Pair<T1, T2>>(DefaultComparer); }
    }

    public static readonly Pair<T1, T2> Empty = new Pair<T1, T2>();

    public bool IsEmpty() {
      // Empty holds default field values, so a pair built from equal values, such as Pair.Of(0,
      // 0), also counts as empty.
      return Equals(Empty);
    }
  }

  public static class Pair {
    public static Pair<T1, T2> Of<T1, T2>(T1 first, T2 second) {
      return new Pair<T1, T2>(first, second);
    }

    public static IEnumerable<T1> GetFirsts<T1, T2>(this IEnumerable<Pair<T1, T2>> pairs) {
      foreach (var pair in pairs)
        yield return pair.First;
    }

    public static IEnumerable<T2> GetSeconds<T1, T2>(this IEnumerable<Pair<T1, T2>> pairs) {
      foreach (var pair in pairs)
        yield return pair.Second;
    }

    public static ICollection<T1> GetFirsts<T1, T2>(this ICollection<Pair<T1, T2>> pairs) {
      // The cast selects the lazy IEnumerable overload instead of this method, and the List copies
      // the values eagerly.
      return new List<T1>(((IEnumerable<Pair<T1, T2>>)pairs).GetFirsts());
    }

    public static ICollection<T2> GetSeconds<T1, T2>(this ICollection<Pair<T1, T2>> pairs) {
      return new List<T2>(((IEnumerable<Pair<T1, T2>>)pairs).GetSeconds());
    }
  }
}
