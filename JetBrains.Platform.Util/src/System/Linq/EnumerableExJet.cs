/*
 * Adds LINQ-style extensions inside System.Linq: key-based Distinct, First and Single with
 * caller-supplied error messages, a positional zip, self-keyed ordering, hash-set builders and
 * boolean And/Or folds. Public methods check their arguments and then hand off to the private
 * methods in the Implementation region. Because the public methods are not iterators themselves, a
 * null source fails at the call rather than at first enumeration. JetZip differs, being an
 * iterator itself.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using JetBrains.Util;
using JetBrains.Annotations;

namespace System.Linq
{
  public static class EnumerableExJet
  {
    /// <summary>
    /// Keeps the first element for each key, in source order, and runs lazily through DistinctImpl.
    /// Example: selecting the first character of "ab", "ac", "b" yields "ab" and "b".
    /// </summary>
    [NotNull, System.Diagnostics.Contracts.Pure]
    public static IEnumerable<TSource> Distinct<TSource, TKey>([NotNull] this IEnumerable<TSource> source, Func<TSource, TKey> keySelector)
    {
      if (source == null)
        throw new ArgumentNullException("source");

      return source.DistinctImpl(keySelector);
    }

    /// <summary>
    /// Returns the first element. When the source is empty it throws InvalidOperationException
    /// carrying the caller's message. An empty message is rejected with ArgumentNullException, just
    /// like a null one.
    /// </summary>
    [System.Diagnostics.Contracts.Pure]
    public static TSource First<TSource>([NotNull] this IEnumerable<TSource> source, string sExceptionMessageEmpty)
    {
      if (source == null)
        throw new ArgumentNullException("source");

      if (string.IsNullOrEmpty(sExceptionMessageEmpty))
        throw new ArgumentNullException("sExceptionMessageEmpty");

      return source.FirstImpl(null, sExceptionMessageEmpty);
    }

    /// <summary>
    /// Pairs elements by position, so 3 elements and 2 elements give 2 results. Because this method
    /// is an iterator, the argument checks below run on the first MoveNext, not at the call.
    /// </summary>
    public static IEnumerable<TResult> JetZip<TFirst, TSecond, TResult>([NotNull] this IEnumerable<TFirst> first, [NotNull] IEnumerable<TSecond> second, [NotNull] Func<TFirst, TSecond, TResult> resultSelector)
    {
      if (first == null)
        throw new ArgumentNullException("first");

      if (second == null)
        throw new ArgumentNullException("second");

      if (resultSelector == null)
        throw new ArgumentNullException("resultSelector");

      using (var en1 = first.GetEnumerator())
      using (var en2 = second.GetEnumerator())
      {
        // en1 is advanced first; once it is exhausted, && skips en2.MoveNext, so the second
        // sequence is not advanced past the last pair.
        while (en1.MoveNext() && en2.MoveNext())
          yield return resultSelector(en1.Current, en2.Current);
      }
    }


    /// <summary>
    /// Orders elements by themselves by passing JetFunc&lt;TSource&gt;.Identity as the key to the
    /// standard key-based OrderBy.
    /// </summary>
    [NotNull]
    public static IOrderedEnumerable<TSource> OrderBy<TSource>([NotNull] this IEnumerable<TSource> source)
    {
      if (source == null)
        throw new ArgumentNullException("source");

      return source.OrderBy(JetFunc<TSource>.Identity);
    }


    [NotNull]
    public static IOrderedEnumerable<TSource> OrderByDescending<TSource>([NotNull] this IEnumerable<TSource> source)
    {
      if (source == null)
        throw new ArgumentNullException("source");

      return source.OrderByDescending(JetFunc<TSource>.Identity);
    }

    /// <summary>
    /// Returns the only element. It throws InvalidOperationException with sExceptionMessageEmpty
    /// when there is none and with sExceptionMessageAmbiguous when there is more than one.
    /// </summary>
    [System.Diagnostics.Contracts.Pure]
    public static TSource Single<TSource>([NotNull] this IEnumerable<TSource> source, [NotNull] string sExceptionMessageEmpty, [NotNull] string sExceptionMessageAmbiguous)
    {
      if (source == null)
        throw new ArgumentNullException("source");

      if (string.IsNullOrEmpty(sExceptionMessageEmpty))
        throw new ArgumentNullException("sExceptionMessageEmpty");

      if (string.IsNullOrEmpty(sExceptionMessageAmbiguous))
        throw new ArgumentNullException("sExceptionMessageAmbiguous");

      // An IList is answered from Count without enumerating it; every other source is walked by
      // SingleImpl.
      var list = source as IList<TSource>;

      if (list != null)
      {
        if (list.Count == 0)
          throw new InvalidOperationException(sExceptionMessageEmpty);

        if (list.Count > 1)
          throw new InvalidOperationException(sExceptionMessageAmbiguous);


        return list[0];
      }

      return source.SingleImpl(null, sExceptionMessageEmpty, sExceptionMessageAmbiguous);
    }

    [NotNull]
    public static JetHashSet<TSource> ToHashSet<TSource>(
      [NotNull] this IEnumerable<TSource> source)
    {
      if (source == null)
        throw new ArgumentNullException("source");
      return new JetHashSet<TSource>(source, null);
    }

    /// <summary>
    /// Builds a set of the selected keys, so elements sharing a key collapse into one entry and the
    /// source elements themselves are not kept.
    /// </summary>
    [NotNull]
    public static JetHashSet<TKey> ToHashSet<TSource, TKey>(
      [NotNull] this IEnumerable<TSource> source, [NotNull] Func<TSource, TKey> keySelector)
    {
      if (source == null)
        throw new ArgumentNullException("source");

      if (keySelector == null)
        throw new ArgumentNullException("keySelector");

      return new JetHashSet<TKey>(source.Select(keySelector), null);
    }

    [NotNull]
    public static JetHashSet<TKey> ToHashSet<TSource, TKey>(
      [NotNull] this IEnumerable<TSource> source, [NotNull] Func<TSource, TKey> keySelector, [NotNull] IEqualityComparer<TKey> comparer)
    {
      if (source == null)
        throw new ArgumentNullException("source");

      if (keySelector == null)
        throw new ArgumentNullException("keySelector");

      if (comparer == null)
        throw new ArgumentNullException("comparer");

      return new JetHashSet<TKey>(source.Select(keySelector), comparer);
    }

    /// <summary>
    /// True when no element is false, so an empty sequence gives true; Or below gives false for an
    /// empty sequence.
    /// </summary>
    [System.Diagnostics.Contracts.Pure]
    public static bool And([NotNull] this IEnumerable<bool> source)
    {
      if (source == null)
        throw new ArgumentNullException("source");

      return !source.Contains(false);
    }

    [System.Diagnostics.Contracts.Pure]
    public static bool Or([NotNull] this IEnumerable<bool> source)
    {
      if (source == null)
        throw new ArgumentNullException("source");

      return source.Contains(true);
    }

    #region Implementation

    /// <summary>
    /// Lazy: an element is yielded when visitedKeys.Add accepts its key, so later elements whose
    /// key is already in the set are dropped.
    /// </summary>
    private static IEnumerable<TSource> DistinctImpl<TSource, TKey>([NotNull] this IEnumerable<TSource> source, Func<TSource, TKey> keySelector)
    {
      var visitedKeys = new JetHashSet<TKey>();

      foreach (TSource element in source)
      {
        if (visitedKeys.Add(keySelector(element)))
          yield return element;
      }
    }


    /// <summary>
    /// A null predicate matches every element, so First gets the first element seen.
    /// </summary>
    [System.Diagnostics.Contracts.Pure]
    private static TSource FirstImpl<TSource>([NotNull] this IEnumerable<TSource> source, Func<TSource, bool> predicate, string sExceptionMessageEmpty)
    {
      foreach (var element in source)
      {
        if (predicate == null || predicate(element))
          return element;
      }

      throw new InvalidOperationException(sExceptionMessageEmpty);
    }

    /// <summary>
    /// Throws the ambiguous message as soon as a second match appears, without reading the rest.
    /// hasSingle, not first, records whether anything matched, because a matched element may equal
    /// default(TSource).
    /// </summary>
    [System.Diagnostics.Contracts.Pure]
    private static TSource SingleImpl<TSource>([NotNull] this IEnumerable<TSource> source, Func<TSource, bool> predicate, string sExceptionMessageEmpty, string sExceptionMessageAmbiguous)
    {
      TSource first = default(TSource);
      bool hasSingle = false;

      foreach (TSource value in source)
      {
        if (predicate == null || predicate(value))
        {
          if (hasSingle)
            throw new InvalidOperationException(sExceptionMessageAmbiguous);

          first = value;
          hasSingle = true;
        }
      }

      if (!hasSingle)
        throw new InvalidOperationException(sExceptionMessageEmpty);

      return first;
    }

    #endregion
  }
}
