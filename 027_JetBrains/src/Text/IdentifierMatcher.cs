using System;
using System.Collections.Generic;
using JetBrains.Annotations;

namespace JetBrains.Text
{
  /// <summary>
  /// Where in an identifier a filter may match: from its first word, from any word, or covering it all.
  /// </summary>
  public enum IdentifierMatchingStyle
  {
    BeginingOfIdentifier,
    MiddleOfIdentifier,
    EntireIdentifier,
  }

  [Flags]
  public enum IdentifierMatchingFlags
  {
    None = 0,
    /// <summary>
    /// The filter also matches when the identifier (or, in the middle style, one of its words onward) starts with it ignoring case.
    /// </summary>
    MatchPrefixCaseInsensitive = 1,
    /// <summary>
    /// In the middle style, the match may also begin inside a word, its first character compared ignoring case.
    /// </summary>
    MatchInsideCaseInsensitive = 2,
  }

  /// <summary>
  /// A filter character and the identifier character it matched.
  /// </summary>
  public struct MatchingIndex
  {
    public readonly int FilterIndex;
    public readonly int TextIndex;

    public MatchingIndex(int filterIndex, int textIndex)
    {
      FilterIndex = filterIndex;
      TextIndex = textIndex;
    }
  }

  /// <summary>
  /// Matches identifiers by their words (humps): a word begins at the start, at each capital letter and after a separator such as
  /// '_' or '.'. A capital in the filter must begin a word; a lowercase letter either continues the current word or begins the next
  /// one (ignoring case). The rest of a word may be passed over, but never a whole word. '*' passes over anything.
  /// </summary>
  public class IdentifierMatcher
  {
    private readonly string myFilter;
    private readonly IdentifierMatchingStyle myStyle;
    private readonly IdentifierMatchingFlags myFlags;

    public IdentifierMatcher([NotNull] string filter)
      : this(filter, IdentifierMatchingStyle.BeginingOfIdentifier)
    {
    }

    public IdentifierMatcher([NotNull] string filter, IdentifierMatchingStyle style)
      : this(filter, style, IdentifierMatchingFlags.None)
    {
    }

    public IdentifierMatcher([NotNull] string filter, IdentifierMatchingStyle style, IdentifierMatchingFlags flags)
    {
      if (filter == null)
        throw new ArgumentNullException("filter");
      myFilter = filter;
      myStyle = style;
      myFlags = flags;
    }

    [NotNull]
    public string Filter
    {
      get { return myFilter; }
    }

    public bool Matches([NotNull] string identifier)
    {
      return MatchingIndicies(identifier) != null;
    }

    /// <summary>
    /// The identifier characters the filter characters matched, in order ('*' matches none of its own); null when the filter does
    /// not match.
    /// </summary>
    [CanBeNull]
    public IList<MatchingIndex> MatchingIndicies([NotNull] string identifier)
    {
      if (identifier == null)
        throw new ArgumentNullException("identifier");

      var result = new List<MatchingIndex>();
      if (myFilter.Length == 0)
        return result;

      bool middle = myStyle == IdentifierMatchingStyle.MiddleOfIdentifier;
      bool inside = middle && (myFlags & IdentifierMatchingFlags.MatchInsideCaseInsensitive) != 0;
      int lastStart = middle ? identifier.Length - 1 : 0;
      for (int start = 0; start <= lastStart; start++)
      {
        if (start > 0 && !inside && !IsWordStart(identifier, start) && char.IsLetterOrDigit(identifier[start]))
          continue;

        if (MatchFrom(identifier, 0, start, false, false, result))
          return result;
        result.Clear();

        if (inside && start < identifier.Length && myFilter[0] != '*' &&
            char.ToLowerInvariant(identifier[start]) == char.ToLowerInvariant(myFilter[0]))
        {
          result.Add(new MatchingIndex(0, start));
          if (MatchFrom(identifier, 1, start + 1, IsWordStart(identifier, start), false, result))
            return result;
          result.Clear();
        }

        if ((myFlags & IdentifierMatchingFlags.MatchPrefixCaseInsensitive) != 0 && MatchesPrefix(identifier, start))
        {
          for (int i = 0; i < myFilter.Length; i++)
            result.Add(new MatchingIndex(i, start + i));
          return result;
        }
      }
      return null;
    }

    private bool MatchesPrefix(string identifier, int start)
    {
      if (myFilter.IndexOf('*') >= 0 || identifier.Length - start < myFilter.Length)
        return false;
      if (string.Compare(identifier, start, myFilter, 0, myFilter.Length, StringComparison.OrdinalIgnoreCase) != 0)
        return false;
      return MatchesEnd(identifier, start + myFilter.Length, true);
    }

    /// <summary>
    /// Matches the filter from filterIndex against the identifier from textIndex. lastWasWordStart tells whether the last filter
    /// character began a word; afterStar whether a '*' lets the next one match anywhere further on.
    /// </summary>
    private bool MatchFrom(string text, int filterIndex, int textIndex, bool lastWasWordStart, bool afterStar, List<MatchingIndex> result)
    {
      if (filterIndex == myFilter.Length)
        return afterStar || MatchesEnd(text, textIndex, lastWasWordStart);

      char c = myFilter[filterIndex];
      if (c == '*')
        return MatchFrom(text, filterIndex + 1, textIndex, lastWasWordStart, true, result);

      if (afterStar)
      {
        for (int i = textIndex; i < text.Length; i++)
        {
          bool wordStart = IsWordStart(text, i);
          if (text[i] == c || (wordStart && MatchesWordStart(c, text[i])))
          {
            if (TryNext(text, filterIndex, i, wordStart, result))
              return true;
          }
        }
        return false;
      }

      // The next word begins at the first word start on, so the rest of the current word (and separators) may be passed over.
      int next = NextWordStart(text, textIndex);
      if (next >= 0 && MatchesWordStart(c, text[next]) && TryNext(text, filterIndex, next, true, result))
        return true;

      if (textIndex < text.Length && !char.IsUpper(c) && text[textIndex] == c && TryNext(text, filterIndex, textIndex, false, result))
        return true;

      // A separator in the filter may also end the current word at that separator.
      if (!char.IsLetterOrDigit(c))
      {
        for (int i = textIndex; i < text.Length && !(i > textIndex && IsWordStart(text, i)); i++)
        {
          if (text[i] == c)
            return TryNext(text, filterIndex, i, false, result);
          if (!char.IsLetterOrDigit(text[i]))
            break;
        }
      }
      return false;
    }

    private bool TryNext(string text, int filterIndex, int textIndex, bool wordStart, List<MatchingIndex> result)
    {
      result.Add(new MatchingIndex(filterIndex, textIndex));
      if (MatchFrom(text, filterIndex + 1, textIndex + 1, wordStart, false, result))
        return true;
      result.RemoveAt(result.Count - 1);
      return false;
    }

    /// <summary>
    /// Only the entire style has a say about what follows the match: nothing, or the lowercase rest of a word the last filter
    /// character began.
    /// </summary>
    private bool MatchesEnd(string text, int textIndex, bool lastWasWordStart)
    {
      if (myStyle != IdentifierMatchingStyle.EntireIdentifier || textIndex >= text.Length)
        return true;
      if (!lastWasWordStart)
        return false;
      for (int i = textIndex; i < text.Length; i++)
        if (IsWordStart(text, i))
          return false;
      return true;
    }

    /// <summary>
    /// A capital in the filter must be that capital; any other character is compared ignoring case.
    /// </summary>
    private static bool MatchesWordStart(char filterChar, char textChar)
    {
      if (char.IsUpper(filterChar))
        return filterChar == textChar;
      return char.ToLowerInvariant(filterChar) == char.ToLowerInvariant(textChar);
    }

    private static int NextWordStart(string text, int index)
    {
      for (int i = index; i < text.Length; i++)
        if (IsWordStart(text, i))
          return i;
      return -1;
    }

    private static bool IsWordStart(string text, int index)
    {
      char c = text[index];
      if (!char.IsLetterOrDigit(c))
        return false;
      return index == 0 || char.IsUpper(c) || !char.IsLetterOrDigit(text[index - 1]);
    }
  }

  public static class IdentifierMatcherUtils
  {
    /// <summary>
    /// How far the identifier is from the filter, lower being closer: one for each identifier character the filter did not match
    /// and for each matched character of another case; <see cref="int.MaxValue"/> when the filter does not match.
    /// </summary>
    public static int CalculateScore([NotNull] IdentifierMatcher matcher, [NotNull] string identifier)
    {
      if (matcher == null)
        throw new ArgumentNullException("matcher");
      IList<MatchingIndex> indices = matcher.MatchingIndicies(identifier);
      if (indices == null)
        return int.MaxValue;
      int score = identifier.Length - indices.Count;
      foreach (MatchingIndex index in indices)
        if (identifier[index.TextIndex] != matcher.Filter[index.FilterIndex])
          score++;
      return score;
    }
  }
}
