namespace JetBrains.SyneLio.RemoteRun
{
  /// <summary>
  /// What a provider needs to find the changes it put aside for a pre-tested commit.
  /// </summary>
  public interface IDelayedCommitCookie
  {
  }
}
