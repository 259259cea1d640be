/*
 * Equality comparers for StringSlice, which is the characters of String from Start over Length.
 * One comparer matches exactly, and the other ignores case by lowercasing with the invariant
 * culture. Each comparer's hash and equality read the same characters, so slices that compare
 * equal also hash alike.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace JetBrains.Util
{
  public class StringSliceHelper : IEqualityComparer<StringSlice>
  {
    public static readonly StringSliceHelper Instance = new StringSliceHelper();

    public int GetHashCode(StringSlice slice)
    {
      // int.MinValue marks a slice with no stored hash. Math.Max clamps each result to at least
      // -int.MaxValue, so a computed hash never equals that marker. An empty slice hashes to 5381.
      if (slice.CachedHashCode == int.MinValue)
      {
        // djb2 hash function with some modifications
        uint hash = 5381;
        int end = slice.Start + slice.Length;
        for (int i = slice.Start; i < end; i++)
          hash = ((hash << 5) + hash) ^ slice.String[i];
        slice.CachedHashCode = Math.Max((int) hash, -int.MaxValue);
      }

      return slice.CachedHashCode;
    }

    public bool Equals(StringSlice x, StringSlice y)
    {
      int length = x.Length;
      if (length != y.Length)
        return false;
      // length now holds x's end index. j walks y from its own Start, so slices at different
      // offsets compare by content.
      length += x.Start;
      for (int i = x.Start, j = y.Start; i < length; i++, j++)
      {
        if (x.String[i] != y.String[j])
          return false;
      }
      return true;
    }
  }

  public class CaseInsenstitiveStringSliceHelper : IEqualityComparer<StringSlice>
  {
    public static readonly CaseInsenstitiveStringSliceHelper Instance = new CaseInsenstitiveStringSliceHelper();

    public int GetHashCode(StringSlice slice)
    {
      if (slice.CachedHashCode == int.MinValue)
      {
        // djb2 hash function with some modifications
        uint hash = 5381;
        int end = slice.Start + slice.Length;
        for (int i = slice.Start; i < end; i++)
          hash = ((hash << 5) + hash) ^ char.ToLower(slice.String[i], CultureInfo.InvariantCulture);
        slice.CachedHashCode = Math.Max((int) hash, -int.MaxValue);
      }
      return slice.CachedHashCode;
    }

    public bool Equals(StringSlice x, StringSlice y)
    {
      int length = x.Length;
      if (length != y.Length)
        return false;
      length += x.Start;
      for (int i = x.Start, j = y.Start; i < length; i++, j++)
      {
        if (char.ToLower(x.String[i], CultureInfo.InvariantCulture) != char.ToLower(y.String[j], CultureInfo.InvariantCulture))
          return false;
      }
      return true;
    }
  }
}
