namespace JetBrains.Util.Concurrency
{
  /// <summary>
  /// A lock that is acquired and released by the caller.
  /// </summary>
  public interface ISync
  {
    void Acquire();
    /// <summary>Waits at most <paramref name="timeout"/> milliseconds (-1 for ever); false if not acquired.</summary>
    bool TryAcquire(int timeout);
    void Release();
  }
}
