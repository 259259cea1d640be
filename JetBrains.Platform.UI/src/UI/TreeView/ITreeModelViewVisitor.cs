/*
 * Extends a tree model visitor with visit methods for the whole view, a view node, and one cell (a
 * node plus a column). Each method takes a progress indicator.
 */
using JetBrains.Application.Progress;
using JetBrains.UI.Controls.TreeView;

namespace JetBrains.UI.TreeView
{
  public interface ITreeModelViewVisitor : ITreeModelVisitor
  {
    void VisitTreeModelView(TreeModelView modelView, IProgressIndicator progress);
    void VisitTreeModelViewNode(TreeModelViewNode modelViewNode, IProgressIndicator progress);
    void VisitTreeModelViewNodeCell(TreeModelViewNode modelViewNode, TreeModelViewColumn modelViewColumn, IProgressIndicator progress);
  }
}
