/*
 * Treats an array of strings as one text without joining them, offering length, character access,
 * copying, range extraction and comparison through IBuffer. The constructor rejects null parts and
 * sums their lengths once. Every other member walks the parts in order while tracking the offset
 * into the whole text.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using JetBrains.Annotations;
using JetBrains.Text;

namespace JetBrains.Util.dataStructures
{
  public struct StringConcat : IBuffer
  {
    [NotNull]
    readonly string[] myParts;
    readonly int myLength;

    [NotNull]
    public string[] Parts
    {
      get { return myParts; }
    }

    /// <summary>
    /// Parts "ab" and "cde" give Length 5; the array is kept as passed.
    /// </summary>
    public StringConcat([NotNull] params string[] parts)
    {
      myLength = 0;
      for (int i = 0; i < parts.Length; i++)
      {
        if (parts[i] == null) 
          throw new ArgumentNullException("parts[" + i + "] == null");
        myLength += parts[i].Length;
      }
      myParts = parts;
    }

    public override string ToString()
    {
      return GetText();
    }

    public int Length
    {
      get
      {
        return myLength;
      }
    }

    public string GetText()
    {
      unsafe
      {
        int len = Length;
        // Allocates Length characters on the stack and advances buffer while copying, so buffer -
        // len points back at the start; e.g. "ab" + "cde" yields "abcde".
        char* buffer = stackalloc char[len];
        for (int q = 0; q < myParts.Length; q++)
        {
          var part = myParts[q];
          for (int i = 0; i < part.Length; i++)
            *(buffer++) = part[i];
        }
        return new string(buffer - len, 0, len);
      }
    }
    [Conditional("JET_MODE_ASSERT")]
    void Assert(int startOffset, int endOffset, int len)
    {
      if (startOffset < 0 || startOffset > endOffset || endOffset > len)
        Assertion.Fail("Bad range: [{0},{1}) while length is {2}, this:'{3}'", startOffset, endOffset, len, ToString());
    }

    public string GetText(TextRange range)
    {
      unsafe
      {
        // Each character's offset in the whole text is tracked in total, and only offsets in
        // [StartOffset, EndOffset) are copied; e.g. range [1,4) over "ab", "cde" copies b, c, d.
        int len = range.EndOffset - range.StartOffset;
        char* buffer = stackalloc char[len];
        int matched = 0;
        int total = 0;
        for (int q = 0; q < myParts.Length; q++)
        {
          var part = myParts[q];
          for (int i = 0; i < part.Length; i++)
          {
            if (total >= range.StartOffset && total < range.EndOffset)
              buffer[matched++] = part[i];
            total ++;
          }
        }
        return new string(buffer, 0, len);
      }
    }

    public void AppendTextTo(StringBuilder builder, TextRange range)
    {
      // Same offset walk as GetText(range), appending the selected characters to builder.
      int total = 0;
      for (int q = 0; q < myParts.Length; q++)
      {
        string part = myParts[q];
        for (int i = 0; i < part.Length; i++)
        {
          if (total >= range.StartOffset && total < range.EndOffset)
            builder.Append(part[i]);
          total++;
        }
      }
    }

    public char this[int index]
    {
      get
      {
        // most of stringconcats TEEND to be small; and hence 1st char will lie in _1st_ part 
        for (int i = 0; i < myParts.Length; i++)
        {
          var part = myParts[i];
          if (part.Length <= index)
            index -= part.Length;
          else
            return part[index];
        }
        return default(char);
      }
    }

    public void CopyTo(int sourceIndex, char[] destinationArray, int destinationIndex, int length)
    {
      // Copies characters whose whole-text offset lies in [sourceIndex, sourceIndex + length) to
      // consecutive slots from destinationIndex.
      int l = sourceIndex;
      int r = sourceIndex + length;
      int total = 0;
      for (int q = 0; q < myParts.Length; q++)
      {
        string part = myParts[q];
        for (int i = 0; i < part.Length; i++)
        {
          if (total >= l && total < r)
            destinationArray[destinationIndex++] = part[i];
          total++;
        }
      }
    }

    public bool EqualTo(string s)
    {
      // Checking the length first keeps s[consumed] in range while the parts are walked.
      if (s == null || s.Length != Length) return false;

      int consumed = 0; // how many characters of 's' are we at now

      for (int q = 0; q < myParts.Length; q++)
      {
        string part = myParts[q];
        for (int i = 0; i < part.Length; i++)
        {
          if (part[i] != s[consumed]) return false;
          consumed++;
        }
      }
      return true;
    }
    public bool StartsWith(string s)
    {
      // Returns true once every character of s has matched, so an empty s matches any text; an s
      // longer than the text fails at once.
      if (s == null || s.Length > Length) return false;

      int consumed = 0; // how many characters of 's' have we checked so far

      for (int q = 0; q < myParts.Length; q++)
      {
        string part = myParts[q];
        for (int i = 0; i < part.Length; i++)
        {
          if (consumed >= s.Length) return true;
          if (part[i] != s[consumed]) return false;
          consumed++;
        }
      }
      return true;
    }
  }
}
