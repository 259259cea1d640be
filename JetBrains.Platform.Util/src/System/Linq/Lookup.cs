/*
 * Groups elements under keys: each key maps to a Grouping that keeps its elements in the order
 * they were added. The static Create methods run a key selector over a source and pass each result
 * to the private Add, which creates a group the first time a key appears. CreateForJoin does the
 * same but drops null keys. No public member changes the contents after construction. Readers use
 * the indexer, Contains and Count, or enumerate the groups, and ProjectToResult turns each key and
 * its group into one result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using JetBrains.Annotations;
using JetBrains.Util;

namespace System.Linq
{
  public class Lookup<TKey, TElement> : ILookup<TKey, TElement>
  {
    readonly Dictionary<TKey, Grouping> myMap;

    public Lookup([CanBeNull] IEqualityComparer<TKey> comparer)
    {
      // A null comparer gives the dictionary's default equality for TKey.
      myMap = new Dictionary<TKey, Grouping>(comparer);
    }

    [NotNull]
    public IEnumerator<IGrouping<TKey, TElement>> GetEnumerator()
    {
      // Groups come out in the dictionary's enumeration order, and elements inside a group keep
      // their insertion order.
      foreach (Grouping grouping in myMap.Values)
        yield return grouping;
    }

    [NotNull]
    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }

    public bool Contains([NotNull] TKey key)
    {
      return myMap.ContainsKey(key);
    }

    public int Count
    {
      get { return myMap.Count; }
    }

    [NotNull]
    public IEnumerable<TElement> this[[NotNull] TKey key]
    {
      get
      {
        Grouping grouping;
        if (myMap.TryGetValue(key, out grouping))
          return grouping;
        // A missing key yields an empty sequence rather than throwing, so callers can enumerate
        // the result without checking Contains first.
        return EmptyArray<TElement>.Instance;
      }
    }

    [NotNull]
    internal static Lookup<TKey, TElement> Create<TSource>([NotNull] IEnumerable<TSource> source, [NotNull] Func<TSource, TKey> keySelector, [NotNull] Func<TSource, TElement> elementSelector, IEqualityComparer<TKey> comparer)
    {
      if (source == null) throw new ArgumentNullException("source");
      if (keySelector == null) throw new ArgumentNullException("keySelector");
      if (elementSelector == null) throw new ArgumentNullException("elementSelector");
      Lookup<TKey, TElement> lookup = new Lookup<TKey, TElement>(comparer);
      // Both selectors run once per source item, key first. A null key reaches the dictionary,
      // which rejects it with ArgumentNullException.
      foreach (TSource sourceItem in source)
        lookup.Add(keySelector(sourceItem), elementSelector(sourceItem));
      return lookup;
    }

    [NotNull]
    internal static Lookup<TKey, TSource> Create<TSource>([NotNull] IEnumerable<TSource> source, [NotNull] Func<TSource, TKey> keySelector, IEqualityComparer<TKey> comparer)
    {
      if (source == null) throw new ArgumentNullException("source");
      if (keySelector == null) throw new ArgumentNullException("keySelector");
      Lookup<TKey, TSource> lookup = new Lookup<TKey, TSource>(comparer);
      foreach (TSource sourceItem in source)
        lookup.Add(keySelector(sourceItem), sourceItem);
      return lookup;
    }

    [NotNull]
    internal static Lookup<TKey, TSource> CreateForJoin<TSource>([NotNull] IEnumerable<TSource> source, [NotNull] Func<TSource, TKey> keySelector, IEqualityComparer<TKey> comparer)
    {
      if (source == null) throw new ArgumentNullException("source");
      if (keySelector == null) throw new ArgumentNullException("keySelector");
      Lookup<TKey, TSource> lookup = new Lookup<TKey, TSource>(comparer);
      foreach (TSource sourceItem in source)
      {
        TKey key = keySelector(sourceItem);
        // Items with a null key are left out of the lookup entirely, so in a join they never match
        // anything.
        if (key != null)
          lookup.Add(key, sourceItem);
      }
      return lookup;
    }

    [NotNull]
    internal IEnumerable<TResult> ProjectToResult<TResult>([NotNull] Func<TKey, IEnumerable<TElement>, TResult> resultSelector)
    {
      // The selector runs lazily, once per group as the caller enumerates, and receives the group
      // itself as the element sequence.
      foreach (KeyValuePair<TKey, Grouping> elements in myMap)
        yield return resultSelector(elements.Key, elements.Value);
    }

    void Add([NotNull] TKey key, TElement element)
    {
      Grouping grouping;
      // An unseen key gets an empty group. Later elements whose key is equal under the comparer
      // are appended to that same list.
      if (!myMap.TryGetValue(key, out grouping))
      {
        grouping = new Grouping(key);
        myMap.Add(key, grouping);
      }
      grouping.Add(element);
    }

    private class Grouping : IGrouping<TKey, TElement>
    {
      public Grouping(TKey key)
      {
        myKey = key;
      }

      readonly TKey myKey;
      readonly List<TElement> myElements = new List<TElement>();

      IEnumerator IEnumerable.GetEnumerator()
      {
        return GetEnumerator();
      }

      public IEnumerator<TElement> GetEnumerator()
      {
        return myElements.GetEnumerator();
      }

      public TKey Key
      {
        get { return myKey;}
      }
    
      public void Add(TElement element)
      {
        myElements.Add(element);
      }

      public override string ToString()
      {
        StringBuilder s = new StringBuilder();
        // The braces are doubled to escape them in the format string, so a group with key 1 and
        // elements 2 and 3 renders as "{Group '1' with [2,3]}".
        s.AppendFormat("{{Group '{0}' with [", myKey);
        bool first = true;
        foreach(TElement element in myElements) 
        {
          if (!first)
            s.Append(",");
          s.Append(element.ToString());
          first = false;
        }

        s.Append("]}");
        return s.ToString();
      }
    }
  }
}
