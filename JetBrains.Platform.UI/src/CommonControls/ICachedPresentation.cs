namespace JetBrains.CommonControls
{
  /// <summary>
  /// Represents a cached rich presentation.
  /// The client should reset the cashe when underlying presentation
  /// changes.
  /// </summary>
  public interface ICachedPresentation
  {
    /// <summary>
    /// Resets the cache.
    /// </summary>
    void ResetCache();
  }
}
