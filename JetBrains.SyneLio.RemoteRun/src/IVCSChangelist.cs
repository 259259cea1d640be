namespace JetBrains.SyneLio.RemoteRun
{
  /// <summary>
  /// A named group of pending changes.
  /// </summary>
  public interface IVCSChangelist
  {
    string Name { get; }
  }
}
