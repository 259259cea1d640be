/*
 * Callback that receives the tree control and the node whose expanded state changed.
 */
namespace JetBrains.UI.AbstractTreeBuilder
{
  public delegate void ExpandedChangedHandler(IAbstractTreeControl treeControl, IAbstractTreeNode node);
}
