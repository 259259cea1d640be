namespace JetBrains.Metadata.Access
{
  /// <summary>
  /// Whether a table's rows are sorted by their primary key; the default is not known yet.
  /// </summary>
  public enum TableOrderingState
  {
    UNKNOWN,
    SORTED,
    UNSORTED
  }
}
