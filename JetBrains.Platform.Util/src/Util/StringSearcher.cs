/*
 * Finds occurrences of a fixed pattern in an IBuffer with the Boyer–Moore–Horspool method. The
 * constructor builds a bad-character shift table for the 128 ASCII code points. Find aligns the
 * pattern at a candidate offset and compares from its last character backwards; on a mismatch it
 * advances by the table entry for the buffer character under the pattern's last position.
 * Case-insensitive searches lowercase the pattern once and each buffer character as it is read,
 * both with invariant rules. FindAll calls Find repeatedly, resuming one past each match.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using JetBrains.Text;

namespace JetBrains.Util
{
  public sealed class StringSearcher
  {
    private readonly string myPattern;

    private readonly int myPatternLength;
    private readonly char[] myPatternArray;
    private readonly int[] mySearchTable = new int[128];
    private readonly bool myCaseSensitive = true;
    private readonly bool myForwardDirection = true;

    public StringSearcher(string pattern, bool caseSensitive)
    {
      // A null or empty pattern is rejected with ArgumentException.
      if (string.IsNullOrEmpty(pattern))
        throw new ArgumentException("pattern");

      myPattern = pattern;
      myCaseSensitive = caseSensitive;

      // Pattern keeps the caller's casing, while all comparisons use this array.
      myPatternArray = myCaseSensitive ? myPattern.ToCharArray() : myPattern.ToLowerInvariant().ToCharArray();
      myPatternLength = myPatternArray.Length;

      myForwardDirection = true;

      for (int i = 0; i < mySearchTable.Length; i++)
      {
        // j starts at the second-to-last pattern character, so the last character never counts and
        // every shift is at least 1.
        int j = myPatternLength - 2;

        for (; j >= 0; j--)
        {
          if (myForwardDirection)
          {
            if (myPatternArray[j] != i)
              continue;
          }
          else
          {
            if (myPatternArray[myPatternLength - 1 - j] != i)
              continue;
          }

          break;
        }

        // The shift is the distance from the rightmost earlier occurrence of i to the pattern's
        // end, or the full length when i does not occur. Example "abcab": 'a' gives 1, 'b' gives
        // 3, 'c' gives 2, 'z' gives 5.
        mySearchTable[i & 0x7F] = myPatternLength - j - 1;
      }
    }

    public string Pattern
    {
      get { return myPattern; }
    }

    public bool CaseSensitive
    {
      get { return myCaseSensitive; }
    }

    public int Find(IBuffer buffer)
    {
      return Find(buffer, 0, buffer.Length);
    }

    public int Find(IBuffer buffer, int startOffset, int endOffset)
    {
      if (myForwardDirection)
      {
        int curMatchIndex = startOffset;
        // This is the last start at which the whole pattern still fits before endOffset, so any
        // match returned lies within [startOffset, endOffset).
        int lastMatchIndex = endOffset - myPatternLength;

        while (curMatchIndex <= lastMatchIndex)
        {
          int j = myPatternLength - 1;

          char lastChar = buffer[curMatchIndex + j];

          if (!myCaseSensitive)
            lastChar = Char.ToLower(lastChar, CultureInfo.InvariantCulture);

          if (myPatternArray[j] == lastChar)
          {
            j--;

            for (; j >= 0; j--)
            {
              char ch = buffer[curMatchIndex + j];

              if (!myCaseSensitive)
                ch = Char.ToLower(ch, CultureInfo.InvariantCulture);

              if (myPatternArray[j] != ch)
                break;
            }

            if (j < 0)
              return curMatchIndex;
          }

          // get bad-char shift
          int shift = (lastChar >= '\x0000') && (lastChar < '\u0080') ? mySearchTable[lastChar & 0x7F] : 1;

          curMatchIndex += shift;
        }

        return -1;
      }
      else
      {
        int curMatchIndex = buffer.Length - endOffset + 1;
        int lastMatchIndex = buffer.Length - startOffset - myPatternLength + 1;

        while (curMatchIndex <= lastMatchIndex)
        {
          int j = myPatternLength - 1;

          char lastChar = buffer[buffer.Length - (curMatchIndex + j)];

          if (!myCaseSensitive)
            lastChar = Char.ToLower(lastChar, CultureInfo.InvariantCulture);

          if (myPatternArray[myPatternLength - 1 - j] == lastChar)
          {
            j--;

            for (; j >= 0; j--)
            {
              char ch = buffer[buffer.Length - (curMatchIndex + j)];

              if (!myCaseSensitive)
                ch = Char.ToLower(ch, CultureInfo.InvariantCulture);

              if (myPatternArray[myPatternLength - 1 - j] != ch)
                break;
            }

            if (j < 0)
              return buffer.Length - curMatchIndex - myPatternLength + 1;
          }

          // get bad-char shift
          int shift = (lastChar >= '\x0000') && (lastChar < '\u0080') ? mySearchTable[lastChar & 0x7F] : 1;

          curMatchIndex += shift;
        }

        return -1;
      }
    }

    public IList<int> FindAll(IBuffer buffer)
    {
      return FindAll(buffer, 0, buffer.Length);
    }

    public IList<int> FindAll(IBuffer buffer, int startOffset, int endOffset)
    {
      LocalList<int> list = new LocalList<int>();

      while (true)
      {
        int index = Find(buffer, startOffset, endOffset);
        if (index < 0)
          break;

        list.Add(index);
        // Resuming one past the match reports overlapping matches: "aa" in "aaa" yields 0 and 1.
        startOffset = index + 1;
      }

      return list.ResultingList();
    }
  }
}
