/*
 * Helpers over raw char arrays: a range with a computed end, a brute-force substring search inside
 * a window, and a copy of a text buffer with a string spliced in at an offset.
 */
using System;
using System.Collections.Generic;
using ReSharper.Util;

namespace JetBrains.Util
{
  public struct CharArrayRange
  {
    public readonly char[] Array;
    public readonly int StartOffset;
    public readonly int Length;
    public CharArrayRange(char[] array, int startOffset, int length)
    {
      Array = array;
      StartOffset = startOffset;
      Length = length;
    }

    /// <summary>
    /// Exclusive end: start 2 and length 3 give 5.
    /// </summary>
    public int EndOffset
    {
      get { return StartOffset + Length; }
    }
  }

  public class CharArrayUtil
  {
    public static int IndexOf(char[] array, int startOffset, int length, string pattern)
    {
      // Last start at which the pattern still fits: window start 0, length 5, pattern length 2
      // gives candidates 0 through 3; a pattern longer than the window skips the loop and yields
      // -1.
      int endOffset = startOffset + length - pattern.Length;
      for (int i = startOffset; i <= endOffset; i++)
      {
        int j = 0;
        for (; j < pattern.Length; j++)
          if (pattern[j] != array[i + j]) break;
        if (j == pattern.Length) return i;
      }
      return -1;
    }

    /// <summary>
    /// Result is prefix, text, then the rest of the buffer shifted by text.Length, e.g. "abc",
    /// offset 1, "XY" gives "aXYbc".
    /// </summary>
    public static char[] Insert(JetBrains.Text.IBuffer buffer, int offset, string text)
    {
      char[] result = new char[buffer.Length + text.Length];
      buffer.CopyTo(0, result, 0, offset);
      Array.Copy(text.ToCharArray(), 0, result, offset, text.Length);
      buffer.CopyTo(offset, result, offset + text.Length, buffer.Length - offset);
      return result;
    }
  }
}
