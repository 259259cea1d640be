namespace JetBrains.Util
{
  /// <summary>
  /// Where an item goes relative to its anchor.
  /// </summary>
  public enum BeforeOrAfter
  {
    BEFORE,
    AFTER
  }
}
