/*
 * Handles the ExpandAll action by calling ExpandAll on the tree panel actions found in the data
 * context.
 */
using JetBrains.ActionManagement;
using JetBrains.Annotations;
using JetBrains.Application.DataContext;

namespace JetBrains.IDE.TreeBrowser
{
  [ActionHandler("TreeModelBrowser.ExpandAll")]
  public class TreeModelBrowserExpandAllAction : IActionHandler
  {
    public bool Update([NotNull] IDataContext context, [NotNull] ActionPresentation presentation,
                       [NotNull] DelegateUpdate nextUpdate)
    {
      // The action is enabled only when the context carries non-null tree panel actions.
      return IDataContextEx.CheckAllNotNull(context, TreeModelBrowser.TREE_ACTIONS);
    }

    public void Execute([NotNull] IDataContext context, [NotNull] DelegateExecute nextExecute)
    {
      ITreePanelActions actions = context.GetData(TreeModelBrowser.TREE_ACTIONS);
      // Guarded again so that a context without panel actions makes Execute a no-op.
      if (actions != null)
        actions.ExpandAll();
    }
  }
}
