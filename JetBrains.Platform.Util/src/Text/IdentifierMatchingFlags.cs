using System;

namespace JetBrains.Text
{
  [Flags]
  public enum IdentifierMatchingFlags
  {
    None = 0,
    /// <summary>Capital letters of the filter also match small ones.</summary>
    MatchPrefixCaseInsensitive = 1,
    /// <summary>The match may start inside a word, not only where a word begins.</summary>
    MatchInsideCaseInsensitive = 2
  }
}
