namespace JetBrains.Util.Caches
{
  /// <summary>
  /// Keeps strong references to recently touched items, so their weak references are not collected while
  /// they are in use.
  /// </summary>
  public interface IWeakRefRetainerCache<in T>
  {
    int Count { get; }
    /// <summary>Marks the item as just used, adding it when missing.</summary>
    bool Touch(T item);
    bool Remove(T item);
    bool Contains(T item);
    void Clear();
  }
}
