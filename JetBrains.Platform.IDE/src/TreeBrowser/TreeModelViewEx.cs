using System.Drawing;
using JetBrains.Annotations;
using JetBrains.UI.TreeView;

namespace JetBrains.IDE.TreeBrowser
{
  public static class TreeModelViewEx
  {
    /// <summary>
    /// The bounds of the node's row in the view's client area; null when the row is not shown
    /// (a collapsed parent, or scrolled out of the view).
    /// </summary>
    public static Rectangle? GetNodeBounds([NotNull] this TreeModelView view, [CanBeNull] TreeModelViewNode node)
    {
      var row = view.ViewInfo.RowsInfo[node];
      if (row == null)
        return null;
      return row.Bounds;
    }
  }
}
