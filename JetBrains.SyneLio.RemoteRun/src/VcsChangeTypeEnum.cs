namespace JetBrains.SyneLio.RemoteRun
{
  /// <summary>
  /// CHANGED is a rename or branch; MODIFIED an edit of the content.
  /// </summary>
  public enum VcsChangeTypeEnum
  {
    ADDED,
    CHANGED,
    MODIFIED,
    REMOVED,
    NOTCHANGED
  }
}
