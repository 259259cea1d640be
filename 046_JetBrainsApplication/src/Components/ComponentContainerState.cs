namespace JetBrains.Application.Components
{
  /// <summary>
  /// Initial is zero, so a default value means Initial.
  /// </summary>
  public enum ComponentContainerState
  {
    Initial,
    Initialized,
    Disposing,
    Disposed
  }
}
