namespace JetBrains.SyneLio.RemoteRun.DiffViewer
{
  /// <summary>
  /// An external program that shows the difference between a local file and its workspace revision.
  /// </summary>
  public interface IDiffViewerInfo
  {
  }
}
