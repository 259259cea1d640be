namespace JetBrains.SyneLio.RemoteRun
{
  /// <summary>
  /// What the user can do with pending changes in the changes view.
  /// </summary>
  public enum VcsChangeActionEnum
  {
    Undo,
    Diff,
    Open
  }
}
