/*
 * Extension methods that read or compare the part of a string or StringBuilder a TextRange covers.
 * The overloads without a StringComparison use culture-sensitive CurrentCulture comparison, and
 * the prefix and suffix checks narrow the range with Left or Right and then defer to RangeEquals.
 */
using System;
using System.Text;
using JetBrains.Annotations;

namespace JetBrains.Util
{
  public static class TextRangeEx
  {
    [NotNull]
    public static string Substring([NotNull] this string str, TextRange range)
    {
      return str.Substring(range.StartOffset, range.Length);
    }

    [NotNull]
    public static string ToString([NotNull] this StringBuilder builder, TextRange range)
    {
      return builder.ToString(range.StartOffset, range.Length);
    }

    public static bool RangeStartsWith([NotNull] this string str, TextRange range, string value)
    {
      return RangeStartsWith(str, range, value, StringComparison.CurrentCulture);
    }

    public static bool RangeEndsWith([NotNull] this string str, TextRange range, string value)
    {
      return RangeEndsWith(str, range, value, StringComparison.CurrentCulture);
    }

    public static bool RangeEquals([NotNull] this string str, TextRange range, string value)
    {
      return RangeEquals(str, range, value, StringComparison.CurrentCulture);
    }

    public static bool RangeStartsWith([NotNull] this string str, TextRange range, string value, StringComparison comparison)
    {
      int valueLength = value.Length;
      // A range shorter than value can't start with it, so it returns false before narrowing the
      // range.
      return range.Length < valueLength ? false : RangeEquals(str, range.Left(valueLength), value, comparison);
    }

    public static bool RangeEndsWith([NotNull] this string str, TextRange range, string value, StringComparison comparison)
    {
      int valueLength = value.Length;
      return range.Length < valueLength ? false : RangeEquals(str, range.Right(valueLength), value, comparison);
    }

    public static bool RangeEquals([NotNull] this string str, TextRange range, string value, StringComparison comparison)
    {
      // Lengths must match before comparing; e.g. "FooBar" with range [3, 6) equals "Bar". value
      // must not be null, since its Length is read.
      return value.Length != range.Length ? false : (string.Compare(str, range.StartOffset, value, 0, range.Length, comparison) == 0);
    }
  }
}
