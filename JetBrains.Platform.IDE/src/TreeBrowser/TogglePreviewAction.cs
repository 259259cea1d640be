/*
 * Toggles the tree browser's preview pane on and off. The action is hidden when the data context
 * has no panel or the panel cannot preview. Update also takes the action's text from the panel.
 */
using JetBrains.ActionManagement;
using JetBrains.Application.DataContext;

namespace JetBrains.IDE.TreeBrowser
{
  [ActionHandler("TreeModelBrowser.Preview.Toggle")]
  public class TogglePreviewAction : IActionHandler
  {
    public bool Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      var panel = context.GetData(TreeModelBrowser.TREE_ACTIONS);
      if (panel == null || !panel.PreviewSupported)
      {
        presentation.Visible = false;
        return false;
      }
      // The cast assumes the presentation is a CheckedActionPresentation; any other type throws.
      var visual = (CheckedActionPresentation) presentation;
      visual.Checked = panel.PreviewVisible;
      visual.Text = panel.PreviewActionName;
      // The description is built from the text just set: "Show Preview" becomes "Show Preview
      // (Alt-P)". The shortcut text is fixed here.
      presentation.Description = string.Format("{0} (Alt-P)", visual.Text);
      presentation.Visible = true;
      return true;
    }

    public void Execute(IDataContext context, DelegateExecute nextExecute)
    {
      var panel = context.GetData(TreeModelBrowser.TREE_ACTIONS);
      if (panel == null || !panel.PreviewSupported)
      {
        return;
      }
      panel.PreviewVisible = !panel.PreviewVisible;
    }
  }
}
