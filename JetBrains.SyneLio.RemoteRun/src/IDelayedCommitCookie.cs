namespace JetBrains.SyneLio.RemoteRun
{
  /// <summary>
  /// What a provider needs to find the changes it put aside for a pre-tested commit.
  /// </summary>
  public interface IDelayedCommitCookie
  {
    /// <summary>
    /// The Id of the provider that gave the cookie.
    /// </summary>
    string ProviderId { get; }

    /// <summary>
    /// Set by CleanUp: the cookie's changes have been dealt with.
    /// </summary>
    bool IsCleaned { get; set; }
  }
}
