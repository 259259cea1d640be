namespace JetBrains.Application.Progress
{
  /// <summary>
  /// What a transaction cookie does on dispose when it was neither committed nor rolled back
  /// explicitly.
  /// </summary>
  public enum DefaultAction
  {
    Commit,
    Rollback
  }
}
