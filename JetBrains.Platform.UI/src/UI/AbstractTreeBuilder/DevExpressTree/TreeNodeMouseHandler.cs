/*
 * Callback for a mouse button pressed at a point over a tree node.
 */
using System.Drawing;
using System.Windows.Forms;

namespace JetBrains.UI.AbstractTreeBuilder.DevExpressTree
{
  public delegate void TreeNodeMouseHandler(
    MouseButtons button, Point point, DevExpressTreeNode node);
}
