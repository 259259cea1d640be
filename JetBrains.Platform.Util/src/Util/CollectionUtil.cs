/*
 * Gathers extension and static helpers for sequences, collections, stacks, dictionaries, arrays
 * and trees into one static class. Many public methods come in overload families. A general
 * IEnumerable version does the work, while hidden ICollection, string, Stack or Queue versions
 * read Count or Length directly, and error-level obsolete versions turn calls that would enumerate
 * something with a known count into compile errors. Count-based queries go through
 * TryGetFastCount, so they skip enumeration when a count is cheap and otherwise stop walking once
 * the answer is known. Methods built with yield are lazy and re-run their source on each
 * enumeration. Nested adapter classes expose a sequence, collection or list of a subtype as its
 * supertype.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Util;
using JetBrains.Util.DataStructures;
using JetBrains.Util.Special;

namespace JetBrains.Util
{
  public static class CollectionUtil
  {
    /// <summary>
    /// Each call advances the enumerator one step, so it consumes one element. The caller keeps
    /// ownership and disposal. At the end it throws InvalidOperationException, with the
    /// enumerator's ToString appended to the message, instead of returning a stale Current.
    /// </summary>
    public static T NextItemOrException<T>([NotNull] this IEnumerator<T> enumerator)
    {
      bool hasNext = enumerator.MoveNext();
      if (!hasNext)
        throw new InvalidOperationException("Enumerator has no more elements: " + enumerator);
      return enumerator.Current;
    }

    /// <summary>
    /// Appends itemsToAdd to the collection stored under key. newCollection runs only when the key
    /// is missing, and its result is stored in the dictionary before the items are added, so it
    /// stays registered even when itemsToAdd is empty. The AddRange called is the one defined
    /// further down this class.
    /// </summary>
    public static void AddRangeSafe<TKey, TValue, TValueElt>([NotNull] this IDictionary<TKey, TValue> dict, TKey key,
                                                             [NotNull] ICollection<TValueElt> itemsToAdd,
                                                             [NotNull] Func<TValue> newCollection)
      where TValue : ICollection<TValueElt>
    {
      TValue existing;
      if (!dict.TryGetValue(key, out existing))
      {
        existing = newCollection();
        dict[key] = existing;
      }
      existing.AddRange(itemsToAdd);
    }

    /// <summary>
    /// An empty stack gives default(T) instead of an exception. For value types, or stacks that
    /// hold nulls, that result looks the same as a real top item equal to default.
    /// </summary>
    public static T TryPeek<T>([NotNull] this Stack<T> stack)
    {
      return stack.Count > 0 ? stack.Peek() : default(T);
    }
    
    /// <summary>
    /// Same empty-stack rule as TryPeek, but a non-empty stack loses its top item.
    /// </summary>
    public static T TryPop<T>([NotNull] this Stack<T> stack)
    {
      return stack.Count > 0 ? stack.Pop() : default(T);
    }

    /// <summary>
    /// Enumerating a Stack yields the top first, so the copy walks the reversed sequence and pushes
    /// bottom first. Stack order is kept: pushes 1,2,3 enumerate as 3,2,1, reversed to 1,2,3, and
    /// re-pushing leaves 3 on top. When copyFunc is given, each element is replaced by its result.
    /// Otherwise the clone shares the element references.
    /// </summary>
    public static Stack<T> Clone<T>([NotNull] this Stack<T> stack, [CanBeNull] Func<T, T> copyFunc = null)
    {
      var hasCopyFunc = copyFunc != null;
      var cloneStack = new Stack<T>(stack.Count);
      foreach (var element in stack.Reverse())
        cloneStack.Push(hasCopyFunc ? copyFunc(element) : element);
      return cloneStack;
    }

    /// <summary>
    /// Lazy: each key goes through the dictionary indexer only when its element is reached during
    /// enumeration. The indexer's missing-key behaviour therefore appears at that point, not when
    /// Map is called.
    /// </summary>
    [NotNull]
    public static IEnumerable<TValue> Map<TKey, TValue>([NotNull] this IDictionary<TKey, TValue> map, [NotNull] IEnumerable<TKey> keys)
    {
      return keys.Select(key => map[key]);
    }

    /// <summary>
    /// Enumerable.All stops at the first false, and set.Add returns false for an element already
    /// added, so the walk ends at the first duplicate. An empty sequence gives true.
    /// </summary>
    public static bool AreUnique<T>([NotNull] IEnumerable<T> e)
    {
      JetHashSet<T> set = new JetHashSet<T>();
      return e.All(set.Add);
    }

    /// <summary>
    /// Analog of IEnumerable.DefaultIfEmpty that uses a lambda to return lazily a new default value
    /// </summary>
    [NotNull]
    public static IEnumerable<T> DefaultIfEmptyLazy<T>([NotNull] this IEnumerable<T> collection, [NotNull] Func<T> defaultValueFactory)
    {
      // The flag records whether the source produced anything. The factory runs only after the
      // source ends with no items, and it runs again on each enumeration of the result that finds
      // the source empty.
      bool empty = true;

      foreach (T o in collection)
      {
        empty = false;
        yield return o;
      }

      if (empty)
        yield return defaultValueFactory();
    }

    /// <summary>
    /// Returns the "same" value provided by the <paramref name="func"/> for all items in the collection.
    /// If at least two input items map to different outputs, null is returned.
    /// Returns null if collection is empty.
    /// </summary>
    /// <typeparam name="E">The type of elements in <paramref name="collection"/>.</typeparam>
    /// <typeparam name="T">The type of result elements.</typeparam>
    /// <param name="collection">The collection.</param>
    /// <param name="func">The function to compute result element for each input element.</param>
    [CanBeNull]
    public static T SameOrNull<T, E>([NotNull] this IEnumerable<E> collection, [NotNull] Func<E, T> func)
    {
      // result starts at default(T) and takes the first output that differs from default. Any
      // later output that differs from it returns default at once. Example: outputs "a","a" give
      // "a", outputs "a","b" give null, and an empty collection gives null.
      T result = default(T);
      foreach (E element in collection)
      {
        var t = func(element);
        if (Equals(result, default(T)))
          result = t;
        else if (!Equals(t, result))
          return default(T);
      }
      return result;
    }

    /// <summary>
    /// All four overloads compare element-wise with object.Equals. Overload resolution picks the
    /// hidden ICollection forms when the static types allow it, which lets a Count mismatch answer
    /// before any enumeration.
    /// </summary>
    public static bool EqualEnumerables<T>(this IEnumerable<T> left, IEnumerable<T> right)
    {
      return left.EqualEnumerables(right, (l, r) => Equals(l, r));
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public static bool EqualEnumerables<T>(this IEnumerable<T> left, ICollection<T> right)
    {
      return left.EqualEnumerables(right, (l, r) => Equals(l, r));
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public static bool EqualEnumerables<T>(this ICollection<T> left, IEnumerable<T> right)
    {
      return left.EqualEnumerables(right, (l, r) => Equals(l, r));
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public static bool EqualEnumerables<T>(this ICollection<T> left, ICollection<T> right)
    {
      return left.EqualEnumerables(right, (l, r) => Equals(l, r));
    }

    /// <summary>
    /// Identity comes first: the same reference, including two nulls, is equal, and exactly one
    /// null is unequal. Counts are compared only when both sides have a cheap count. Otherwise the
    /// length difference is found during the lockstep walk.
    /// </summary>
    public static bool EqualEnumerables<T>([CanBeNull] this IEnumerable<T> left, [CanBeNull] IEnumerable<T> right, [NotNull] Func<T, T, bool> compare)
    {
      if (ReferenceEquals(left, right))
        return true;

      if (left == null || right == null)
        return false;

      int c1, c2;
      // Example: a List of 3 against an array of 4 returns false here without enumerating either.
      // A List of 3 against a lazy iterator skips this check and is settled by the walk.
      if (left.TryGetFastCount(out c1) && right.TryGetFastCount(out c2) && c1 != c2)
        return false;

      return EqualEnumerablesImpl(left, right, compare);
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public static bool EqualEnumerables<T>([CanBeNull] this IEnumerable<T> left, [CanBeNull] ICollection<T> right, [NotNull] Func<T, T, bool> compare)
    {
      if (ReferenceEquals(left, right))
        return true;

      if (left == null || right == null)
        return false;

      int c1;
      // Only the left side may lack a cheap count here. The right side is a collection, so its
      // Count is always available.
      if (left.TryGetFastCount(out c1) && c1 != right.Count)
        return false;

      return EqualEnumerablesImpl(left, right, compare);
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public static bool EqualEnumerables<T>([CanBeNull] this ICollection<T> left, [CanBeNull] IEnumerable<T> right, [NotNull] Func<T, T, bool> compare)
    {
      if (ReferenceEquals(left, right))
        return true;

      if (left == null || right == null)
        return false;

      int c1;
      // Mirror of the previous overload, with the left side known to be a collection.
      if (right.TryGetFastCount(out c1) && left.Count != c1)
        return false;

      return EqualEnumerablesImpl(left, right, compare);
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public static bool EqualEnumerables<T>([CanBeNull] this ICollection<T> left, [CanBeNull] ICollection<T> right, [NotNull] Func<T, T, bool> compare)
    {
      if (ReferenceEquals(left, right))
        return true;

      if (left == null || right == null)
        return false;

      if (left.Count != right.Count)
        return false;

      return EqualEnumerablesImpl(left, right, compare);
    }

    /// <summary>
    /// Both enumerators advance together and are disposed by the using blocks, even when compare
    /// throws. compare is called only for positions that both sides have.
    /// </summary>
    static bool EqualEnumerablesImpl<T>([NotNull] IEnumerable<T> left, [NotNull] IEnumerable<T> right, [NotNull] Func<T, T, bool> compare)
    {
      using (var lEtor = left.GetEnumerator())
      using (var rEtor = right.GetEnumerator())
      {
        while (true)
        {
          var l = lEtor.MoveNext();
          var r = rEtor.MoveNext();

          // When either side runs out, the sequences are equal only if both ran out on the same
          // step. For [1,2] against [1,2,3], the third step has l false and r true, so the result
          // is false.
          if (!l || !r)
            return l == r;
          
          if (!compare(lEtor.Current, rEtor.Current))
            return false;
        }
      }
    }

    /// <summary>
    /// Obsolete at error level, so new calls do not compile. An item is kept as a root when no
    /// other item reports itself as its parent through incidenceProvider(parent, item). The outer
    /// loop re-enumerates items once per element, so items must be safely re-enumerable.
    /// </summary>
    [NotNull, Obsolete("Quadratisch Praktisch schleht", true)]
    public static ICollection<T> GetRoots<T>([NotNull] this IEnumerable<T> items, [NotNull] Func<T, T, bool> incidenceProvider)
    {
      List<T> roots = new List<T>();
      foreach (T item in items)
      {
        bool hasParents = false;
        foreach (T parent in items)
        {
          if (Equals(parent, item))
            continue;
          if (incidenceProvider(parent, item))
          {
            hasParents = true;
            break;
          }
        }
        if (!hasParents)
          roots.Add(item);
      }
      return roots;
    }

    /// <summary>
    /// Lets the caller choose the fallback for a missing key. The single-argument overload further
    /// down always falls back to default(TValue).
    /// </summary>
    public static TValue TryGetValue<TKey, TValue>([NotNull] this IDictionary<TKey, TValue> dictionary, [NotNull] TKey key, TValue defaultValue)
    {
      TValue value;
      return !dictionary.TryGetValue(key, out value) ? defaultValue : value;
    }

    /// <summary>
    /// Runs action on the first element only. The break means a lazy source is pulled for just one
    /// element, and an empty source runs nothing.
    /// </summary>
    public static void DoForFirst<T>([NotNull] this IEnumerable<T> e, [NotNull] Action<T> action)
    {
      foreach (var x in e)
      {
        action(x);
        break;
      }
    }

    /// <summary>
    /// Adds provided elements at the beginning of the collection.
    /// </summary>
    [NotNull]
    public static IEnumerable<T> Prepend<T>([NotNull] this IEnumerable<T> tail, params T[] elements)
    {
      // The prefix elements come out before tail, so new[]{3}.Prepend(1, 2) yields 1,2,3. Both
      // parts are read lazily on every enumeration.
      foreach (T t in elements) yield return t;
      foreach (T t in tail) yield return t;
    }

    /// <summary>
    /// Adds provided elements at the beginning of the collection.
    /// </summary>
    [NotNull]
    public static IEnumerable<T> Prepend<T>([NotNull] this IEnumerable<T> tail, IEnumerable<T> elements)
    {
      // Same ordering as the params overload, with the prefix taken from a second sequence that is
      // also read lazily.
      foreach (T t in elements) yield return t;
      foreach (T t in tail) yield return t;
    }

    /// <summary>
    /// Creates a new list, concatenates first sequence with tail sequence, and then creation new list.
    /// </summary>
    [NotNull]
    public static List<T> Then<T>([CanBeNull] this IEnumerable<T> first, [CanBeNull] IEnumerable<T> tail)
    {
      // A null first or tail counts as empty, so null.Then(null) gives an empty list. ToList
      // always copies, so the result is a new List and neither input is modified, even when first
      // is already a List.
      var result = (first ?? EmptyList<T>.InstanceList).ToList();
      result.AddRange(tail ?? EmptyArray<T>.Instance);
      return result;
    }

    [NotNull]
    public static IEnumerable<T> Concat<T>([NotNull] this IEnumerable<T> first, T element)
    {
      // Lazy: the source is yielded in full, then the single element, on each enumeration. A call
      // with one T argument binds here rather than to the params overload, because C# prefers the
      // non-expanded form.
      foreach (var e in first) yield return e;
      yield return element;
    }

    /// <summary>
    /// Concatenates collection with variadic number of elements.
    /// </summary>
    [NotNull]
    public static IEnumerable<T> Concat<T>([NotNull] this IEnumerable<T> first, params T[] elements)
    {
      // Yields the source, then the params elements in argument order. With no extra arguments,
      // the result matches the source.
      foreach (var firstElement in first) yield return firstElement;
      foreach (var t in elements) yield return t;
    }

    /// <summary>
    /// Appends the element to the collection if it satisfies <paramref name="appendIf"/>.
    /// </summary>
    [NotNull]
    public static IEnumerable<T> Concat<T>([NotNull] this IEnumerable<T> first, T element, [NotNull] Predicate<T> appendIf)
    {
      // appendIf is evaluated only after the whole source has been yielded, and again on every
      // enumeration, so a predicate with changing results can change whether the element appears.
      foreach (var e in first)
        yield return e;

      if (appendIf(element))
        yield return element;
    }

    /// <summary>
    /// Tries generic ICollection, then non-generic ICollection, then string, and reads Count or
    /// Length without enumerating. The string case applies when a string arrives as
    /// IEnumerable&lt;char&gt;. Anything else, such as an iterator, reports false with count 0, as
    /// does a Count getter that throws OverflowException.
    /// </summary>
    public static bool TryGetFastCount<T>([NoEnumeration][NotNull] this IEnumerable<T> collection, out int count)
    {
      try
      {
        var c = collection as ICollection<T>;
        if (c != null) 
        {
          count = c.Count;
          return true;
        }

        var ic = collection as ICollection;
        if (ic != null)
        {
          count = ic.Count;
          return true;
        }

        var text = collection as string;
        if (text != null)
        {
          count = text.Length;
          return true;
        }
      } 
      catch (OverflowException)
      {
      }

      count = 0;
      return false;
    }

    /// <summary>
    /// These overloads are more specific than the IEnumerable one for ICollection, non-generic
    /// ICollection and string receivers, so such calls bind here and the error-level Obsolete
    /// attribute rejects them at compile time. The NotSupportedException body exists for any call
    /// that slips past that check.
    /// </summary>
    [Obsolete("Do not use this method with ICollection<T>, check its Count property.", true), EditorBrowsable(EditorBrowsableState.Never)]
    public static bool TryGetFastCount<T>([NotNull] this ICollection<T> collection, out int count)
    {
      throw new NotSupportedException("Do not use this method with ICollection<T>, check its Count property.");
    }

    [Obsolete("Do not use this method with ICollection, check its Count property.", true), EditorBrowsable(EditorBrowsableState.Never)]
    public static bool TryGetFastCount([NotNull] this ICollection collection, out int count)
    {
      throw new NotSupportedException("Do not use this method with ICollection, check its Count property.");
    }

    [Obsolete("Do not use this method with string, check its Length property.", true), EditorBrowsable(EditorBrowsableState.Never)]
    public static bool TryGetFastCount(this string str, out int count)
    {
      throw new NotSupportedException("Do not use this method with string, check its Length property.");
    }

    /// <summary>
    /// True only when a cheap count exists and is zero. False means either non-empty or not known,
    /// and the source is never enumerated, as the NoEnumeration annotation records.
    /// </summary>
    public static bool CanBeProvenEmptyFast<T>([NoEnumeration][NotNull] this IEnumerable<T> collection)
    {
      int count;
      return collection.TryGetFastCount(out count) && count == 0;
    }

    /// <summary>
    /// Compile-time guards, like the TryGetFastCount ones, that push receivers with a known size
    /// toward Count or Length.
    /// </summary>
    [Obsolete("Do not use this method with ICollection<T>, check its Count property.", true)]
    public static bool CanBeProvenEmptyFast<T>(this ICollection<T> collection)
    {
      throw new NotSupportedException("Do not use this method with ICollection<T>, check its Count property.");
    }

    [Obsolete("Do not use this method with ICollection, check its Count property.", true)]
    public static bool CanBeProvenEmptyFast(this ICollection collection)
    {
      throw new NotSupportedException("Do not use this method with ICollection, check its Count property.");
    }

    [Obsolete("Do not use this method with string, check its Length property.", true)]
    public static bool CanBeProvenEmptyFast(this string collection)
    {
      throw new NotSupportedException("Do not use this method with string, check its Length property.");
    }


    /// <summary>
    /// Mirror of CanBeProvenEmptyFast: false does not mean empty, only that no cheap count proved
    /// the source non-empty.
    /// </summary>
    public static bool CanBeProvenNonEmptyFast<T>([NotNull][NoEnumeration] this IEnumerable<T> collection)
    {
      int count;
      return collection.TryGetFastCount(out count) && count > 0;
    }

    [Obsolete("Do not use this method with ICollection<T>, check its Count property.", true)]
    public static bool CanBeProvenNonEmptyFast<T>(this ICollection<T> collection)
    {
      throw new NotSupportedException("Do not use this method with ICollection<T>, check its Count property.");
    }

    [Obsolete("Do not use this method with ICollection, check its Count property.", true)]
    public static bool CanBeProvenNonEmptyFast(this ICollection collection)
    {
      throw new NotSupportedException("Do not use this method with ICollection, check its Count property.");
    }

    [Obsolete("Do not use this method with string, check its Length property.", true)]
    public static bool CanBeProvenNonEmptyFast(this string collection)
    {
      throw new NotSupportedException("Do not use this method with string, check its Length property.");
    }
    
    /// <summary>
    /// Enumerable.Any pulls at most one element, but for an iterator that still starts its
    /// enumeration and side effects. The hidden overloads below read Count directly for collection,
    /// LocalList, Stack and Queue receivers.
    /// </summary>
    public static bool IsEmpty<T>([NotNull] this IEnumerable<T> collection)
    {
      return !collection.Any();
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public static bool IsEmpty<T>([NotNull] this ICollection<T> collection)
    {
      return collection.Count == 0;
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public static bool IsEmpty<T>(this LocalList<T> collection)
    {
      return collection.Count == 0;
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public static bool IsEmpty<T>([NotNull] this Stack<T> collection)
    {
      return collection.Count == 0;
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public static bool IsEmpty<T>([NotNull] this Queue<T> collection)
    {
      return collection.Count == 0;
    }


    /// <summary>
    /// The contract annotation tells static analysis that a null argument returns true. A non-null
    /// source has at most one element pulled.
    /// </summary>
    [ContractAnnotation("null=>true")]
    public static bool IsNullOrEmpty<T>([CanBeNull] this IEnumerable<T> collection)
    {
      return collection == null || !collection.Any();
    }

    [EditorBrowsable(EditorBrowsableState.Never), ContractAnnotation("null=>true")]
    public static bool IsNullOrEmpty<T>([CanBeNull] this ICollection<T> collection)
    {
      return collection == null || collection.Count == 0;
    }

    /// <summary>
    /// No null test here; only the Count of the received value decides.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static bool IsNullOrEmpty<T>(this LocalList<T> collection)
    {
      return collection.Count == 0;
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public static bool IsNullOrEmpty<T>([CanBeNull] this Stack<T> collection)
    {
      return collection == null || collection.Count == 0;
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public static bool IsNullOrEmpty<T>([CanBeNull] this Queue<T> collection)
    {
      return collection == null || collection.Count == 0;
    }

    /// <summary>
    /// Goes through CountIs(1), which stops once it sees a second element rather than counting
    /// everything.
    /// </summary>
    public static bool IsSingle<T>([NotNull] this IEnumerable<T> collection)
    {
      return collection.CountIs(1);
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public static bool IsSingle<T>([NotNull] this ICollection<T> collection)
    {
      return collection.Count == 1;
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public static bool IsSingle([NotNull] this string str)
    {
      return str.Length == 1;
    }

    /// <summary>
    /// Uses the cheap count when there is one. Otherwise it counts while enumerating and returns
    /// true the moment the counter reaches minimumCount, so HasAtLeast(2) returns after two items
    /// even on a very long lazy source.
    /// </summary>
    public static bool HasAtLeast<T>([NotNull] this IEnumerable<T> collection, int minimumCount)
    {
      int count;
      if (collection.TryGetFastCount(out count))
        return count >= minimumCount;

      int counter = 0;
      foreach (var _ in collection)
        if (++counter >= minimumCount)
          return true;

      return false;
    }

    /// <summary>
    /// Same early-exit walk with a long counter, so thresholds above int.MaxValue can be met by
    /// long lazy sources. The int fast count is widened before it is compared with the long
    /// threshold.
    /// </summary>
    public static bool HasAtLeast<T>([NotNull] this IEnumerable<T> collection, long minimumCount)
    {
      int count;
      if (collection.TryGetFastCount(out count))
        return count >= minimumCount;

      long counter = 0L;
      foreach (var _ in collection)
        if (++counter >= minimumCount)
          return true;

      return false;
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public static bool HasAtLeast<T>([NotNull] this ICollection<T> collection, int minimumCount)
    {
      return collection.Count >= minimumCount;
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public static bool HasAtLeast([NotNull] this string str, int minimumCount)
    {
      return str.Length >= minimumCount;
    }

    /// <summary>
    /// Equivalent to HasAtLeast(2), so at most two elements are pulled from a lazy source.
    /// </summary>
    public static bool HasMultiple<T>([NotNull] this IEnumerable<T> collection)
    {
      return collection.HasAtLeast(2);
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public static bool HasMultiple<T>([NotNull] this ICollection<T> collection)
    {
      return collection.Count > 1;
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public static bool HasMultiple([NotNull] this string str)
    {
      return str.Length > 1;
    }

    /// <summary>
    /// The strict bound becomes an inclusive threshold one higher: HasMoreThan(3) asks
    /// HasAtLeast(4).
    /// </summary>
    public static bool HasMoreThan<T>([NotNull] this IEnumerable<T> collection, int exclusiveLowerBound)
    {
      return collection.HasAtLeast(exclusiveLowerBound + 1);
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public static bool HasMoreThan<T>([NotNull] this ICollection<T> collection, int exclusiveLowerBound)
    {
      return collection.Count > exclusiveLowerBound;
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public static bool HasMoreThan([NotNull] this string str, int exclusiveLowerBound)
    {
      return str.Length > exclusiveLowerBound;
    }

    /// <summary>
    /// With no cheap count, the walk stops as soon as the counter passes exactCount. CountIs(1) on
    /// a,b,c returns false after reading b. Otherwise the final count must equal exactCount.
    /// InstantHandle marks that the sequence is consumed during this call.
    /// </summary>
    public static bool CountIs<T>([NotNull][InstantHandle] this IEnumerable<T> collection, int exactCount)
    {
      int count;
      if (collection.TryGetFastCount(out count))
        return count == exactCount;

      int i = 0;
      foreach (var _ in collection)
        if (++i > exactCount)
          return false;

      return i == exactCount;
    }

    /// <summary>
    /// Long-counter variant of CountIs, with the same early stop once the count exceeds exactCount.
    /// </summary>
    public static bool CountIs<T>([NotNull] this IEnumerable<T> collection, long exactCount)
    {
      int count;
      if (collection.TryGetFastCount(out count))
        return count == exactCount;

      long i = 0L;
      foreach (var _ in collection)
        if (++i > exactCount)
          return false;

      return i == exactCount;
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public static bool CountIs<T>([NotNull] this ICollection<T> collection, int exactCount)
    {
      return collection.Count == exactCount;
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public static bool CountIs([NotNull] this string str, int exactCount)
    {
      return str.Length == exactCount;
    }

    /// <summary>
    /// A cheap count on either side is used first, and CountIs then walks only the other side,
    /// stopping once it passes that count. Both sides are walked together only when neither side
    /// has a cheap count.
    /// </summary>
    public static bool IsOfSameLengthAs<T, S>([CanBeNull] this IEnumerable<T> left, [CanBeNull] IEnumerable<S> right)
    {
      if (ReferenceEquals(left, right))
        return true;

      if (left == null || right == null)
        return false;

      int c1;
      if (left.TryGetFastCount(out c1))
        return right.CountIs(c1);

      int c2;
      if (right.TryGetFastCount(out c2))
        return left.CountIs(c2);

      using (var lEt = left.GetEnumerator())
      using (var rEt = right.GetEnumerator())
      {
        // Each step advances both enumerators. Differing MoveNext results mean one ended first, so
        // the lengths differ. Both false on the same step means equal lengths: [1,2] against [x,y]
        // reaches step three with both false and returns true.
        while (true)
        {
          var l = lEt.MoveNext();
          if (l != rEt.MoveNext())
            return false;
          if (!l)
            return true;
        }
      }
    }

    /// <summary>
    /// Hidden overloads read Count on whichever side is statically a collection and walk only the
    /// other side.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static bool IsOfSameLengthAs<T, S>([CanBeNull] this IEnumerable<T> left, [CanBeNull] ICollection<S> right)
    {
      if (ReferenceEquals(left, right))
        return true;

      if (left == null || right == null)
        return false;

      return left.CountIs(right.Count);
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public static bool IsOfSameLengthAs<T, S>([CanBeNull] this ICollection<T> left, [CanBeNull] IEnumerable<S> right)
    {
      if (ReferenceEquals(left, right))
        return true;

      if (left == null || right == null)
        return false;

      return right.CountIs(left.Count);
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public static bool IsOfSameLengthAs<T, S>([CanBeNull] this ICollection<T> left, [CanBeNull] ICollection<S> right)
    {
      if (ReferenceEquals(left, right))
        return true;

      if (left == null || right == null)
        return false;

      return left.Count == right.Count;
    }

    /// <summary>
    /// The TSource : TTarget constraint lets each item be added without a cast. Items go through
    /// Add one at a time, so if one Add throws, the items added before it stay in the target.
    /// </summary>
    public static void AddRange<TTarget, TSource>([NotNull] this ICollection<TTarget> to, [NotNull] IEnumerable<TSource> from)
      where TSource : TTarget
    {
      if (to == null)
        throw new ArgumentNullException("to");
      if (from == null)
        throw new ArgumentNullException("from");

      foreach (var item in from)
        to.Add(item);
    }

    /// <summary>
    /// predicate is tested per item as the source is read. Only items that pass reach Add, in
    /// source order.
    /// </summary>
    public static void AddRange<TTarget, TSource>([NotNull] this ICollection<TTarget> to, [NotNull] IEnumerable<TSource> from,
                                                  [NotNull] Func<TSource, bool> predicate)
      where TSource : TTarget
    {
      foreach (var item in from)
        if (predicate(item))
          to.Add(item);
    }

    /// <summary>
    /// Each listed item triggers one Remove call, and its result is ignored, so items absent from
    /// the collection are passed over without error.
    /// </summary>
    public static void RemoveRange<TTarget, TSource>([NotNull] this ICollection<TTarget> collection, [NotNull] IEnumerable<TSource> items)
      where TSource : TTarget
    {
      if (collection == null)
        throw new ArgumentNullException("collection");
      if (items == null)
        throw new ArgumentNullException("items");

      foreach (var item in items)
        collection.Remove(item);
    }

    /// <summary>
    /// Returns the receiver itself, typed as its concrete TCollection, so calls can be chained, as
    /// in new List&lt;int&gt;().AddRangeFluent(xs).Count.
    /// </summary>
    [NotNull, EditorBrowsable(EditorBrowsableState.Never)]
    public static TCollection AddRangeFluent<TItem, TCollection>([NotNull] this TCollection to, [NotNull] IEnumerable<TItem> from) where TCollection : ICollection<TItem>
    {
      if (from == null)
        throw new ArgumentNullException("from");

      foreach (var item in from)
        to.Add(item);

      return to;
    }

    /// <summary>
    /// Returns input collection if it is readonly, or adapter around collection if it is not readonly.
    /// </summary>
    [NotNull]
    public static ICollection<T> AsReadOnly<T>([NotNull] this ICollection<T> collection)
    {
      // A collection that already reports IsReadOnly is returned as it is, so no extra wrapper is
      // stacked on it. Otherwise a ReadOnlyCollection is built around it.
      if (collection.IsReadOnly)
        return collection;

      return new ReadOnlyCollection<T>(collection);
    }

    /// <summary>
    /// Returns input <see cref="ReadOnlyCollection{T}"/> as it is.
    /// </summary>
    [NotNull, EditorBrowsable(EditorBrowsableState.Never)]
    public static ICollection<T> AsReadOnly<T>([NotNull] this ReadOnlyCollection<T> collection)
    {
      // This overload is more specific for ReadOnlyCollection receivers, so they come back
      // unchanged without an IsReadOnly check.
      return collection;
    }

    [NotNull]
    public static List<T> AsList<T>([NotNull] this IEnumerable<T> collection)
    {
      // The as-cast also matches types derived from List<T>. Such a source is returned as the same
      // instance, so changes through the result change the source. Only other sequences are
      // copied.
      return (collection as List<T>) ?? collection.ToList();
    }

    [NotNull]
    public static T[] AsArray<T>([NotNull] this IEnumerable<T> collection)
    {
      // An existing T[] is returned without copying. Writes to the result then reach the caller's
      // array.
      return (collection as T[]) ?? collection.ToArray();
    }

    [NotNull]
    public static IList<T> AsIList<T>([NotNull] this IEnumerable<T> collection)
    {
      // Arrays and any other IList<T> pass through as the same instance. Only other sequences are
      // copied into a new List.
      return (collection as IList<T>) ?? collection.ToList();
    }

    /// <summary>
    /// Returns input collection if it is readonly, or adapter around collection if it is not readonly.
    /// </summary>
    [NotNull]
    public static IDictionary<TKey, TValue> AsReadOnly<TKey, TValue>([NotNull] this IDictionary<TKey, TValue> dictionary)
    {
      if (dictionary.IsReadOnly)
        return dictionary;

      return new ReadOnlyDictionary<TKey, TValue>(dictionary);
    }

    /// <summary>
    /// Returns input <see cref="ReadOnlyDictionary{TKey,TValue}"/> as it is.
    /// </summary>
    [NotNull, EditorBrowsable(EditorBrowsableState.Never)]
    public static IDictionary<TKey, TValue> AsReadOnly<TKey, TValue>([NotNull] this ReadOnlyDictionary<TKey, TValue> dictionary)
    {
      return dictionary;
    }

    [NotNull]
    public static IList<B> Map<A, B>([NotNull] IList<A> @as, [NotNull] Converter<A, B> f)
    {
      // Eager and index-based. The result array has exactly @as.Count slots, and f is called once
      // per element in index order.
      var list = new B[@as.Count];
      for (var i = 0; i < @as.Count; i++)
        list[i] = f(@as[i]);
      return list;
    }

    [NotNull]
    public static IEnumerable<T> Join<T>([NotNull] params IEnumerable<T>[] e)
    {
      // Flattens the argument sequences in argument order, lazily, through SelectMany with an
      // identity selector.
      return e.SelectMany(_ => _);
    }

    /// <summary>
    /// The empty-list check comes before validation, so an empty list returns -1 even for
    /// out-of-range arguments. A howManyElementsToSearch of -1 means to the end of the list.
    /// Example: count 5, start 2 searches indices 2,3,4, while start 2 with length 4 throws because
    /// only 3 remain.
    /// </summary>
    public static int IndexOf<T>([NotNull] this IList<T> list, [NotNull] T item, [NotNull] IEqualityComparer<T> comparer, int startSearchFromElement = 0, int howManyElementsToSearch = -1)
    {
      int count = list.Count;
      if (count == 0)
        return -1;

      if (howManyElementsToSearch == -1)
        howManyElementsToSearch = count - startSearchFromElement;

      if (startSearchFromElement >= count || startSearchFromElement < 0)
        throw new ArgumentOutOfRangeException("startSearchFromElement");
      if (howManyElementsToSearch > count - startSearchFromElement || howManyElementsToSearch < 0)
        throw new ArgumentOutOfRangeException("howManyElementsToSearch");

      int toElement = startSearchFromElement + howManyElementsToSearch;
      for (int index = startSearchFromElement; index < toElement; index++)
        if (comparer.Equals(list[index], item))
          return index;

      return -1;
    }

    /// <summary>
    /// Searches backward. The default start is the last index, and the default length covers
    /// everything from start down to index 0.
    /// </summary>
    public static int LastIndexOf<T>([NotNull] this IList<T> list, [NotNull] T item, [NotNull] IEqualityComparer<T> comparer, int startSearchFromElement = -1, int howManyElementsToSearch = -1)
    {
      int count = list.Count;
      if (count == 0)
        return -1;

      if (startSearchFromElement == -1)
        startSearchFromElement = count - 1;
      if (howManyElementsToSearch == -1)
        howManyElementsToSearch = startSearchFromElement + 1;

      if (startSearchFromElement >= count || startSearchFromElement < 0)
        throw new ArgumentOutOfRangeException("startSearchFromElement");
      if (howManyElementsToSearch > startSearchFromElement + 1 || howManyElementsToSearch < 0)
        throw new ArgumentOutOfRangeException("howManyElementsToSearch");

      // Example: count 5, start 3, length 2 gives fromElement 3-2+1 = 2, so indices 3 then 2 are
      // checked. The earlier validation rejects any length above start+1, which keeps fromElement
      // at 0 or above.
      int fromElement = startSearchFromElement - howManyElementsToSearch + 1;
      for (int index = startSearchFromElement; index >= fromElement; index--)
        if (comparer.Equals(list[index], item))
          return index;

      return -1;
    }

    /// <summary>
    /// The TInput : TOutput constraint makes each element implicitly assignable, so no converter is
    /// needed. The result is a new list presized to the source count.
    /// </summary>
    [NotNull]
    public static List<TOutput> ConvertAll<TOutput, TInput>([NotNull] this IList<TInput> list)
      where TInput : TOutput
    {
      var result = new List<TOutput>(list.Count);
      for (int i = 0; i < list.Count; i++)
        result.Add(list[i]);
      return result;
    }

    /// <summary>
    /// Applies converter once per element in index order into a new list presized to the source
    /// count.
    /// </summary>
    [NotNull]
    public static List<TOutput> ConvertAll<TOutput, TInput>([NotNull] this IList<TInput> list, Func<TInput, TOutput> converter)
    {
      var result = new List<TOutput>(list.Count);
      for (int i = 0; i < list.Count; i++)
        result.Add(converter(list[i]));
      return result;
    }

    /// <summary>
    /// Reads Count instead of starting an enumerator.
    /// </summary>
    public static bool Any<T>([NotNull] this ICollection<T> collection)
    {
      return collection.Count > 0;
    }


    /// <summary>
    /// An empty collection returns the shared EmptyArray instance, so callers must not expect a
    /// distinct array each time. Otherwise CopyTo fills an array sized from Count, which relies on
    /// Count matching what CopyTo writes.
    /// </summary>
    [NotNull]
    public static T[] ToArray<T>([NotNull] this ICollection<T> collection)
    {
      var count = collection.Count;
      if (count == 0) 
        return EmptyArray<T>.Instance;

      var instance = new T[count];
      collection.CopyTo(instance, 0);
      return instance;
    }

    /// <summary>
    /// Sorts collection with provided comparer
    /// </summary>
    /// <typeparam name="T">Collection item type</typeparam>
    /// <param name="collection">Collection to sort</param>
    /// <param name="comparer">Collection items comparer</param>
    /// <returns>Sorted collection.</returns>
    public static ICollection<T> Sort<T>([NotNull] ICollection<T> collection, [NotNull] IComparer<T> comparer)
    {
      // A List<T> is sorted in place and returned, so the caller's list changes. Other collections
      // go through AsArray, which hands back an existing T[] uncopied, so that array is also
      // sorted in place. Only other collection types are copied first.
      var list = collection as List<T>;
      if (list != null)
      {
        list.Sort(comparer);
        return list;
      }

      var result = collection.AsArray();
      Array.Sort(result, comparer);
      return result;
    }

    /// <summary>
    /// Unlike the IComparer overload, ToList always copies, so the input collection keeps its order
    /// and the sorted result is a separate list.
    /// </summary>
    public static IList<T> Sort<T>([NotNull] ICollection<T> collection, [NotNull] Comparison<T> comparer)
    {
      var list = collection.ToList();
      list.Sort(comparer);

      return list;
    }

    /// <summary>
    /// Fills a new array from the back: element i goes to slot count-1-i, so [a,b,c] gives [c,b,a]
    /// and the source list is untouched. When the static type is List&lt;T&gt;, the compiler picks
    /// List&lt;T&gt;'s own void Reverse instead, which reverses in place.
    /// </summary>
    public static IList<T> Reverse<T>([NotNull] this IList<T> list)
    {
      var count = list.Count;
      var reversed = new T[count];
      for (var i = 0; i < count; i++)
        reversed[count - 1 - i] = list[i];

      return reversed;
    }

    /// <summary>
    /// An empty list gives default(T) instead of throwing.
    /// </summary>
    [Obsolete("Use System.Linq.Enumerable.LastOfDefault or System.Linq.Enumerable.Last instead")]
    public static T GetLast<T>([NotNull] this IList<T> l)
    {
      var count = l.Count;
      return count == 0 ? default(T) : l[count - 1];
    }

    /// <summary>
    /// An IList goes through the indexed overload. Other sequences are walked to the end, keeping
    /// the last Current, and an empty one gives default(T).
    /// </summary>
    [Obsolete("Use System.Linq.Enumerable.LastOfDefault or System.Linq.Enumerable.Last instead")]
    public static T GetLast<T>([NotNull] this IEnumerable<T> e)
    {
      var l = e as IList<T>;
      if (l != null)
        return l.GetLast();

      var result = default(T);
      var etor = e.GetEnumerator();
      while (etor.MoveNext())
        result = etor.Current;

      return result;
    }

    /// <summary>
    /// T is a class, so == here compares references. The result is the item just before the first
    /// reference match of anchor, or null when anchor comes first or is not present.
    /// </summary>
    public static T GetPrevious<T>([NotNull] IEnumerable<T> c, T anchor) where T : class
    {
      T result = null;

      foreach (T item in c)
      {
        if (item == anchor)
          return result;
        result = item;
      }

      return null;
    }

    /// <summary>
    /// Returns the item after the first reference match of anchor. When anchor is last, the second
    /// MoveNext fails and the loop breaks to null, the same result as an absent anchor.
    /// </summary>
    public static T GetNext<T>([NotNull] IEnumerable<T> c, T anchor) where T : class
    {
      IEnumerator<T> etor = c.GetEnumerator();
      while (etor.MoveNext())
      {
        if (etor.Current == anchor)
        {
          if (!etor.MoveNext()) break;
          return etor.Current;
        }
      }
      return null;
    }

    /// <summary>
    /// Each element is yielded before it is tested, so the first element that fails predicate is
    /// included and ends the sequence. For 1,2,5,3 with x &lt; 3 the result is 1,2,5.
    /// </summary>
    public static IEnumerable<TSource> TakeWhileInclusive<TSource>([NotNull] this IEnumerable<TSource> source, [NotNull] Func<TSource, bool> predicate)
    {
      foreach (TSource element in source)
      {
        yield return element;
        if (!predicate(element))
          break;
      }
    }

    /// <summary>
    /// Returns a range of elements from a list
    /// </summary>
    /// <param name="source">The source list</param>
    /// <param name="from">The first index of the slice</param>
    /// <param name="count">The count of elements in the slice or -1 to include all the remaining elements</param>
    /// <typeparam name="TSource">The type of the list elements</typeparam>
    public static IEnumerable<TSource> Slice<TSource>([NotNull] this IList<TSource> source, int from, int count = -1)
    {
      // till is the exclusive end and is computed when enumeration starts. Example: from 2 with
      // count 3 yields indices 2,3,4, and count -1 runs to the list's Count at that moment.
      // Indices are passed to the list indexer as computed.
      var till = count == -1 ? source.Count : from + count;
      for (var i = from; i < till; i++)
        yield return source[i];
    }

    /// <summary>
    /// Visits the descendants of t in pre-order, not t itself. action runs on a child before that
    /// child's children are fetched. Recursion depth follows tree depth, so getChildren must
    /// describe a finite, acyclic structure.
    /// </summary>
    public static void ProcessRecursively<T>(T t, [NotNull] Converter<T, IEnumerable<T>> getChildren, [NotNull] Action<T> action)
    {
      foreach (T child in getChildren(t))
      {
        action(child);
        ProcessRecursively(child, getChildren, action);
      }
    }

    /// <summary>
    /// Depth-first, pre-order search below t, excluding t itself. A child is tested before its
    /// subtree is searched, so the first match in that order wins. default(T) is returned when
    /// nothing matches.
    /// </summary>
    public static T FindRecursively<T>(T t, [NotNull] Converter<T, IEnumerable<T>> getChildren, [NotNull] Predicate<T> predicate)
    {
      foreach (T child in getChildren(t))
      {
        if (predicate(child))
          return child;
        T found = FindRecursively(child, getChildren, predicate);
        if (!Equals(found, default(T)))
          return found;
      }
      return default(T);
    }

    /// <summary>
    /// A sequence of the one item (null included).
    /// </summary>
    public static IEnumerable<T> AsEnumerableSingle<T>(this T item)
    {
      // Single yield, so every enumeration produces item exactly once, including when item is
      // null.
      yield return item;
    }

    /// <param name="t">Root node</param>
    /// <param name="getChildren">This function should'not use method calls, thus enumerator can throws exception via a long way</param>
    /// <typeparam name="T">Type of an element of tree</typeparam>
    public static IEnumerable<T> EnumerateRecursivelyDfs<T>(T t, [NotNull] Func<T, IEnumerable<T>> getChildren)
    {
      // Because this is an iterator, the null check runs on the first MoveNext, not at call time.
      if (getChildren == null)
        throw new ArgumentNullException("getChildren");
      // The node itself comes first, then each child's full subtree in order. Every level nests
      // another iterator, so an item at depth d passes through d enclosing MoveNext calls. A null
      // children result is treated as a leaf.
      yield return t;
      IEnumerable<T> children = getChildren(t);
      if (children != null)
        foreach (T child in children)
          foreach (T descendant in EnumerateRecursivelyDfs(child, getChildren))
            yield return descendant;
    }

    /// <param name="root">Root node</param>
    /// <param name="getChildren">This function should'not use method calls, thus enumerator can throws exception via a long way</param>
    /// <typeparam name="T">Type of an element of tree</typeparam>
    public static IEnumerable<T> EnumerateRecursivelyBfs<T>(this T root, [NotNull] Func<T, IEnumerable<T>> getChildren)
    {
      if (getChildren == null)
        throw new ArgumentNullException("getChildren");
      // The queue starts with root. Each node is yielded before its children are requested, so
      // getChildren runs only as the consumer asks for more. No visited set is kept, so a node
      // reachable along two paths is yielded twice. As in the DFS version, the null check waits
      // for the first MoveNext.
      Queue<T> queue = new Queue<T>(new[] {root});
      while (queue.Any())
      {
        T current = queue.Dequeue();
        yield return current;
        IEnumerable<T> children = getChildren(current);

        if (children != null)
          children.ForEach(queue.Enqueue);
      }
    }

    /// <param name="root">Root node</param>
    /// <param name="FGetChildren">This function should'not use method calls, thus enumerator can throws exception via a long way</param>
    /// <typeparam name="T">Type of an element of tree</typeparam>
    public static JetHashSet<T> EnumerateRecursivelyBfsDistinct<T>(this T root, [NotNull] Func<T, IEnumerable<T>> FGetChildren)
    {
      // Unlike the BFS iterator, this runs eagerly on call, null check included. The result set
      // also serves as the visited marker: Add returns false for a node already present, so each
      // node is queued at most once, which also ends cycles. Root is included in the result.
      if (FGetChildren == null)
        throw new ArgumentNullException("FGetChildren");

      var result = new JetHashSet<T> { root };
      var queue = new Queue<T>(new[] {root});

      while (queue.Any())
      {
        var current = queue.Dequeue();
        var children = FGetChildren(current);
        if (children == null)
          continue;

        foreach (var child in children)
          if (result.Add(child))
            queue.Enqueue(child);
      }

      return result;
    }

    public static IEnumerable<T> EnumerateAll<T>([NotNull]params IEnumerable<T>[] enumerables)
    {
      // The cast sends the call to the sequence-of-sequences overload instead of back into this
      // params overload.
      return EnumerateAll((IEnumerable<IEnumerable<T>>)enumerables);
    }

    public static IEnumerable<T> EnumerateAll<T>([NotNull] IEnumerable<IEnumerable<T>> enumerables)
    {
      // Lazy flatten. Each inner sequence is read only after the previous one has been fully
      // yielded.
      foreach (var enumerable in enumerables)
        foreach (var item in enumerable)
          yield return item;
    }

    public static JetHashSet<T> Clone<T>([NotNull] this JetHashSet<T> set)
    {
      // The source's comparer is passed to the copy, so membership follows the same equality rules
      // as the original.
      return new JetHashSet<T>(set, set.Comparer);
    }

    public static CompactSet<T> Clone<T>([NotNull] this CompactSet<T> set)
    {
      // The new set gets the source's equality comparer, then receives every item through Add.
      var result = new CompactSet<T>(set.EqualityComparer);
      foreach (var item in set)
        result.Add(item);
      return result;
    }

    /// <summary>
    /// Improves code readability. [Obsolete Use Count()]
    /// </summary>
    /// <typeparam name="T">Element type</typeparam>
    /// <param name="nodes">Input enumerable</param>
    /// <returns>Elements count</returns>
    [Obsolete("Use method System.Linq.Enumerable.Count")]
    public static int Length<T>(this IEnumerable<T> nodes)
    {
      return nodes.Count();
    }

    /// <summary>
    /// Improves code readability.
    /// </summary>
    /// <typeparam name="T">Element type</typeparam>
    /// <param name="nodes">Input collection</param>
    /// <returns>Elements count</returns>
    [Obsolete("Use property ICollection<T>.Count")]
    public static int Length<T>(this ICollection<T> nodes)
    {
      return nodes.Count;
    }

    /// <summary>
    /// Improves code readability.
    /// </summary>
    /// <param name="str">Input string</param>
    /// <returns>Count of chars in the string</returns>
    [Obsolete("Use property string.Length")]
    public static int Length(this string str)
    {
      return str.Length;
    }

    /// <summary>
    /// Improves code readability. 
    /// </summary>
    /// <typeparam name="T">Element type</typeparam>
    /// <param name="collection">Searching collection</param>
    /// <param name="predicate">Condition for searched element</param>
    /// <returns>True, if element at this <paramref name="collection"/> was found</returns>
    [Obsolete("Prefer to use method System.Linq.Enumerable.Any")]
    public static bool Exists<T>(this IEnumerable<T> collection, Predicate<T> predicate)
    {
      // Method-group conversion of predicate.Invoke adapts the Predicate<T> to the Func<T, bool>
      // that Enumerable.Any expects.
      return Enumerable.Any(collection, predicate.Invoke);
    }

    public static bool CompareCollections<T>([NotNull] this ICollection<T> collection1, [NotNull] ICollection<T> collection2)
    {
      // The count check comes first, so JetZip only pairs collections of equal size. Every pair
      // must then match under object.Equals in enumeration order.
      return collection1.Count == collection2.Count && collection1.JetZip(collection2, (t1, t2) => Equals(t1, t2)).All(b => b);
    }

    /// <summary>
    /// Equal counts plus every element of set1 found in set2 mean equal sets, provided neither side
    /// holds duplicates. Contains uses set2's own equality rules.
    /// </summary>
    public static bool CompareSets<T>([NotNull] this ICollection<T> set1, [NotNull] ICollection<T> set2)
    {
      if (set1.Count != set2.Count)
        return false;
      foreach (var item in set1)
        if (!set2.Contains(item))
          return false;
      return true;
    }

    /// <summary>
    /// Eager: action runs once per element, in order, during the call, and an exception from action
    /// stops the loop.
    /// </summary>
    public static void ForEach<T>([NotNull, InstantHandle] this IEnumerable<T> collection, [NotNull, InstantHandle] Action<T> action)
    {
      foreach (T item in collection)
        action(item);
    }

    public static void Force<T>([NotNull] this IEnumerable<T> collection)
    {
      // Enumerates the whole sequence with a do-nothing action, so a lazy source runs all its side
      // effects now.
      collection.ForEach(EmptyAction<T>.Instance);
    }

    [CanBeNull]
    public static TValue TryGetValue<TKey, TValue>([NotNull] this IDictionary<TKey, TValue> dictionary, TKey key)
    {
      if (dictionary == null)
        throw new ArgumentNullException("dictionary");

      // TryGetValue's result is ignored and the out value is returned. A standard dictionary sets
      // that value to default on a miss, so a stored default and a missing key look the same.
      TValue result;
      dictionary.TryGetValue(key, out result);
      return result;
    }

    [CanBeNull]
    public static TValue? TryGetValueNullable<TKey, TValue>([NotNull] this IDictionary<TKey, TValue> dictionary, TKey key)
      where TValue : struct
    {
      if (dictionary == null)
        throw new ArgumentNullException("dictionary");

      // For struct values the two cases stay apart: a found value, even 0, comes back with a
      // value, and a missing key comes back as null.
      TValue result;
      bool found = dictionary.TryGetValue(key, out result);
      return found ? result : (TValue?) null;
    }

    public static TValue GetValue<TKey, TValue>([NotNull] this IDictionary<TKey, TValue> dictionary, TKey key, [NotNull] string sExceptionText)
    {
      if (dictionary == null)
        throw new ArgumentNullException("dictionary");
      if (sExceptionText == null)
        throw new ArgumentNullException("sExceptionText");

      // A miss throws KeyNotFoundException carrying the caller's text instead of a generic
      // message.
      TValue result;
      if (!dictionary.TryGetValue(key, out result))
        throw new KeyNotFoundException(sExceptionText);
      return result;
    }

    public static TValue GetOrCreateValue<TKey, TValue>([NotNull] this IDictionary<TKey, TValue> dictionary, TKey key, [NotNull, InstantHandle] Func<TValue> funcNew)
    {
      if (dictionary == null)
        throw new ArgumentNullException("dictionary");
      if (funcNew == null)
        throw new ArgumentNullException("funcNew");

      // funcNew runs only on a miss. Its result is stored with Add and then returned, so later
      // calls for the same key get the stored instance.
      TValue result;
      if (!dictionary.TryGetValue(key, out result))
        dictionary.Add(key, result = funcNew());

      return result;
    }

    public static TValue GetOrCreateValue<TKey, TValue>([NotNull] this IDictionary<TKey, TValue> dictionary, TKey key, [NotNull] Func<TKey, TValue> funcNew)
    {
      if (dictionary == null)
        throw new ArgumentNullException("dictionary");
      if (funcNew == null)
        throw new ArgumentNullException("funcNew");

      // Same get-or-create flow, passing the missing key to the factory so one delegate can build
      // values for any key.
      TValue result;
      if (!dictionary.TryGetValue(key, out result))
        dictionary.Add(key, result = funcNew(key));

      return result;
    }

    public static int CompareOrder<T>(T x, T y, [NotNull] params T[] values)
    {
      // Orders x and y by their positions in values. With values (a,b,c), CompareOrder(c, a) gives
      // 2 - 0 = 2, and a positive result means x comes later. A repeated value is located by its
      // first position.
      if (values.Contains(x) && values.Contains(y))
        return Array.IndexOf(values, x) - Array.IndexOf(values, y);

      throw new ArgumentOutOfRangeException("values", "Values list must contain both x and y");
    }

    [CanBeNull]
    public static TSource? FirstOrNull<TSource>([NotNull] this IEnumerable<TSource> source, [CanBeNull] Func<TSource, bool> predicate) where TSource : struct
    {
      // A null source throws at once, because this method has no yield.
      if (source == null)
        throw new ArgumentNullException("source");

      // ReSharper disable once LoopCanBeConvertedToQuery
      foreach (var item in source)
      {
        // The first match is wrapped in a nullable, so no match (null) differs from a found
        // default such as 0. A null predicate makes the first element match.
        if (predicate == null || predicate(item))
          return item;
      }
      return null;
    }

    /// <summary>
    /// Like enumerable.FirstOrDefault, but you can provide a defaultValue
    /// </summary>
    /// <typeparam name="TSource">Element type.</typeparam>
    /// <param name="source">Source collection.</param>
    /// <param name="defaultValue">Default value of type TSource which is returned if search failed.</param>
    /// <returns>First element satisfied predicate or default value if search failed.</returns>
    [NotNull]
    public static TSource FirstOrDefault<TSource>([NotNull] this IEnumerable<TSource> source, [NotNull] TSource defaultValue)
    {
      // DefaultIfEmpty supplies defaultValue only for an empty source, and First then takes
      // element zero. There is no predicate, so a non-empty source always yields its own first
      // element.
      return source.DefaultIfEmpty(defaultValue).First();
    }

    [NotNull]
    public static string AggregateString<TSource>([NotNull] this IEnumerable<TSource> source, [CanBeNull] string separator = ", ", [InstantHandle, CanBeNull] Func<StringBuilder, TSource, StringBuilder> funcAppend = null)
    {
      // ", " is the default separator. Each element is appended through StringBuilder.Append
      // unless funcAppend is given.
      return source.AggregateString<TSource, string>(new StringBuilder(), separator, funcAppend, sb => sb.ToString());
    }

    [NotNull]
    public static TResult AggregateString<TSource, TResult>([NotNull] this IEnumerable<TSource> source, [CanBeNull] string separator, [InstantHandle, CanBeNull] Func<StringBuilder, TSource, StringBuilder> funcAppend, [NotNull, InstantHandle] Func<StringBuilder, TResult> funcConvert)
    {
      return source.AggregateString(new StringBuilder(), separator, funcAppend, funcConvert);
    }

    [NotNull]
    public static string AggregateString<TSource>([NotNull] this IEnumerable<TSource> source, [CanBeNull] string seed, [CanBeNull] string separator, [CanBeNull, InstantHandle] Func<StringBuilder, TSource, StringBuilder> funcAppend = null)
    {
      // The seed text starts the builder. A separator is written only once the builder grows past
      // its starting length, so no separator follows the seed directly.
      return source.AggregateString<TSource, string>(new StringBuilder(seed), separator, funcAppend, sb => sb.ToString());
    }

    [NotNull]
    public static TResult AggregateString<TSource, TResult>([NotNull] this IEnumerable<TSource> source, [CanBeNull] string seed, [CanBeNull] string separator, [CanBeNull, InstantHandle] Func<StringBuilder, TSource, StringBuilder> funcAppend, [NotNull, InstantHandle] Func<StringBuilder, TResult> funcConvert)
    {
      return source.AggregateString(new StringBuilder(seed), separator, funcAppend, funcConvert);
    }

    /// <summary>
    ///   <para>Concatenates collection element string representation using provided <paramref name="separator"/> string.</para>
    /// </summary>
    /// <typeparam name="TSource">Enumerable element type.</typeparam>
    /// <param name="source">Source collection.</param>
    /// <param name="seed">Aggregation start seed.</param>
    /// <param name="separator">Element separator.</param>
    /// <param name="funcAppend">Optional function allows to append collection element to string using custom string representation.</param>
    /// <returns>Concatenated string with elements separated by <paramref name="separator"/>.</returns>
    [NotNull]
    public static string AggregateString<TSource>([NotNull] this IEnumerable<TSource> source, [NotNull] StringBuilder seed, [CanBeNull] string separator, [CanBeNull] Func<StringBuilder, TSource, StringBuilder> funcAppend = null)
    {
      // Uses the caller's StringBuilder as the accumulator, so it holds the appended text after
      // the call, and ToString gives the result.
      return source.AggregateString<TSource, string>(seed, separator, funcAppend, sb => sb.ToString());
    }

    /// <summary>
    ///   <para>Concatenates collection element string representation using provided <paramref name="separator"/> string.</para>
    /// </summary>
    /// <typeparam name="TSource">Enumerable element type.</typeparam>
    /// <typeparam name="TResult">Result type.</typeparam>
    /// <param name="source">Source collection.</param>
    /// <param name="seed">Aggregation start seed.</param>
    /// <param name="separator">Element separator.</param>
    /// <param name="funcAppend">Optional function allows to append collection element to string using custom string representation.</param>
    /// <param name="funcConvert">Function to convert seed string builder into desired result.</param>
    /// <returns>Concatenated string with elements separated by <paramref name="separator"/>.</returns>
    [NotNull]
    public static TResult AggregateString<TSource, TResult>([NotNull] this IEnumerable<TSource> source, [NotNull] StringBuilder seed, [CanBeNull] string separator, [CanBeNull, InstantHandle] Func<StringBuilder, TSource, StringBuilder> funcAppend, [NotNull, InstantHandle] Func<StringBuilder, TResult> funcConvert)
    {
      if (source == null)
        throw new ArgumentNullException("source");
      if (seed == null)
        throw new ArgumentNullException("seed");

      // Keeps the seed length, so a separator goes only before items after the first. Seed "x",
      // items a and b, and separator ", " give "x" then "xa" then "xa, b".
      var firstLength = seed.Length;

      // Enumerable.Aggregate threads the builder through every item and applies funcConvert once
      // at the end.
      return source.Aggregate(seed, (sb, item) =>
      {
        if (separator != null && sb.Length > firstLength)
          sb.Append(separator);
        // funcAppend must return the builder to use for the next item, because its return value
        // becomes the accumulator. Without it, Append(object) uses the item's ToString, and null
        // items add nothing.
        if (funcAppend != null)
          return funcAppend(sb, item);
        return sb.Append(item);
      }, funcConvert);
    }

    [NotNull]
    public static string AggregateString<TSource>([NotNull] this IEnumerable<TSource> source, [NotNull, InstantHandle] Func<StringBuilder, TSource, StringBuilder> funcAppend)
    {
      // The separator is null, so items are joined with nothing between them, and only funcAppend
      // decides what each contributes.
      return source.AggregateString(new StringBuilder(), null, funcAppend);
    }

    public static IEnumerable<IList<T>> Permute<T>([NotNull]this IList<T> xs, params T[] pre) {
      // Recursive: each element of xs in turn moves to the end of the prefix pre, and the rest are
      // permuted. When xs is empty, pre is a complete ordering. For [1,2] this yields [1,2] from
      // the first branch, then [2,1].
      if (xs.Count == 0)
        yield return pre;
      for (int i = 0; i < xs.Count; i++)
        foreach (var y in Permute(xs.Take(i).Union(xs.Skip(i + 1)).ToArray(), pre.Union(new[] {xs[i]}).ToArray()))
          yield return y;
    }

    public static void SequenceForEach<T, T1>([NotNull] this IEnumerable<T> first, [NotNull] IEnumerable<T1> second, [NotNull] Action<T,T1> function)
    {        
      using (var iter1 = first.GetEnumerator())
      using (var iter2 = second.GetEnumerator())
      {
        // Stops at the shorter sequence. iter1 moves before iter2, so when second runs out first,
        // first has already been advanced one element past the last processed pair.
        while (iter1.MoveNext() && iter2.MoveNext())
          function(iter1.Current, iter2.Current);
      }
    }

    public static IEnumerable<Pair<T, T1>> SequenceIterate<T, T1>([NotNull] this IEnumerable<T> first, [NotNull] IEnumerable<T1> second)
    {
      // Lazy zip into Pair values. The using blocks dispose both enumerators when enumeration ends
      // or when the consumer disposes the result's enumerator early.
      using (var firstEnumerator = first.GetEnumerator())
      using (var secondEnumerator = second.GetEnumerator())
      {
        while (firstEnumerator.MoveNext() && secondEnumerator.MoveNext())
          yield return Pair.Of(firstEnumerator.Current, secondEnumerator.Current);
      }
    }

    public static bool SequenceAny<T, T1>([NotNull] this IEnumerable<T> first, [NotNull] IEnumerable<T1> second, [NotNull] Func<T, T1, bool> predicate)
    {
      using (var iter1 = first.GetEnumerator())
      using (var iter2 = second.GetEnumerator())
      {
        // Returns at the first pair that satisfies predicate. An empty side, or no match within
        // the shorter length, gives false.
        while (iter1.MoveNext() && iter2.MoveNext())
        {
          if (predicate(iter1.Current, iter2.Current))
            return true;
        }
      }

      return false;
    }

    public static bool SequenceForAll<T, T1>([NotNull] this IEnumerable<T> first, [NotNull] IEnumerable<T1> second, [NotNull] Func<T, T1, bool> predicate)
    {
      using (var iter1 = first.GetEnumerator())
      using (var iter2 = second.GetEnumerator())
      {
        // True when either side is empty. Extra elements of the longer sequence are never checked,
        // so [1,2,3] against [1,2] under equality gives true.
        while (iter1.MoveNext() && iter2.MoveNext())
        {
          if (!predicate(iter1.Current, iter2.Current))
            return false;
        }
      }

      return true;
    }

    [NotNull]
    public static Array ToArrayOfType([NotNull] this IEnumerable<object> source, [NotNull] Type type)
    {
      if (source == null)
        throw new ArgumentNullException("source");
      if (type == null)
        throw new ArgumentNullException("type");

      // A non-generic ICollection is copied in one step through the ArrayList collection
      // constructor. Other sources are added one by one. ArrayList.ToArray(type) then builds the
      // typed array and throws InvalidCastException for an element that type cannot hold.
      var sourceAsCollection = source as ICollection;
      ArrayList arrayList;
      if (sourceAsCollection != null)
        arrayList = new ArrayList(sourceAsCollection);
      else
      {
        arrayList = new ArrayList();
        foreach (object o in source)
          arrayList.Add(o);
      }
      return arrayList.ToArray(type);
    }

    /// <summary>
    ///   <para>Disposes elements of collection.</para>
    /// </summary>
    /// <param name="items">Items.</param>
    /// <typeparam name="TItem">Collection element type. In case of using <see cref="IComponent"/> type if's recommended to dispose component container instead of each component standalone.</typeparam>
    public static void DisposeAll<TItem>([NotNull] this IEnumerable<TItem> items) where TItem : IDisposable
    {
      // The list snapshot means the whole sequence is read before the first Dispose runs. An
      // exception from one Dispose stops the rest.
      items.ToList().ForEach(f => f.Dispose());
    }

    public static IEnumerable<T> WhereNotNull<T>([NotNull] this IEnumerable<T> collection)
    {
      // The argument check sits in this non-iterator wrapper, so a null collection throws at call
      // time. The filtering itself is deferred to the yield-based core.
      if (collection == null)
        throw new ArgumentNullException("collection");

      return WhereNotNullCore(collection);
    }

    public static IEnumerable<T?> WhereNotNull<T>([NotNull] this IEnumerable<T?> collection) where T : struct
    {
      // Drops empty nullables but keeps the results typed as T?, so callers still read .Value.
      if (collection == null)
        throw new ArgumentNullException("collection");

      return WhereNotNullCore(collection);
    }

    static IEnumerable<T> WhereNotNullCore<T>([NotNull] this IEnumerable<T> collection)
    {
      // For an unconstrained T, item != null is false only for null references and empty
      // nullables. Non-nullable value types always pass.
      foreach (var item in collection)
        if (item != null)
          yield return item;
    }

    [Pure] public static IEnumerable<TOut> SelectNotNull<TSource, TOut>([NotNull] this IEnumerable<TSource> collection, Func<TSource,TOut> selector) where TOut : class
    {
      // Projects lazily, then drops null results, so selector runs for every element, including
      // those whose result is discarded.
      return collection.Select(selector).WhereNotNull();
    }

    public static IEnumerable<TOut?> SelectNotNull<TSource, TOut>([NotNull] this IEnumerable<TSource> collection, Func<TSource,TOut?> selector) where TOut : struct
    {
      return collection.Select(selector).WhereNotNull();
    }

    public static IEnumerable<T> Except<T>([NotNull] this IEnumerable<T> collection, T element)
    {
      // Enumerable.Except yields only distinct elements, so duplicates also go:
      // [1,2,2,3].Except(2) gives 1,3, and [1,1].Except(2) gives 1.
      return collection.Except(new[] {element});
    }

    public static void RemoveWhere<TKey, TValue>(this OneToSetMap<TKey, TValue> map, TKey key,
                                                 Func<TValue, bool> predicate)
    {
      // Matches are copied to a list first, so removal does not change map[key] while it is being
      // enumerated.
      var toRemove = map[key].Where(predicate).ToList();
      foreach (var value in toRemove)
        map.Remove(key, value);
    }

    /// <summary>
    /// <para>Pops <see cref="Stack{T}"/> collection by throwing exception with custom message.</para>
    /// </summary>
    /// <param name="stack">Stack.</param>
    /// <param name="exception">Exception message.</param>
    /// <typeparam name="TItem">Stack elemnt type.</typeparam>
    public static TItem Pop<TItem>([NotNull] this Stack<TItem> stack, [NotNull] string exception)
    {
      if (stack == null)
        throw new ArgumentNullException("stack");
      if (exception == null)
        throw new ArgumentNullException("exception");

      // Count is checked here, so an empty stack throws InvalidOperationException with the
      // caller's message rather than Stack.Pop's own.
      if (stack.Count == 0)
        throw new InvalidOperationException(exception);

      return stack.Pop();
    }

    /// <summary>
    ///   <para>Gets last index of item <paramref name="item"/> of <see cref="List{T}"/> collection and returns -1 if list is empty </para>
    ///    <para>but calls <see cref="List{T}.LastIndexOf(T)"/> in other cases just as it is.</para>
    /// </summary>
    /// <param name="list">List</param>
    /// <param name="item">Item</param>
    /// <typeparam name="T">List element type. </typeparam>
    /// <returns>Last index of <paramref name="item"/> or -1 in case if list is empty.</returns>
    public static int LastIndexOfFuckingMagic<T>(this List<T> list, T item)
    {
      if (list.Count == 0)
        return -1;

      return list.LastIndexOf(item);
    }

    public static IEnumerable<T> Union<T>([NotNull] this IEnumerable<T> collection, T element)
    {
      // Enumerable.Union also removes duplicates from collection: [1,1].Union(2) gives 1,2, and an
      // element already present is not repeated.
      return collection.Union(new[] {element});
    }

    public static IEnumerable<T> Unfold<T>(T element, Func<T, T> next)
    {
      // Forwards to the three-argument Unfold, passing JetFunc<T>.True as include.
      return Unfold(element, next, JetFunc<T>.True);
    }

    public static IEnumerable<T> Unfold<T>(T element, Func<T, T> next, Func<T, bool> include)
    {
      // Yields element, next(element), next(next(element)) and so on while include holds. The
      // first failing value is computed by next but not yielded. Example: element 1, next x*2 and
      // include x < 10 give 1,2,4,8, and 16 stops it.
      var tmp = element;
      while (include(tmp))
      {
        yield return tmp;
        tmp = next(tmp);
      }
    }

    /// <summary>
    /// Adds provided <paramref name="item"/> if it's not present in the <paramref name="thіs"/> array, otherwise this
    /// method just returns the same array.
    /// <param name="thіs">The array to test.</param>
    /// <param name="item">Item to add.</param>
    /// </summary>
    [NotNull]
    public static TItem[] ArrayUnion<TItem>([NotNull]this TItem[] thіs, TItem item)
    {
      // Equality here is EqualityComparer<TItem>.Default.
      return ArrayUnion(thіs, item, EqualityComparer<TItem>.Default);
    }

    /// <summary>
    /// Adds provided <paramref name="item"/> if it's not present in the <paramref name="thіs"/> array, otherwise this
    /// method just returns the same array.
    /// <param name="thіs">The array to test.</param>
    /// <param name="item">Item to add.</param>
    /// </summary>
    [NotNull]
    public static TItem[] ArrayUnion<TItem>([NotNull] this TItem[] thіs, TItem item, [NotNull] IEqualityComparer<TItem> comparer)
    {
      if (thіs == null)
        throw new ArgumentNullException("thіs");
      if (comparer == null)
        throw new ArgumentNullException("comparer");

      // A linear scan returns the same array reference when item is present, so callers can detect
      // no change by reference. Otherwise a new array one slot longer copies the old contents and
      // puts item last: [a,b] with c gives a new [a,b,c].
      for (var i = 0; i < thіs.Length; i++)
        if (comparer.Equals(thіs[i], item))
          return thіs;

      var result = new TItem[thіs.Length + 1];
      Array.Copy(thіs, result, thіs.Length);
      // ReSharper disable once PossibleNullReferenceException
      result[result.Length - 1] = item;
      return result;
    }

    /// <summary>
    /// Removes provided <paramref name="item"/> from the <paramref name="thіs"/> array; if it's not present, this
    /// method just returns the same array reference.
    /// <param name="thіs">The array to test.</param>
    /// <param name="item">Item to remove.</param>
    /// </summary>
    [NotNull]
    public static TItem[] ArrayExcept<TItem>([NotNull] this TItem[] thіs, TItem item)
    {
      // Equality here is EqualityComparer<TItem>.Default.
      return ArrayExcept(thіs, item, EqualityComparer<TItem>.Default);
    }

    /// <summary>
    /// Removes provided <paramref name="item"/> from the <paramref name="thіs"/> array; if it's not present, this
    /// method just returns the same array.
    /// <param name="thіs">The array to test.</param>
    /// <param name="item">Item to remove.</param>
    /// </summary>
    public static TItem[] ArrayExcept<TItem>([NotNull] this TItem[] thіs, TItem item, [NotNull] IEqualityComparer<TItem> comparer)
    {
      if (thіs == null)
        throw new ArgumentNullException("thіs");
      if (comparer == null)
        throw new ArgumentNullException("comparer");

      int matchingItemsCount = 0;
      int theMatchingItemIndex = -1;
      // The first pass counts the matches and remembers the index of the last one. No match
      // returns the original array reference.
      for (var i = 0; i < thіs.Length; i++)
      {
        if (comparer.Equals(thіs[i], item))
        {
          matchingItemsCount++;
          theMatchingItemIndex = i;
        }
      }

      if (matchingItemsCount == 0)
        return thіs;

      // The result is shorter by the number of matches, so every occurrence is removed: [a,b,a,c]
      // without a gives [b,c].
      var result = new TItem[thіs.Length - matchingItemsCount];
      // With exactly one match, two block copies take the part before it and the part after it.
      // For [a,b,c,d] removing c at index 2, the first copy takes a,b, and the second copies d
      // from index 3 into slot 2.
      if (matchingItemsCount == 1)
      {
        // Copy item aligned at array start
        if (theMatchingItemIndex > 0)
          Array.Copy(thіs, result, theMatchingItemIndex);
        // Copy item aligned at array end
        if (theMatchingItemIndex < thіs.Length-1)
          Array.Copy(thіs, theMatchingItemIndex+1, result, theMatchingItemIndex, thіs.Length-(theMatchingItemIndex+1));
      }
      else
      {
        // With several matches, a second pass copies the non-matching items in order, and k tracks
        // the next free slot in result.
        var j = 0;
        var k = 0;
        for (; j < thіs.Length; j++)
        {
          var item1 = thіs[j];
          if (!comparer.Equals(item1, item))
            result[k++] = item1;
        }
      }

      return result;
    }

    #region DataFlow

    public static void Add<TItem>([NotNull] this ICollection<TItem> thіs, [NotNull] Lifetime lifetime, TItem item)
    {
      if (thіs == null)
        throw new ArgumentNullException("thіs");
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");

      // Hands lifetime.AddBracket an add action and the matching remove action as a pair. Removal
      // goes through the collection's own Remove with the same item.
      lifetime.AddBracket(() => thіs.Add(item), () => thіs.Remove(item));
    }

    public static void AddRange<TItem>([NotNull] this ICollection<TItem> thіs, [NotNull] Lifetime lifetime, [NotNull] IEnumerable<TItem> items)
    {
      if (thіs == null)
        throw new ArgumentNullException("thіs");
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");
      if (items == null)
        throw new ArgumentNullException("items");

      // items is copied once, so the remove action works on exactly the elements the add action
      // inserted, even if the source is lazy or changes afterwards.
      var snapshot = items.ToList();
      lifetime.AddBracket(
        () => snapshot.ForEach(it => thіs.Add(it)),
        () => snapshot.ForEach(it => thіs.Remove(it)));
    }

    #endregion

    #region Tests

    public static void AssertEquivalentTo([NotNull] this IEnumerable thіs, [NotNull] IEnumerable expected)
    {
      if (thіs == null)
        throw new ArgumentNullException("thіs");
      if (expected == null)
        throw new ArgumentNullException("expected");

      // Construct hashset to ignore the same objects (collection actual and actual: a,b,a and expected: a,b is true for the purpose)
      var set1 = EnumerableExJet.ToHashSet(thіs.OfType<object>());
      var set2 = EnumerableExJet.ToHashSet(expected.OfType<object>());

      // OfType<object> drops null entries, so nulls on either side do not affect the comparison.
      if (set1.SetEquals(set2))
        return;

      // Missing values are expected items absent from the actual set, and extra objects are actual
      // items that were not expected. Both lists are sorted so the message order is stable:
      // comparable values sort by themselves, others by their string form.
      var missingValues = set2.Except(set1).OrderBy(x => (x is IComparable) ? x : (x ?? "").ToString()).ToList();
      var extraObjects = set1.Except(set2).OrderBy(x => (x is IComparable) ? x : (x ?? "").ToString()).ToList();

      var message = new StringBuilder();
      message.AppendLine("Collections are different.");
      message.AppendLine("Missing Items: {0}.", missingValues.IsEmpty() ? "<none>" : missingValues.Select(x => GeneralUtil.QuoteIfNeeded(x)).AggregateString(", "));
      message.AppendLine("Extra Items: {0}.", extraObjects.IsEmpty() ? "<none>" : extraObjects.Select(x => GeneralUtil.QuoteIfNeeded(x)).AggregateString(", "));

      throw new ArgumentException(message.ToString());
    }

    #endregion

    #region Set semantics

    /// <summary>
    /// Finds changes between sets.
    /// </summary>
    /// <typeparam name="T">Type of element of sets.</typeparam>
    /// <param name="oldSet">Old set. O(1) lookups needed.</param>
    /// <param name="newSet">New set. O(n) enumeration needed.</param>
    /// <param name="addedItems">Collection into those added items are placed.</param>
    /// <param name="removedItems">Collection into those removed items are placed.</param>
    public static void CompareSets<T>(JetHashSet<T> oldSet, JetHashSet<T> newSet, JetHashSet<T> addedItems, JetHashSet<T> removedItems)
    {
      // Results are added to the caller's sets rather than replacing their contents, so empty sets
      // give a plain diff. Example: old {1,2} and new {2,3} add 3 to addedItems and 1 to
      // removedItems.
      addedItems.AddRange(newSet.Where(s => !oldSet.Contains(s)));
      removedItems.AddRange(oldSet.Where(s => !newSet.Contains(s)));
    }

    #endregion

    public static TLeft GetOrCreateLeftByRight<TLeft, TRight>([NotNull] this BidirectionalMap<TLeft, TRight> thіs, TRight right, [NotNull] Func<TRight, TLeft> FCreate)
    {
      if (thіs == null)
        throw new ArgumentNullException("thіs");
      if (FCreate == null)
        throw new ArgumentNullException("FCreate");

      TLeft result;
      // An existing mapping is returned without calling FCreate. On a miss, FCreate builds the
      // left value, which is stored through SetMapping with its flag set to true and then
      // returned.
      if (thіs.TryGetLeftByRight(right, out result))
        return result;

      thіs.SetMapping(result = FCreate(right), right, true);
      return result;
    }

    public static TRight GetOrCreateRightByLeft<TLeft, TRight>([NotNull] this BidirectionalMap<TLeft, TRight> thіs, TLeft left, [NotNull] Func<TLeft, TRight> FCreate)
    {
      if (thіs == null)
        throw new ArgumentNullException("thіs");
      if (FCreate == null)
        throw new ArgumentNullException("FCreate");

      TRight result;
      // Mirror of GetOrCreateLeftByRight, building the right side from left on a miss.
      if (thіs.TryGetRightByLeft(left, out result))
        return result;

      thіs.SetMapping(left, result = FCreate(left), true);
      return result;
    }

    #region Nested classes

    /// <summary>
    /// Cast enumerator.
    /// </summary>
    public class CastEnumerable<TIn, TOut> : IEnumerable<TOut>
      where TIn : class
      where TOut : class
    {
      /// <summary>
      /// The wrapped sequence, read afresh on every GetEnumerator call.
      /// </summary>
      readonly IEnumerable<TIn> myIn;

      public CastEnumerable(IEnumerable<TIn> @in)
      {
        myIn = @in;
      }

      public IEnumerator<TOut> GetEnumerator()
      {
        foreach (var item in myIn)
        {
          // A non-null item that is not a TOut is skipped, while a null item passes as null. For
          // TOut string over "a", 5, null the output is "a", null.
          TOut result = item as TOut;
          if (item == null || result != null)
            yield return result;
        }
      }

      IEnumerator IEnumerable.GetEnumerator()
      {
        return GetEnumerator();
      }
    }

    public class SupertypeEnumerable<TIn, TOut> : IEnumerable<TOut>
      where TIn : TOut
    {
      /// <summary>
      /// The wrapped sequence. TIn derives from TOut, so each item converts implicitly without a
      /// cast, and nothing is copied.
      /// </summary>
      readonly IEnumerable<TIn> myIn;

      public SupertypeEnumerable([NotNull] IEnumerable<TIn> @in)
      {
        myIn = @in;
      }

      public IEnumerator<TOut> GetEnumerator()
      {
        foreach (TIn item in myIn)
          yield return item;
      }

      IEnumerator IEnumerable.GetEnumerator()
      {
        return GetEnumerator();
      }
    }

    public class SupertypeCollection<TIn, TOut> : ICollection<TOut>
      where TIn : TOut
    {
      /// <summary>
      /// The wrapped collection. Count, Contains and enumeration read it live, and all mutators
      /// throw CollectionReadOnlyException.
      /// </summary>
      readonly ICollection<TIn> myIn;

      public SupertypeCollection([NotNull] ICollection<TIn> @in)
      {
        myIn = @in;
      }

      public void Add(TOut item)
      {
        throw new CollectionReadOnlyException();
      }

      public void Clear()
      {
        throw new CollectionReadOnlyException();
      }

      public bool Contains(TOut item)
      {
        // An item that is not a TIn, null included, cannot be in the source, so false is returned
        // without asking the inner collection.
        return item is TIn && myIn.Contains((TIn) item);
      }

      public void CopyTo(TOut[] array, int arrayIndex)
      {
        // Copies in enumeration order starting at arrayIndex, so the array needs Count free slots
        // from that position.
        foreach (TIn item in myIn)
          array[arrayIndex++] = item;
      }

      public bool Remove(TOut item)
      {
        throw new CollectionReadOnlyException();
      }

      public bool IsReadOnly { get { return true; } }

      public int Count { get { return myIn.Count; } }

      public IEnumerator<TOut> GetEnumerator()
      {
        foreach (TIn item in myIn)
          yield return item;
      }

      IEnumerator IEnumerable.GetEnumerator()
      {
        return GetEnumerator();
      }
    }

    public class SupertypeList<TIn, TOut> : SupertypeEnumerable<TIn, TOut>, IList<TOut>
      where TIn : TOut
    {
      /// <summary>
      /// Typed list reference kept alongside the base's sequence, so indexed access and IndexOf
      /// reach the inner list directly.
      /// </summary>
      readonly IList<TIn> myIn;

      public SupertypeList([NotNull] IList<TIn> @in)
        : base(@in)
      {
        myIn = @in;
      }

      public int IndexOf(TOut item)
      {
        // null is passed through so a null entry in the source can be found. Any other item that
        // is not a TIn gives -1.
        return item is TIn || item == null
                 ? myIn.IndexOf((TIn) item)
                 : -1;
      }

      public void Insert(int index, TOut item)
      {
        throw new InvalidOperationException();
      }

      public void RemoveAt(int index)
      {
        myIn.RemoveAt(index);
      }

      public TOut this[int index]
      {
        // Reads through to the inner list. The setter, Insert, Add and Clear throw
        // InvalidOperationException instead.
        get { return myIn[index]; }
        set { throw new InvalidOperationException(); }
      }

      public void Add(TOut item)
      {
        throw new InvalidOperationException();
      }

      public void Clear()
      {
        throw new InvalidOperationException();
      }

      public bool Contains(TOut item)
      {
        // Same type test as IndexOf: null or a TIn goes to the inner list, and anything else is
        // reported absent.
        return (item is TIn || item == null) && myIn.Contains((TIn) item);
      }

      public void CopyTo(TOut[] array, int arrayIndex)
      {
        // Copies in the inner list's enumeration order from arrayIndex, so the array needs Count
        // slots from there.
        foreach (TIn item in myIn)
          array[arrayIndex++] = item;
      }

      public bool Remove(TOut item)
      {
        return item is TIn && myIn.Remove((TIn) item);
      }

      public int Count { get { return myIn.Count; } }
      public bool IsReadOnly { get { return true; } }
    }

    #endregion
  }
}
