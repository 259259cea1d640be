/*
 * A checkable action that shows the tree browser's preview laid out horizontally, or hides it when
 * it is already shown that way. Update and Execute both fetch the panel from the data context and
 * do nothing when the panel is absent or cannot preview.
 */
using System.Windows.Forms;
using JetBrains.ActionManagement;
using JetBrains.Application.DataContext;

namespace JetBrains.IDE.TreeBrowser
{
  [ActionHandler("TreeModelBrowser.Preview.Horizontal")]
  public class HorizontalCodeViewAction : IActionHandler
  {
    public bool Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      var panel = context.GetData(TreeModelBrowser.TREE_ACTIONS);
      if (panel == null || !panel.PreviewSupported)
      {
        presentation.Visible = false;
        return false;
      }
      // The cast assumes the presentation is a CheckedActionPresentation; any other type throws
      // InvalidCastException.
      var visual = (CheckedActionPresentation) presentation;
      // Checked uses the same condition that Execute treats as "hide on next click".
      visual.Checked = panel.PreviewVisible && (panel.PreviewOrientation == Orientation.Horizontal);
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
      // Visible and horizontal becomes hidden. Any other state, such as hidden, or visible in the
      // other orientation, becomes visible and horizontal.
      if (panel.PreviewOrientation == Orientation.Horizontal && panel.PreviewVisible)
      {
        panel.PreviewVisible = false;
      }
      else
      {
        panel.PreviewOrientation = Orientation.Horizontal;
        panel.PreviewVisible = true;
      }
    }
  }
}
