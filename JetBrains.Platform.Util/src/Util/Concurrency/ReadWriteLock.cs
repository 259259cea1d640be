namespace JetBrains.Util.Concurrency
{
  /// <summary>
  /// A pair of locks: the read lock may be held by many threads at once, the write lock by one only.
  /// </summary>
  public interface ReadWriteLock
  {
    ISync ReadLock { get; }
    ISync WriteLock { get; }
  }
}
