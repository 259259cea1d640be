/*
 * Adapts a caller-supplied equality delegate and hash delegate into an IEqualityComparer<T>, so
 * hashing collections and LINQ operators can use custom equality without a dedicated comparer
 * class. The constructor checks and stores both delegates, the interface methods forward to them,
 * and the non-generic EqualityComparer.Create builds an instance through that same constructor.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;

namespace JetBrains
{
  public sealed class EqualityComparer<T> : IEqualityComparer<T>
  {
    /// <summary>
    /// This is the framework's own default comparer for T, not an instance of this class, so it
    /// ignores any delegates.
    /// </summary>
    [NotNull]
    public static readonly IEqualityComparer<T> Default = System.Collections.Generic.EqualityComparer<T>.Default;

    //---------------------------------------------------
    // .ctor

    public EqualityComparer([NotNull] Func<T, T, bool> funcCompare,  [NotNull] Func<T, int> funcGetHashCode)
    {
      // Both delegates are required up front so the interface methods never need a null check.
      if (funcCompare == null)
        throw new ArgumentNullException("funcCompare");
      if (funcGetHashCode == null)
        throw new ArgumentNullException("funcGetHashCode");

      myFuncCompare = funcCompare;
      myFuncGetHashCode = funcGetHashCode;
    }

    //---------------------------------------------------
    // Properties

    [NotNull] public Func<T, T, bool> FuncCompare { get { return myFuncCompare; } }
    [NotNull] public Func<T, int> FuncGetHashCode { get { return myFuncGetHashCode; } }

    //---------------------------------------------------
    // IEqualityComparer<T>

    bool IEqualityComparer<T>.Equals(T x, T y)
    {
      // Equals and GetHashCode are implemented explicitly, so they are only reached through an
      // IEqualityComparer<T> reference; calling Equals on the class itself goes to object.Equals
      // instead.
      return myFuncCompare(x, y);
    }

    int IEqualityComparer<T>.GetHashCode(T obj)
    {
      // The hash delegate must return equal hashes for any two values funcCompare calls equal,
      // otherwise hash-based lookups will miss matching entries.
      return myFuncGetHashCode(obj);
    }

    //---------------------------------------------------
    // Data

    [NotNull] private readonly Func<T, T, bool> myFuncCompare;
    [NotNull] private readonly Func<T, int> myFuncGetHashCode;
  }

  public static class EqualityComparer
  {
    public static EqualityComparer<T> Create<T>([NotNull] Func<T, T, bool> funcCompare, [NotNull] Func<T, int> funcGetHashCode)
    {
      // Goes through the constructor, so null delegates throw ArgumentNullException here too.
      return new EqualityComparer<T>(funcCompare, funcGetHashCode);
    }
  }
}
