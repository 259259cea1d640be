/*
 * Collapses the tree browser found in the data context. The action is enabled only while that
 * tree-actions data is present.
 */
using JetBrains.ActionManagement;
using JetBrains.Application.DataContext;
using JetBrains.UI.Icons;
using JetBrains.Util;

namespace JetBrains.IDE.TreeBrowser
{
  [ActionHandler("TreeModelBrowser.CollapseAll")]
  public class TreeModelBrowserCollapseAllAction : IActionHandler
  {
    public bool Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      return context.CheckAllNotNull(TreeModelBrowser.TREE_ACTIONS);
    }

    public void Execute(IDataContext context, DelegateExecute nextExecute)
    {
      var actions = context.GetData(TreeModelBrowser.TREE_ACTIONS);
      // Execute checks for null again, because the context it receives is not guaranteed to hold
      // the data.
      if (actions != null)
      {
        actions.CollapseAll();
      }
    }
  }
}
