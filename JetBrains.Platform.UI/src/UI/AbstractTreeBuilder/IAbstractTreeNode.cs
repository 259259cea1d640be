using System.Collections.Generic;
using JetBrains.CommonControls;

namespace JetBrains.UI.AbstractTreeBuilder
{
  /// <summary>
  /// Common tree node interface.
  /// </summary>
  public interface IAbstractTreeNode
  {
    /// <summary>
    /// Parent node.
    /// </summary>
    IAbstractTreeNode Parent { get; }

    /// <summary>
    /// Child nodes.
    /// </summary>
    IEnumerable<IAbstractTreeNode> Children { get; }

    /// <summary>
    /// Gets or sets node expanded state.
    /// </summary>
    bool Expanded { get; set; }

    /// <summary>
    /// Adds new child node.
    /// </summary>
    /// <returns>New added node.</returns>
    IAbstractTreeNode AddChild();

    /// <summary>
    /// Adds mocking child node to show treeExpander, but do not add it to children collection.
    /// </summary>
    /// <returns>New added node.</returns>
    IAbstractTreeNode AddDummyChild();

    /// <summary>
    /// Removes child node.
    /// </summary>
    /// <param name="child">Node to remove.</param>
    void RemoveChild(IAbstractTreeNode child);

    /// <summary>
    /// Reorders children in place using the given comparer.
    /// </summary>
    void SortChildren(IComparer<IAbstractTreeNode> nodeComparer);
    
    /// <summary>
    /// Visual presentation.
    /// </summary>
    IPresentableItem PresentableItem { get; }
  }
}
