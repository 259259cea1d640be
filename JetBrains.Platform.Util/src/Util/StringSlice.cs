using System.Collections.Generic;
using JetBrains.Annotations;

namespace JetBrains.Util
{
  /// <summary>
  /// A range of characters of a string, compared by its characters without making a substring.
  /// </summary>
  public sealed class StringSlice
  {
    public static readonly IEqualityComparer<StringSlice> DefaultComparer = StringSliceHelper.Instance;
    public static readonly IEqualityComparer<StringSlice> CaseInsensitiveComparer = CaseInsenstitiveStringSliceHelper.Instance;

    [NotNull] public readonly string String;
    public readonly int Start;
    public readonly int Length;

    /// <summary>
    /// The hash a comparer computed; int.MinValue while not yet computed.
    /// </summary>
    public int CachedHashCode = int.MinValue;

    public StringSlice([NotNull] string @string) : this(@string, 0, @string.Length)
    {
    }

    public StringSlice([NotNull] string @string, int start, int length)
    {
      String = @string;
      Start = start;
      Length = length;
    }

    public override bool Equals(object obj)
    {
      var slice = obj as StringSlice;
      return slice != null && DefaultComparer.Equals(this, slice);
    }

    public override int GetHashCode()
    {
      return DefaultComparer.GetHashCode(this);
    }

    public override string ToString()
    {
      return String.Substring(Start, Length);
    }
  }
}
