namespace JetBrains.UI.AbstractTreeBuilder
{
  /// <summary>
  /// Handles presentation of concrete tree items.
  /// </summary>
  public interface ITreeStructurePresenter
  {
    /// <summary>
    /// Fills the node with visual presentation of the tree item.
    /// </summary>
    /// <param name="node">The tree node.</param>
    /// <param name="item">The tree item.</param>
    void UpdateNode(IAbstractTreeNode node, object item);

    /// <summary>
    /// Disposes the node.
    /// </summary>
    /// <param name="node">The tree node.</param>
    /// <param name="item">The tree item.</param>
    void DisposeNode(IAbstractTreeNode node, object item);
  }
}
