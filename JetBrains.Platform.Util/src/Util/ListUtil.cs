/*
 * Static list helpers: an in-place difference of two sorted lists, comma-joined string forms of a
 * collection, a dictionary lookup that falls back to default, and inserts tied to a Lifetime.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using JetBrains.Annotations;
using JetBrains.DataFlow;

namespace JetBrains.Util
{
  public static class ListUtil
  {
    /// <summary>
    /// Both lists must be sorted ascending. Survivors are written back over the front of minuend,
    /// which is safe because resultIdx never passes minuendIdx. Each equal pair cancels once, so
    /// [1,2,2,3,5] minus [2,4,5] leaves [1,2,3].
    /// </summary>
    public static List<T> SubtractSortedInplace<T>([NotNull] List<T> minuend, [NotNull] List<T> subtrahend)
      where T : IComparable<T>
    {
      if (minuend == null)
        throw new ArgumentNullException("minuend");
      if (subtrahend == null)
        throw new ArgumentNullException("subtrahend");

      List<T> result = minuend;
      int minuendIdx = 0;
      int subtrahendIdx = 0;
      int resultIdx = 0;

      while (minuendIdx < minuend.Count && subtrahendIdx < subtrahend.Count)
      {
        int cmp = subtrahend[subtrahendIdx].CompareTo(minuend[minuendIdx]);
        if (cmp < 0)
          subtrahendIdx++;
        else if (cmp == 0)
        {
          subtrahendIdx++;
          minuendIdx++;
        }
        else
          result[resultIdx++] = minuend[minuendIdx++];
      }

      while (minuendIdx < minuend.Count)
      {
        result[resultIdx++] = minuend[minuendIdx];
        minuendIdx++;
      }
      // Cuts off the leftover tail past the last survivor, so the same list object is returned,
      // shortened.
      result.RemoveRange(resultIdx, result.Count - resultIdx);
      return result;
    }

    public static string ToSortedString<T>(ICollection<T> list)
    {
      var names = new List<string>();
      foreach (T val in list)
        names.Add(val.ToString());

      // The sort is on the string forms, not the values, so 10 sorts before 9.
      names.Sort();
      return ListUtil.ToString(names);
    }

    public static string ToString<T>(ICollection<T> list)
    {
      var buff = new StringBuilder();
      bool first = true;
      foreach (T val in list)
      {
        if (first)
          first = false;
        else
          buff.Append(",");
        // Items are joined with a bare comma and no space.
        buff.Append(val);
      }
      return buff.ToString();
    }

    public static TValue ValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
    {
      TValue value;
      return dictionary.TryGetValue(key, out value) ? value : default(TValue);
    }

    public static void Insert<TItem>([NotNull] this IList<TItem> thіs, [NotNull] Lifetime lifetime, int index, TItem item)
    {
      if (thіs == null) throw new ArgumentNullException("thіs");
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      // AddBracket runs the insert now and the removal when the lifetime ends. Remove deletes the
      // first element equal to item, which need not be the one placed at index.
      lifetime.AddBracket(
        () => thіs.Insert(index, item),
        () => thіs.Remove(item));
    }
    public static void Insert([NotNull] this IList thіs, [NotNull] Lifetime lifetime, int index, object item)
    {
      if (thіs == null) throw new ArgumentNullException("thіs");
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      lifetime.AddBracket(
        () => thіs.Insert(index, item),
        () => thіs.Remove(item));
    }
  }
}
