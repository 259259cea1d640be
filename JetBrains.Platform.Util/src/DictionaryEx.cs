using System;
using System.Collections.Generic;
using System.ComponentModel;
using JetBrains.Annotations;
using JetBrains.DataFlow;


namespace JetBrains
{
  public static class DictionaryEx
  {
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static TValue GetValue<TKey, TValue>([NotNull] this IDictionary<TKey, TValue> dictionary, TKey key)
    {
      // Throws KeyNotFoundException when the key is absent, like the indexer; GetValueSafe returns
      // a fallback instead.
      return dictionary[key];
    }


    public static TValue GetValueSafe<TKey, TValue>([NotNull] this IDictionary<TKey, TValue> dictionary, TKey key,
                                                    TValue resultOnFail = default(TValue))
    {
      TValue result;
      return dictionary.TryGetValue(key, out result) ? result : resultOnFail;
    }

    /// <summary>
    /// The pair is added now and removed when the lifetime ends; Remove(pair) takes the pair out
    /// only if the key still maps to the same value.
    /// </summary>
    public static void Add<TKey, TValue>(this IDictionary<TKey, TValue> thіs, Lifetime lifetime, TKey key, TValue value)
    {
      var pair = new KeyValuePair<TKey, TValue>(key, value);
      lifetime.AddBracket(() => thіs.Add(pair), () => thіs.Remove(pair));
    }

    /// <summary>
    /// Check if the dictionaries are equal.
    /// </summary>
    /// <returns>
    /// Returns true if other and thіs contain the same elements with regards to
    /// TValue's default equality comparer. Note that contents are not checked
    /// recursively. Both dictionaries must also contain the same set of keys.
    /// </returns>
    public static bool DictionaryEquals<TKey, TValue>(this IDictionary<TKey, TValue> thіs,
                                                      IDictionary<TKey, TValue> other)
    {
      // Two null dictionaries count as equal, and a null one never equals a non-null one.
      if (thіs == null)
        return other == null;
      if (other == null)
        return false;

      // With equal counts, finding every key of thіs in other means both hold the same key set.
      if (thіs.Count != other.Count)
        return false;

      foreach (var pair in thіs)
      {
        if (!other.ContainsKey(pair.Key))
          return false;

        if (!Equals(other[pair.Key], pair.Value))
          return false;
      }

      return true;
    }

    /// <summary>
    /// Returns a consistent hash code given a dictionary. Ignoring the order is
    /// essential to be compatible with Equals.
    /// </summary>
    public static int DictionaryGetHashCode<TKey, TValue>(this IDictionary<TKey, TValue> thіs)
    {
      if (thіs == null)
        return 0;

      var hashCode = 0;

      // Note: use of Xor means ordering will be ignored thus being
      // consistent with Equals.
      foreach (var pair in thіs)
      {
        // Combining with XOR gives the same result in any enumeration order. The key hash is
        // multiplied by 397 so that swapping a key and a value changes the result. A null key or
        // value throws here.
        hashCode ^= (pair.Key.GetHashCode()*397) ^ pair.Value.GetHashCode();
      }

      return hashCode;
    }
  }
}
