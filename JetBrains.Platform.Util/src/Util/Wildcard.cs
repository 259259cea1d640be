using System;
using JetBrains.Annotations;

namespace JetBrains.Util
{
  /// <summary>
  /// Only '*' (any run of characters) and '?' (one character) are special; there is no escape
  /// character.
  /// </summary>
  public class Wildcard
  {
    private readonly string myPattern;
    private readonly bool myCaseSensitive;

    /// <summary>
    /// Matches case-sensitively.
    /// </summary>
    public Wildcard(string pattern)
      : this(pattern, true)
    {
    }

    public Wildcard(string pattern, bool caseSensitive)
    {
      // Collapses runs of stars so the matcher never sees two adjacent '*' characters.
      myPattern = StringUtil.FullReplace(pattern, "**", "*");
      myCaseSensitive = caseSensitive;
      // Case-insensitive matching lowercases both pattern and input using the current culture.
      if (!caseSensitive)
        myPattern = myPattern.ToLower();
    }

    public string Pattern
    {
      get { return myPattern; }
    }

    // Implementation of Thomson non-deterministic algorithm
    public bool IsMatch([NotNull] string str)
    {
      if (str == null) throw new ArgumentNullException("str");

      // Normalized pattern
      string pattern = myPattern;
      // An empty pattern matches only the empty string.
      if (String.IsNullOrEmpty(pattern))
        return String.IsNullOrEmpty(str);
      if (!myCaseSensitive)
        str = str.ToLower();

      int patlen = pattern.Length;
      // Each entry is a pattern index; -1 marks a dead path. A state on '*' stays where it is and
      // spawns index+2 when the character after the star matches.
      var curStates = new LocalList<int>();
      curStates.Add(0);

      for (int s = 0; s < str.Length; s++)
      {
        char c = str[s];
        bool activeNfa = false;
        // n is fixed first, so states added during this character are only processed on the next
        // one.
        for (int i = 0, n = curStates.Count; i < n; i++)
        {
          // Nfa node is not consumed or transition is impossible
          int stateIndex = curStates[i];
          if (stateIndex >= patlen || stateIndex < 0) continue;
          activeNfa = true;

          // We either have a single char match or '*' at this position
          if (pattern[stateIndex] == '*')
          {
            if (stateIndex == patlen - 1)
              return true; // Star is the last char
            if (MatchChars(pattern[stateIndex + 1], c))
            {
              if (stateIndex == patlen - 2 && s == str.Length - 1)
                return true; // Match is complete
              // Duplicate states are not removed, so the list can grow on inputs with repeated
              // matches.
              curStates.Add(stateIndex + 2); // Move forward on match, star stays
            }
            // CurStates itself should not be updated for the star
          }
          else
            // Do either char match with the pattern or wildcard match with '?'
            if (MatchChars(pattern[stateIndex], c))
          {
            if (stateIndex == patlen - 1 && s == str.Length - 1)
              return true; // Both the path and pattern are consumed
            curStates[i]++;
          }
          else curStates[i] = -1; // Mark a wildcard transition as impossible
        }
        // Every path is dead or past the pattern end, so no later character can match.
        if (!activeNfa) return false;
      }

      // Pattern is consumed, if a star last char remains it is ok
      return curStates.Any(x => x == patlen - 1 && pattern[x] == '*');
    }

    private static bool MatchChars(char pat, char c)
    {
      return @pat == '?' || @pat == c;
    }

    public override string ToString()
    {
      return "Wildcard{" + myPattern + "}";
    }
  }
}
