/*
 * Callback that reports a node's check state through out parameters, along with whether the node
 * shows a checkbox.
 */
using System.Windows.Forms;

namespace JetBrains.UI.AbstractTreeBuilder.DevExpressTree
{
  public delegate void GetTreeNodeCheckStateHandler(
    DevExpressTreeNode node, out CheckState state, out bool hasCheckBox);
}
