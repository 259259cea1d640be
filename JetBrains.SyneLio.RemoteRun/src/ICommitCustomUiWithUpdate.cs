namespace JetBrains.SyneLio.RemoteRun
{
  /// <summary>
  /// A provider's page of the commit dialog.
  /// </summary>
  public interface ICommitCustomUiWithUpdate
  {
  }
}
