/*
 * A virtualizing stack panel that runs measure and arrange through its owning TreeListView's
 * ExecuteGuarded, and measures inside the tree's read bracket. Each pass stores its size in a
 * field, then returns that field after the guarded call.
 */
using System.Windows;
using System.Windows.Controls;
using JetBrains.UI.Utils;
using JetBrains.Util.Special;

namespace JetBrains.UI.Avalon.TreeListView
{
  public class TreeListViewPanel : VirtualizingStackPanel
  {
    private Size myLastMeasured;
    private Size myLastArranged;

    protected override Size MeasureOverride(Size constraint)
    {
      // When the height is infinite, the panel reports a zero size instead of measuring its items.
      if (double.IsInfinity(constraint.Height))
        return new Size();

      var treeListView = GetTreeListView();
      if (treeListView == null)
        return base.MeasureOverride(constraint);

      treeListView.ExecuteGuarded("TreeListViewPaneel.Mesure", _ =>
      {
        using (treeListView.ReadBracketsOrDefault())
        {
          myLastMeasured = base.MeasureOverride(constraint);
        }
      });
      return myLastMeasured;
    }

    protected override Size ArrangeOverride(Size arrangeSize)
    {
      var treeListView = GetTreeListView();
      if (treeListView == null)
        return base.ArrangeOverride(arrangeSize);

      treeListView.ExecuteGuarded("TreeListViewPaneel.Mesure", _ =>
      {
        myLastArranged = base.ArrangeOverride(arrangeSize);
      });
      return myLastArranged;
    }

    TreeListView GetTreeListView()
    {
      // Returns null when the panel has no templated parent.
      return ((TreeListViewPresenter) TemplatedParent).IfNotNull(a => a.GetTreeListView());
    }

    /// <summary>
    /// Makes the protected base method public so the presenter can call it.
    /// </summary>
    public new void BringIndexIntoView(int index)
    {
      base.BringIndexIntoView(index);
    }
  }
}
