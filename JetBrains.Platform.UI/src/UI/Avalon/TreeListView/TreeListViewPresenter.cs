/*
 * An items control that hosts TreeListView rows in a recycling TreeListViewPanel, found in its
 * template by the name PART_Panel. For each item that is not already a TreeListViewItem, it
 * creates one tied to the templated-parent TreeListView. It passes scroll offset, viewport height
 * and scrolling to an index through to the panel.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using JetBrains.UI.Avalon.TreeListView.Contracts;
using JetBrains.Util;

namespace JetBrains.UI.Avalon.TreeListView
{
  public class TreeListViewPresenter : ItemsControl
  {
    private TreeListViewPanel myPanel;
    private Dictionary<INodeState, TreeListViewItem> myLoadedChildren;

    static TreeListViewPresenter()
    {
      FocusableProperty.OverrideMetadata(typeof(TreeListViewPresenter), new FrameworkPropertyMetadata(false));
    }
    
    /// <summary>
    /// Tells WPF that this control handles its own scrolling.
    /// </summary>
    protected override bool HandlesScrolling
    {
      get { return true; }
    }

    public IEnumerable<TreeListViewItem> LoadedChildren
    {
      get
      {
        // There is no panel before the template is applied, so an empty sequence is returned.
        // After that, this yields the panel's current children, which under virtualization are
        // only the generated rows.
        if (myPanel == null)
          return EmptyList<TreeListViewItem>.InstanceList;
        return myPanel.Children.Cast<TreeListViewItem>();
      }
    }

    public TreeListViewPresenter()
    {
      // Recycling reuses row containers as rows scroll out of view, which is why TreeListViewItem
      // reloads its state whenever its DataContext changes.
      VirtualizingStackPanel.SetVirtualizationMode(this, VirtualizationMode.Recycling);
    }

    public override void OnApplyTemplate()
    {
      base.OnApplyTemplate();

      // Null if the template has no PART_Panel of this type.
      myPanel = Template.FindName("PART_Panel", this) as TreeListViewPanel;
    }

    public new void BringIndexIntoView(int index)
    {
      myPanel.BringIndexIntoView(index);
    }

    protected override bool IsItemItsOwnContainerOverride(object item)
    {
      return item is TreeListViewItem;
    }

    protected override DependencyObject GetContainerForItemOverride()
    {
      var treeListView = GetTreeListView();
      return new TreeListViewItem(treeListView);
    }

    public TreeListView GetTreeListView()
    {
      // The cast throws if the templated parent is of any other type.
      return (TreeListView) TemplatedParent;
    }

    public double VerticalOffset()
    {
      return myPanel.VerticalOffset;
    }

    public double ViewportHeight()
    {
      return myPanel.ViewportHeight;
    }
  }
}
