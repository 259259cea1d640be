/*
 * Handles an action that toggles a vertical preview pane, reading the tree panel's actions from
 * the data context. Update hides the action when no panel actions exist or preview is unsupported,
 * and otherwise shows it checked while the preview is visible and vertical; Execute hides that
 * preview, or otherwise makes the preview visible and vertical.
 */
using System.Windows.Forms;
using JetBrains.ActionManagement;
using JetBrains.Application.DataContext;

namespace JetBrains.IDE.TreeBrowser
{
  [ActionHandler("TreeModelBrowser.Preview.Vertical")]
  public class VerticalCodeViewAction : IActionHandler
  {
    public bool Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      var actions = context.GetData(TreeModelBrowser.TREE_ACTIONS);
      if (actions == null || !actions.PreviewSupported)
      {
        presentation.Visible = false;
        return false;
      }
      
      // The cast requires a checkable presentation; any other presentation type throws here.
      var checkedPresentation = (CheckedActionPresentation) presentation;
      checkedPresentation.Checked = actions.PreviewVisible && actions.PreviewOrientation == Orientation.Vertical;
      presentation.Visible = true;

      return true;
    }

    public void Execute(IDataContext context, DelegateExecute nextExecute)
    {
      var actions = context.GetData(TreeModelBrowser.TREE_ACTIONS);
      if (actions == null || !actions.PreviewSupported) return;

      // A visible horizontal preview is not hidden but turned vertical, so only running on a
      // visible vertical preview hides it.
      if (actions.PreviewOrientation == Orientation.Vertical && actions.PreviewVisible)
      {
        actions.PreviewVisible = false;
      }
      else                    
      {
        actions.PreviewOrientation = Orientation.Vertical;
        actions.PreviewVisible = true;
      }
    }
  }
}
