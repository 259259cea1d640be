/*
 * Extension helpers for strings: several enum parsers built on one throwing core, plus line
 * appending, character search, formatting and slicing. The defaulting, nullable and safe parsers
 * return a fallback for null or empty input, and the safe ones also turn a failed parse into the
 * fallback.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Util;

// ReSharper disable once CheckNamespace
namespace JetBrains
{
  // ReSharper disable once InconsistentNaming
  public static class StringEx
  {
    public static T ToEnum<T>([NotNull] this string s, bool ignoreCase = false)
      where T : struct
    {
      try
      {
        // Any failure, including a null string or an unknown name, is rethrown as
        // InvalidOperationException carrying the target type's name.
        return (T) Enum.Parse(typeof(T), s, ignoreCase);
      }
      catch (Exception ex)
      {
        throw new InvalidOperationException(
          "Error converting a string value to enumeration type " + StringUtil.QuoteIfNeeded(typeof(T).Name) + ".", ex);
      }
    }

    public static T ToEnum<T>([CanBeNull] this string s, T defaultValue, bool ignoreCase = false)
      where T : struct
    {
      if (string.IsNullOrEmpty(s))
        return defaultValue;

      return s.ToEnum<T>(ignoreCase);
    }

    public static T ToEnumSafe<T>([CanBeNull] this string s, T defaultValue = default(T), bool ignoreCase = false)
      where T : struct
    {
      // The default is passed as a T converted to T?, so the nullable result always has a value
      // here and GetValueOrDefault only unwraps it.
      return s.ToEnumNullableSafe<T>(defaultValue, ignoreCase).GetValueOrDefault();
    }

    public static T? ToEnumNullable<T>([CanBeNull] this string s)
      where T : struct
    {
      if (string.IsNullOrEmpty(s))
        return null;

      // Always parses case-sensitively, and a non-empty unknown name still throws, unlike
      // ToEnumNullableSafe.
      return s.ToEnum<T>();
    }

    public static T? ToEnumNullableSafe<T>([CanBeNull] this string s, T? defaultValue = null, bool ignoreCase = false)
      where T : struct
    {
      var result = defaultValue;

      if (!string.IsNullOrEmpty(s))
      {
        try
        {
          // A parse failure comes out of ToEnum as InvalidOperationException, is caught below and
          // leaves result at the supplied default.
          result = s.ToEnum<T>(ignoreCase);
        }
        catch (ArgumentException)
        {
          // expected exception, keep default result value.
        }
        catch (InvalidOperationException)
        {
          // expected exception, keep default result value.
        }
      }

      return result;
    }

    [NotNull]
    public static string AppendLine([NotNull] this string s, [NotNull] string line)
    {
      // A newline is inserted only between non-empty text that does not already end with one: "a"
      // and "b" give "a" + Environment.NewLine + "b", while "" and "b" give just "b".
      var endLine = s.Length == 0 || s.EndsWith(Environment.NewLine)
        ? string.Empty
        : Environment.NewLine;
      return s + endLine + line;
    }

    public static bool Contains([NotNull] this string s, char value)
    {
      return s.IndexOf(value) != -1;
    }

    [NotNull, StringFormatMethod("s")]
    public static string FormatEx([NotNull] this string s, params object[] args)
    {
      return string.Format(s, args);
    }

    public static StringSlice Slice([NotNull] this string s, int start, int length)
    {
      return new StringSlice(s, start, length);
    }
  }
}
