/*
 * Compares the text of buffer ranges character by character, optionally ignoring case, and
 * compares a plain string by wrapping it in a StringBuffer range.
 */
using System;
using System.Globalization;
using JetBrains.Annotations;
using JetBrains.Text;

// ReSharper disable once CheckNamespace
namespace JetBrains.Util.Text
{
  // ReSharper disable once InconsistentNaming
  public static class BufferRangeEx
  {
    public static bool CompareBufferText(BufferRange b1, BufferRange b2, bool caseSensitive = true)
    {
      var textRange = b1.Range;
      var length = textRange.Length;
      // Ranges of different lengths fail before any character is read; two empty ranges are equal.
      if (length != b2.Range.Length)
        return false;
      var textRange1 = b1.Range;
      int offset1 = textRange1.StartOffset;
      var textRange2 = b2.Range;
      int offset2 = textRange2.StartOffset;
      for (int index = 0; index < length; ++index)
      {
        // Case-insensitive mode lowercases each pair of characters with the invariant culture, so
        // 'I' and 'i' match whatever the current culture is.
        if (caseSensitive)
        {
          if (b1.Buffer[offset1] != b2.Buffer[offset2])
            return false;
        }
        else if (char.ToLower(b1.Buffer[offset1], CultureInfo.InvariantCulture) != char.ToLower(b2.Buffer[offset2], CultureInfo.InvariantCulture))
          return false;
        ++offset1;
        ++offset2;
      }
      return true;
    }

    public static bool StringEquals(this BufferRange range, string str, bool caseSensitive = true)
    {
      // A null string never equals a range, not even an empty one.
      if (str == null)
        return false;
      return CompareBufferText(range, new BufferRange(new StringBuffer(str), new TextRange(0, str.Length)), caseSensitive);
    }

    public static bool StringEquals(this BufferRange range, BufferRange other, bool caseSensitive = true)
    {
      // The same buffer with the same range matches without reading any characters.
      if (ReferenceEquals(range.Buffer, other.Buffer) && range.Range == other.Range)
        return true;
      return CompareBufferText(range, other, caseSensitive);
    }
  }
}
