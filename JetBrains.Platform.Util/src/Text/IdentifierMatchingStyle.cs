namespace JetBrains.Text
{
  /// <summary>
  /// Where in an identifier a filter may match.
  /// </summary>
  public enum IdentifierMatchingStyle
  {
    /// <summary>The match starts at the first word.</summary>
    BeginingOfIdentifier,
    /// <summary>The match starts at any word.</summary>
    MiddleOfIdentifier,
    /// <summary>The match starts at the first word and leaves no word unmatched.</summary>
    EntireIdentifier,
    /// <summary>Each space-separated particle of the filter occurs somewhere in the identifier, ignoring case.</summary>
    ContainsEachParticle,
    /// <summary>The filter is a mask ('*' any run, '?' any one character) for the identifier's start, ignoring case.</summary>
    WILDCARDS
  }
}
