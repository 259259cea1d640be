/*
 * Provides two value converters for item templates, and a UI Automation peer that exposes one tree
 * node (an INodeState) of a TreeListView as a tree item. The peer answers the ExpandCollapse,
 * SelectionItem and ScrollItem pattern requests with itself. It forwards those actions to the
 * owning TreeListView, identifying the node by its source object. Child peers are built anew from
 * the node's children on every request, and bounds come from the item's container when the tree
 * has one.
 */
using System.Collections.Generic;
using JetBrains.UI.Avalon.TreeListView.Contracts;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Data;
using System.Windows.Media;
using Point = System.Windows.Point;

namespace JetBrains.UI.Avalon.TreeListView
{
  public class LevelToIndentConverter : IValueConverter
  {
    /// <summary>
    /// Multiplies the level (which must be a boxed int) by the indent parsed from parameter; a null
    /// or unparsable parameter leaves indent 0. Example: level 3 with parameter "19" gives 57.0.
    /// </summary>
    public object Convert(object o, Type type, object parameter, System.Globalization.CultureInfo culture)
    {
      double indent = 0;

      if (parameter != null) 
        double.TryParse(parameter.ToString(), out indent);

      return (int) o*indent;
    }

    public object ConvertBack(object o, Type type, object parameter, System.Globalization.CultureInfo culture)
    {
      throw new NotSupportedException();
    }
  }

  public class BoolToVisibilityConverter : IValueConverter
  {
    /// <summary>
    /// Converts a bool value to Visible when true and to Hidden when false, so that the layout is preserved.
    /// </summary>
    public object Convert(object o, Type type, object parameter, System.Globalization.CultureInfo culture)
    {
      // The input must be a boxed bool for this cast.
      if ((bool) o)
        return Visibility.Visible;

      return Visibility.Hidden;
    }

    public object ConvertBack(object o, Type type, object parameter, System.Globalization.CultureInfo culture)
    {
      throw new NotSupportedException();
    }
  }

  public class TreeListViewItemAutomationPeer : AutomationPeer, IExpandCollapseProvider, ISelectionItemProvider, IScrollItemProvider
  {
    private readonly TreeListView myTree;
    private readonly INodeState myNodeState;

    /// <summary>
    /// Returns null for a node without a source object; GetContainer may also give null, which
    /// GetBoundingRectangleCore checks.
    /// </summary>
    private TreeListViewItem TryGetContainer()
    {
      if (myNodeState.SourceObject == null)
        return null;
      return myTree.GetContainer(myNodeState.SourceObject);
    }

    public TreeListViewItemAutomationPeer(INodeState nodeState, TreeListView tree)
    {
      myTree = tree;
      myNodeState = nodeState;
    }

    protected override string GetClassNameCore()
    {
      return "TreeListViewItem";
    }

    protected override AutomationControlType GetAutomationControlTypeCore()
    {
      return AutomationControlType.TreeItem;
    }

    protected override string GetNameCore()
    {
      // An empty name is reported when the source object is null.
      return myNodeState.SourceObject != null ? myNodeState.SourceObject.ToString() : string.Empty;
    }

    public override object GetPattern(PatternInterface patternInterface)
    {
      if (patternInterface == PatternInterface.ExpandCollapse)
        return this;
      if (patternInterface == PatternInterface.SelectionItem)
        return this;
      if (patternInterface == PatternInterface.ScrollItem)
        return this;
      return null;
    }

    /// <summary>
    /// Peers are not cached: each call wraps the node's current children in new peers sharing the
    /// same tree.
    /// </summary>
    protected override List<AutomationPeer> GetChildrenCore()
    {
      return myNodeState.Children.Select(nodeState => new TreeListViewItemAutomationPeer(nodeState, myTree)).Cast<AutomationPeer>().ToList();
    }

    protected override string GetAcceleratorKeyCore()
    {
      return null;
    }

    protected override string GetAccessKeyCore()
    {
      return null;
    }

    protected override string GetAutomationIdCore()
    {
      return null;
    }

    protected override Rect GetBoundingRectangleCore()
    {
      var container = TryGetContainer();
      // Rect.Empty is reported whenever no container is found for the node.
      return container != null ? VisualTreeHelper.GetDescendantBounds(container) : Rect.Empty;
    }

    protected override Point GetClickablePointCore()
    {
      return new Point();
    }

    protected override string GetHelpTextCore()
    {
      return null;
    }

    protected override string GetItemStatusCore()
    {
      return null;
    }

    protected override string GetItemTypeCore()
    {
      return null;
    }

    protected override AutomationPeer GetLabeledByCore()
    {
      return null;
    }

    protected override AutomationOrientation GetOrientationCore()
    {
      return AutomationOrientation.None;
    }

    protected override bool HasKeyboardFocusCore()
    {
      return false;
    }

    protected override bool IsContentElementCore()
    {
      return true;
    }

    protected override bool IsControlElementCore()
    {
      return true;
    }

    protected override bool IsEnabledCore()
    {
      return myTree.IsEnabled;
    }

    protected override bool IsKeyboardFocusableCore()
    {
      return true;
    }

    protected override bool IsPasswordCore()
    {
      return false;
    }

    protected override bool IsRequiredForFormCore()
    {
      return false;
    }

    protected override void SetFocusCore()
    {
      myTree.Focus(myNodeState);
    }

    ExpandCollapseState IExpandCollapseProvider.ExpandCollapseState
    {
      // HasChildren is checked before IsExpanded, so a node without children reports LeafNode
      // whatever its expanded flag.
      get
      {
        if (!myNodeState.HasChildren)
          return ExpandCollapseState.LeafNode;
        if (myNodeState.IsExpanded)
          return ExpandCollapseState.Expanded;
        return ExpandCollapseState.Collapsed;
      }
    }

    void IExpandCollapseProvider.Expand()
    {
      if (!IsEnabled())
        throw new ElementNotEnabledException();
      // Expanding through automation opens the whole subtree, since the predicate accepts every
      // object at any depth.
      myTree.ExpandAll(myNodeState.SourceObject, (obj, depth) => true);
    }

    void IExpandCollapseProvider.Collapse()
    {
      if (!IsEnabled())
        throw new ElementNotEnabledException();
      // Collapse likewise applies to the whole subtree below this node.
      myTree.CollapseAll(myNodeState.SourceObject);
    }

    bool ISelectionItemProvider.IsSelected
    {
      // Compares against node states, whereas the selection-changing methods below work with
      // source objects.
      get { return myTree.SelectedNodes.Contains(myNodeState); }
    }

    IRawElementProviderSimple ISelectionItemProvider.SelectionContainer
    {
      get { return null; }
    }

    void ISelectionItemProvider.Select()
    {
      var model = myNodeState.SourceObject;

      if (model == null)
        return;
      // Replaces the entire selection with this node's object.
      myTree.Select(new[] {model});
    }

    void ISelectionItemProvider.AddToSelection()
    {
      var model = myNodeState.SourceObject;

      if (model == null)
        return;

      if (!myTree.SelectedItems.Contains(model))
      {
        // Appends this object to the current selection only when it is not already selected;
        // otherwise nothing changes.
        myTree.Select(myTree.SelectedItems.Concat(new[] {model}));
      }
    }

    void ISelectionItemProvider.RemoveFromSelection()
    {
      var model = myNodeState.SourceObject;

      if (model == null)
        return;

      // Rebuilds the selection without this object, comparing by reference.
      myTree.Select(myTree.SelectedItems.Where(x => x != model));
    }

    protected override bool IsOffscreenCore()
    {
      return false;
    }

    void IScrollItemProvider.ScrollIntoView()
    {
      if (myNodeState.SourceObject == null)
        return;
      // Nodes without a source object are ignored; otherwise the tree is asked to bring the object
      // into view.
      myTree.BringIntoView(myNodeState.SourceObject);
    }
  }
}
