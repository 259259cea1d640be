/*
 * Compares values of one type by mapping each through a function and then comparing the results
 * with a comparer for the target type. Create either takes that comparer or uses
 * Comparer<TTarget>.Default.
 */
using System;
using System.Collections.Generic;

namespace JetBrains.Util
{
  public sealed class DelegatingComparer<TSource, TTarget> : IComparer<TSource>
  {
    private readonly IComparer<TTarget> mySourceComparer;
    private readonly Func<TSource, TTarget> myTransformation;

    private DelegatingComparer(IComparer<TTarget> sourceComparer, Func<TSource, TTarget> transformation)
    {
      mySourceComparer = sourceComparer;
      myTransformation = transformation;
    }

    public static DelegatingComparer<TSource, TTarget> Create(
      Func<TSource, TTarget> transformation, IComparer<TTarget> targetComparer)
    {
      return new DelegatingComparer<TSource, TTarget>(targetComparer, transformation);
    }

    public static DelegatingComparer<TSource, TTarget> Create(Func<TSource, TTarget> transformation)
    {
      return new DelegatingComparer<TSource, TTarget>(Comparer<TTarget>.Default, transformation);
    }

    public int Compare(TSource x, TSource y)
    {
      // The transformation runs twice on every comparison, so a costly function is paid for on
      // each probe of a sort or search.
      return mySourceComparer.Compare(myTransformation(x), myTransformation(y));
    }
  }
}
