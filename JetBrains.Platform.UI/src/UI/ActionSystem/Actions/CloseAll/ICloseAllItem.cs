namespace JetBrains.UI.ActionSystem.Actions.CloseAll
{
  /// <summary>
  /// Represents one closable object (e.g. document, open window, etc.) in "Close all..." operation.
  /// </summary>
  public interface ICloseAllItem
  {
    /// <summary>
    /// Returns display name for the closable object.
    /// </summary>
    string Title { get; }

    /// <summary>
    /// Returns <see langword="true"/> if the object can be closed.
    /// </summary>
    bool CanClose { get; }

    /// <summary>
    /// Returns <see langword="false"/> if the object should not be closed due to internal restrictions or <see langword="true"/> otherwise.
    /// </summary>
    bool QueryClose { get; }

    /// <summary>
    /// Returns <see langword="true"/> if this objects is active.
    /// </summary>
    bool IsCurrentItem { get; }
  }
}
