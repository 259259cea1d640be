namespace JetBrains.UI.ToolWindowManagement
{
  /// <summary>
  /// None is 0, so an unset scope means visibility is not persisted.
  /// </summary>
  public enum ToolWindowVisibilityPersistenceScope
  {
    /// <summary>
    /// Visibility state will not be persisted across restarts and solution open/close.
    /// </summary>
    None,
    /// <summary>
    /// Visibility state will be persisted across solution open/close.
    /// </summary>
    Solution,
    /// <summary>
    /// Visibility state will be persisted across restarts.
    /// </summary>
    Global
  }
}
