namespace JetBrains.UI.ToolWindowManagement
{
  /// <summary>
  /// An initial tool window docking.
  /// If any - floating is also an option.
  /// </summary>
  public enum ToolWindowInitialDocking
  {
    /// <summary>
    /// Used when we don't care. Typically, depends on a guest.
    /// </summary>
    NotSpecified,
    /// <summary>
    /// Edge dockings. NotSpecified is 0, so an unset value means no preference.
    /// </summary>
    Left,
    Right,
    Bottom,
    Top,
    Floating
  }
}
