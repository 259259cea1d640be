namespace JetBrains.Util
{
  /// <summary>
  /// A cache of values by key, which may evict entries.
  /// </summary>
  public interface ICache<TKey, TValue>
  {
    int Count { get; }
    bool Lookup(TKey key, out TValue value);
    void Provide(TKey key, TValue value);
    TValue GetValue(TKey key);
    void Invalidate(TKey key);
    void Clear();
  }
}
