/*
 * Classifies characters and finds word ranges in an IBuffer, splitting camel-case humps,
 * upper-case runs, digit runs and isolated hex numbers into separate words. FindRange grows a
 * range both ways while a predicate holds, and FindWord picks predicates from the class of the
 * character at the offset. The Right and Left scanners hand word characters to FindWord and return
 * underscore runs themselves.
 */
using System;
using JetBrains.Util;

namespace JetBrains.Text
{
  public static class WordUtil
  {
    public static readonly char[] SpaceDelimeters = new[] { ' ', '\t' };

    public static bool IsDigit(char c)
    {
      return char.IsDigit(c);
    }

    public static bool IsLower(char c)
    {
      return char.IsLower(c) && char.IsLetter(c);
    }

    public static bool IsLowerOrDigit(char c)
    {
      return IsLower(c) || IsDigit(c);
    }

    public static bool IsUpper(char c)
    {
      return char.IsUpper(c) && char.IsLetter(c);
    }

    public static bool IsUpperOrDigit(char c)
    {
      return IsUpper(c) || IsDigit(c);
    }

    public static bool IsLetter(char c)
    {
      return char.IsLetter(c);
    }

    public static bool IsWordChar(char c)
    {
      return IsLetter(c) || IsDigit(c);
    }

    public static bool IsDelimiter(char c)
    {
      return !IsWordChar(c);
    }

    public static bool IsHexDigit(char c)
    {
      return IsDigit(c) || ('a' <= c && c <= 'f') || ('A' <= c && c <= 'F');
    }

    public static bool IsStopChar(char c)
    {
      switch (c)
      {
        case '(':
        case ')':
        case '{':
        case '}':
        case '[':
        case ']':
        case ';':
        case '\'':
        case '"':
          return true;
      }
      return false;
    }

    /// <summary>
    /// Returns the half-open run of matching characters around pos, or InvalidRange when the
    /// character at pos fails; e.g. in "ab cd" with pos 1 and IsLetter it gives [0, 2). Clamping p1
    /// lets pos equal the length.
    /// </summary>
    public static TextRange FindRange(IBuffer s, int pos, Predicate<char> predicate)
    {
      int s_length = s.Length;
      int p1 = Math.Min(pos, s_length - 1);
      while (p1 >= 0 && predicate(s[p1]))
        p1--;
      int p2 = pos;
      while (p2 < s_length && predicate(s[p2]))
        p2++;
      return p1 < p2 ? new TextRange(p1 + 1, p2) : TextRange.InvalidRange;
    }

    ///<summary>
    /// Finds range of a wors in mixed case:
    /// word items are
    /// UC - fullyQualifiedUnityComponentProject, FULLYQualifiedUnityComponentProject, FULLYQUALIFIEDUnityComponentProject,
    /// LC - fully, unityComponent, qualified, FULLYQUALIFIED, FULLY, project
    /// _  - _, __, _2
    /// For example:
    /// internal E f(string SLNFilePath, string projectName, string projectPath, string projectGuid) {}
    /// UnityComponentProject \word:(\_*((UC{2,}LC\d*UC?)|(UC?LC*\d*)|(UC?)))
    ///</summary>
    public static TextRange FindWord(IBuffer s, int pos)
    {
      var s_length = s.Length;
      if (s_length == pos && s_length > 0) pos--;
      var c = s[pos];

      // HEX values consist of LC and digits. Look for them first. Ex: 8fa1
      if (IsHexDigit(c) || (!IsWordChar(c) && pos > 0 && IsHexDigit(s[pos - 1])))
      {
        // On a non-word character right after hex digits, the hex run to its left is used.
        var hexRange = IsHexDigit(c) ? FindRange(s, pos, IsHexDigit) : FindRange(s, pos - 1, IsHexDigit);
        // We have found isolated hex constants. Ex: new Color(0x9FA1)
        if ((hexRange.StartOffset == 0 || !IsWordChar(s[hexRange.StartOffset - 1])) &&
            (hexRange.EndOffset == s_length || !IsWordChar(s[hexRange.EndOffset])))
        {
          // Look for more long combinations if on letter.
          // 8ABC1A doesn't always mean hex value. QA1 is an example
          if (IsLower(c)) // lower hex letter has additional digits
          {
            // E.g. " 1Bad " with the caret on 'a': hex range [1, 5), lowercase run [3, 5), widened
            // over 'B' to [2, 5), which starts later and so wins as "Bad".
            var newRange = FindRange(s, pos, IsLowerOrDigit);

            // handle SQUnityComponentSLNSerializeTHeString case to SLNSerialize
            var fixedRange = newRange.StartOffset >= 1 && IsUpper(s[newRange.StartOffset - 1])
                               ? new TextRange(newRange.StartOffset - 1, newRange.EndOffset)
                               : newRange;
            if (fixedRange.StartOffset > hexRange.StartOffset) return fixedRange;
          }
          return hexRange; // 8A
        }
      }

      if (IsLower(c))
      {
        // E.g. "getValue2" with the caret on 'a': the lowercase-or-digit run [4, 9) is widened
        // over 'V' to [3, 9).
        var leftRange = FindRange(s, pos, IsLowerOrDigit);
        if (leftRange.StartOffset < 1 || !IsUpper(s[leftRange.StartOffset - 1])) return leftRange;
        return new TextRange(leftRange.StartOffset - 1, leftRange.EndOffset);
      }
      if (IsUpper(c))
      {
        if (pos + 1 < s_length && IsLower(s[pos + 1]))
        {
          var rightRange = FindRange(s, pos + 1, IsLowerOrDigit);
          return new TextRange(pos, rightRange.EndOffset);
        }
        // FUNInter DEBUGProduction
        var upperRange = FindRange(s, pos, IsUpperOrDigit);
        // E.g. "DEBUGProduction" with the caret on 'U': the run [0, 6) takes 'P', which starts the
        // next word since 'r' follows, so it is trimmed to [0, 5).
        if (upperRange.EndOffset < s_length && IsLower(s[upperRange.EndOffset]) &&
            !IsDigit(s[upperRange.EndOffset - 1]))
          upperRange = new TextRange(upperRange.StartOffset, upperRange.EndOffset - 1);
        return upperRange;
      }
      if (IsDigit(c))
      {
        // E.g. in "x42" the caret on '4' gives the hex run [1, 3), which touches 'x', so FindWord
        // restarts at 'x' and returns [0, 3).
        var numberRange = FindRange(s, pos, IsDigit);
        var prev = numberRange.StartOffset - 1;
        // Digits adjoining a letter belong to that letter's word.
        if (prev >= 0 && IsLetter(s[prev])) return FindWord(s, prev);
        var next = numberRange.EndOffset;
        if (next < s_length && IsLetter(s[next])) return FindWord(s, next);
        return numberRange;
      }

      return TextRange.InvalidRange;
    }

    /// <summary>
    /// Scans right skipping non-word characters; a word character returns FindWord there or, after
    /// underscores, the range from the first underscore up to it; a stop character after pos
    /// returns a range at the first underscore or itself.
    /// </summary>
    public static TextRange FindWordOrStopCharRight(IBuffer s, int pos)
    {
      var s_length = s.Length;
      var sLoLodash = -1;
      for (var i = pos; i < s_length; ++i)
      {
        if (i > pos && IsStopChar(s[i])) return new TextRange(sLoLodash >= 0 ? sLoLodash : i);
        if (s[i] == '_')
        {
          if (sLoLodash == -1) sLoLodash = i;
        }
        else if (IsWordChar(s[i]))
        {
          if (sLoLodash == -1) return FindWord(s, i);
          return new TextRange(sLoLodash, i);
        }
      }
      return TextRange.InvalidRange;
    }

    /// <summary>
    /// Scans left; returns a word FindWord finds starting before pos, else an underscore run ending
    /// at its rightmost underscore, e.g. "ab __" with pos 5 gives [3, 5).
    /// </summary>
    public static TextRange FindWordLeft(IBuffer s, int pos)
    {
      var leftIndex = -1;
      for (var i = pos - 1; i >= 0; --i)
      {
        if (s[i] == '_')
        {
          if (leftIndex == -1) leftIndex = i;
          continue;
        }

        if (IsWordChar(s[i]))
        {
          var result = FindWord(s, i);
          if (result.IsValid && result.StartOffset < pos) return result;
        }
        if (leftIndex >= 0) return new TextRange(i + 1, leftIndex + 1);
      }
      return TextRange.InvalidRange;
    }
  }
}
