namespace JetBrains.Application.Components
{
  /// <summary>
  /// Default and WithEnvironment share zero, so OnDemand is one.
  /// </summary>
  public enum ComponentInstantiation {
    Default,
    /// <summary>
    /// Two case labels for these would be a duplicate in a switch.
    /// </summary>
    WithEnvironment = 0, //! Synonim for Default value
    OnDemand 
  }
}
