namespace JetBrains.Application.Components
{
  /// <summary>
  /// Null is zero, so a default value means Null: not composed yet.
  /// </summary>
  public enum ComponentContainerState
  {
    Null,
    Initialized,
    Disposing,
    Disposed
  }
}
