/*
 * Adapts any function of two T values returning an int to both the generic and non-generic
 * comparer interfaces, so a lambda can be passed wherever a comparer is expected; Create lets the
 * compiler infer T from the function.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using JetBrains.Annotations;

namespace JetBrains
{
  public sealed class Comparer<T> : IComparer<T>, IComparer
  {
    private readonly Func<T, T, int> myFuncComparer;

    public Comparer([NotNull] Func<T, T, int> funcComparer)
    {
      if (funcComparer == null)
        throw new ArgumentNullException(nameof(funcComparer));
      myFuncComparer = funcComparer;
    }

    /// <summary>
    /// Casting throws if an argument is not a T.
    /// </summary>
    int IComparer.Compare(object x, object y)
    {
      return myFuncComparer((T)x, (T)y);
    }

    int IComparer<T>.Compare(T x, T y)
    {
      return myFuncComparer(x, y);
    }

    [NotNull]
    public static readonly System.Collections.Generic.Comparer<T> Default = System.Collections.Generic.Comparer<T>.Default;
  }

  public static class Comparer
  {
    public static Comparer<T> Create<T>([NotNull] Func<T, T, int> funcComparer)
    {
      return new Comparer<T>(funcComparer);
    }
  }
}
