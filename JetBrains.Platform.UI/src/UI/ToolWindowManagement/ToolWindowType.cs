namespace JetBrains.UI.ToolWindowManagement
{
  /// <summary>
  /// Undefined is 0, the value of an unset field, and matches neither instance policy.
  /// </summary>
  public enum ToolWindowType
  {
    Undefined,

    /// <summary>
    /// With this policy, convenient API methods will show and activate existed instance.
    /// From the other hand - any activation/show method will activate and show existed instance.
    /// </summary>
    SingleInstance,

    /// <summary>
    /// With this policy, convenient API methods will each time create new instance of the window.
    /// </summary>
    MultiInstance
  }
}
