/*
 * Callback that toggles the check state of a whole set of tree nodes in one call.
 */
using System.Collections.Generic;

namespace JetBrains.UI.AbstractTreeBuilder.DevExpressTree
{
  public delegate void ToggleTreeNodeCheckStateHandler(ICollection<DevExpressTreeNode> nodes);
}
