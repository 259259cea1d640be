namespace JetBrains.UI.AbstractTreeBuilder
{
  /// <summary>
  /// Common tree control interface.
  /// </summary>
  public interface IAbstractTreeControl
  {
    /// <summary>
    /// Root node.
    /// </summary>
    IAbstractTreeNode Root { get; }

    /// <summary>
    /// Occurs when expanded state changes.
    /// </summary>
    event ExpandedChangedHandler ExpandedChanged;

    /// <summary>
    /// Each StartTransaction must be matched by an EndTransaction so that batched node changes are
    /// applied together.
    /// </summary>
    void StartTransaction();

    void EndTransaction();
  }
}
