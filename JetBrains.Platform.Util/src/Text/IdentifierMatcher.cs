using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;

namespace JetBrains.Text
{
  /// <summary>
  /// Matches a filter against identifiers by their words ("camel humps"): a word begins at the start,
  /// at a capital after a small letter or digit, at the last capital of a run followed by a small
  /// letter ("IObject" is I + Object), and after a non-alphanumeric character. Each filter character
  /// either continues the current word with its next character, or starts the next word (the rest of
  /// the current word may be left out, but no word may be skipped). Small filter letters ignore case;
  /// capitals match capitals. A '*' stands for any run of characters; other characters match themselves.
  /// </summary>
  public class IdentifierMatcher
  {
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

    [NotNull] private readonly string myFilter;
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
      if (filter == null) throw new ArgumentNullException("filter");
      myFilter = filter;
      myStyle = style;
      myFlags = flags;
    }

    [NotNull]
    public string Filter
    {
      get { return myFilter; }
    }

    public bool Matches([NotNull] string text)
    {
      return MatchingIndicies(text) != null;
    }

    /// <summary>
    /// Which identifier character each filter character matched (wildcards have none), or null when
    /// the identifier does not match.
    /// </summary>
    [CanBeNull]
    public IEnumerable<MatchingIndex> MatchingIndicies([NotNull] string text)
    {
      if (text == null) throw new ArgumentNullException("text");
      switch (myStyle)
      {
        case IdentifierMatchingStyle.ContainsEachParticle:
          return MatchParticles(text);
        case IdentifierMatchingStyle.WILDCARDS:
          return MatchMask(text, 0, 0) ? new MatchingIndex[0] : null;
      }

      if (myFilter.Length == 0) return new MatchingIndex[0];
      var matched = new List<MatchingIndex>();
      if (myStyle == IdentifierMatchingStyle.MiddleOfIdentifier)
      {
        for (var start = 0; start < text.Length; start++)
          if (IsStartCandidate(text, start) && MatchFirst(text, start, matched))
            return matched;
        return null;
      }
      return MatchFirst(text, 0, matched) ? matched : null;
    }

    private bool IsStartCandidate([NotNull] string text, int index)
    {
      return myFilter[0] == '*' || !char.IsLetterOrDigit(myFilter[0]) || IsWordStart(text, index) ||
             (myFlags & IdentifierMatchingFlags.MatchInsideCaseInsensitive) != 0;
    }

    /// <summary>Matches the first filter character at the position, then the rest.</summary>
    private bool MatchFirst([NotNull] string text, int start, [NotNull] List<MatchingIndex> matched)
    {
      if (myFilter[0] == '*') return MatchFrom(text, 0, start, true, matched);
      if (start >= text.Length || !CharMatches(myFilter[0], text[start], true)) return false;
      matched.Add(new MatchingIndex(0, start));
      if (MatchFrom(text, 1, start + 1, false, matched)) return true;
      matched.RemoveAt(matched.Count - 1);
      return false;
    }

    /// <summary>
    /// Matches filter[filterIndex..] from text position <paramref name="position"/>, the one after the last matched character.
    /// </summary>
    private bool MatchFrom([NotNull] string text, int filterIndex, int position, bool afterWildcard, [NotNull] List<MatchingIndex> matched)
    {
      if (filterIndex == myFilter.Length)
        return myStyle != IdentifierMatchingStyle.EntireIdentifier || IsEntireTail(text, position, matched);

      var c = myFilter[filterIndex];
      if (c == '*')
        return MatchFrom(text, filterIndex + 1, position, true, matched);

      foreach (var candidate in Candidates(text, c, position, afterWildcard))
      {
        matched.Add(new MatchingIndex(filterIndex, candidate));
        if (MatchFrom(text, filterIndex + 1, candidate + 1, false, matched)) return true;
        matched.RemoveAt(matched.Count - 1);
      }
      return false;
    }

    /// <summary>Where the filter character may match, in the order they are tried.</summary>
    private IEnumerable<int> Candidates([NotNull] string text, char c, int position, bool afterWildcard)
    {
      if (afterWildcard)
      {
        for (var i = position; i < text.Length; i++)
          if (CharMatches(c, text[i], false) || (IsWordStart(text, i) && CharMatches(c, text[i], true)))
            yield return i;
        yield break;
      }
      if (position >= text.Length) yield break;

      // Continue the current word with its next character.
      if (!IsWordStart(text, position) && CharMatches(c, text[position], false))
        yield return position;

      // Or start the next word: the rest of the current word is left out, no whole word is.
      var next = position;
      while (next < text.Length && !IsWordStart(text, next) && (char.IsLetterOrDigit(c) || char.IsLetterOrDigit(text[next])))
        next++;
      if (next < text.Length && CharMatches(c, text[next], true))
        yield return next;
    }

    private bool CharMatches(char filterChar, char textChar, bool atWordStart)
    {
      if (filterChar == textChar) return true;
      var ignoreCase = char.IsLower(filterChar) || (myFlags & IdentifierMatchingFlags.MatchPrefixCaseInsensitive) != 0;
      return ignoreCase && char.ToUpperInvariant(filterChar) == char.ToUpperInvariant(textChar);
    }

    /// <summary>
    /// In the entire style, after the last filter character only the small letters of the word it
    /// began may remain.
    /// </summary>
    private static bool IsEntireTail([NotNull] string text, int position, [NotNull] List<MatchingIndex> matched)
    {
      if (position == text.Length) return true;
      if (matched.Count == 0 || !IsWordStart(text, matched[matched.Count - 1].TextIndex)) return false;
      for (var i = position; i < text.Length; i++)
        if (!char.IsLower(text[i]) && !char.IsDigit(text[i]))
          return false;
      return true;
    }

    public static bool IsWordStart([NotNull] string text, int index)
    {
      var c = text[index];
      if (!char.IsLetterOrDigit(c)) return false;
      if (index == 0) return true;
      var previous = text[index - 1];
      if (!char.IsLetterOrDigit(previous)) return true;
      if (!char.IsUpper(c)) return false;
      if (!char.IsUpper(previous)) return true;
      return index + 1 < text.Length && char.IsLower(text[index + 1]);
    }

    [CanBeNull]
    private IEnumerable<MatchingIndex> MatchParticles([NotNull] string text)
    {
      var particles = myFilter.Split(new[] {' ', '\t', '*'}, StringSplitOptions.RemoveEmptyEntries);
      return particles.All(particle => text.IndexOf(particle, StringComparison.OrdinalIgnoreCase) >= 0)
        ? new MatchingIndex[0]
        : null;
    }

    /// <summary>The mask matches the start of the text: "*" any run, "?" any one character.</summary>
    private bool MatchMask([NotNull] string text, int filterIndex, int textIndex)
    {
      if (filterIndex == myFilter.Length) return true;
      var c = myFilter[filterIndex];
      if (c == '*')
      {
        for (var i = textIndex; i <= text.Length; i++)
          if (MatchMask(text, filterIndex + 1, i)) return true;
        return false;
      }
      return textIndex < text.Length &&
             (c == '?' || char.ToUpperInvariant(c) == char.ToUpperInvariant(text[textIndex])) &&
             MatchMask(text, filterIndex + 1, textIndex + 1);
    }
  }
}
