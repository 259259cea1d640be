/*
 * Registers, for the injected lifetime, a data rule that derives one tree view node from the
 * current set of view nodes.
 */
using JetBrains.ActionManagement;
using JetBrains.Application;
using JetBrains.Application.DataContext;
using JetBrains.DataFlow;
using JetBrains.TreeModels;
using JetBrains.UI.TreeView;

namespace JetBrains.IDE.TreeBrowser
{
  [ShellComponent]
  internal class TreeModelBrowserRules
  {
    public TreeModelBrowserRules(IActionManager actionManager, Lifetime lifetime)
    {
      actionManager.DataContexts.RegisterDataRule(lifetime, "TreeModelViewNodeFromNodes", TreeModelBrowser.TREE_MODEL_VIEW_NODE,
        TreeModelViewNodeFromNodes);
    }

    private static TreeModelViewNode TreeModelViewNodeFromNodes(IDataContext context)
    {
      var items = context.GetData(TreeModelBrowser.TREE_MODEL_VIEW_NODES);
      // A node is produced only when exactly one is present; a missing list, an empty one, or two
      // or more nodes all give null.
      if (items == null || items.Count != 1) return null;
      return items[0];
    }
  }
}
