/*
 * A row container for TreeListView that copies one INodeState into read-only dependency properties
 * for its template. When the DataContext becomes a node state, the item copies the level,
 * expansion, child presence and source object from it, and asks the tree whether the item is
 * selected. Later changes to IsExpanded are forwarded to the tree as expand requests. IsLocked is
 * recalculated from the tree's IsTopLevelLocked flag whenever Level changes.
 */
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using JetBrains.Annotations;
using JetBrains.UI.Avalon.TreeListView.Contracts;
using JetBrains.Util;

namespace JetBrains.UI.Avalon.TreeListView
{
  public class TreeListViewItem : Control
  {
    [PublicAPI] public static readonly DependencyProperty IsLockedProperty;
    public static readonly DependencyProperty IsExpandedProperty;
    public static readonly DependencyProperty IsSelectedProperty;
    public static readonly DependencyProperty HasChildrenProperty;
    public static readonly DependencyProperty LevelProperty;
    public static readonly DependencyProperty SourceObjectProperty;

    static readonly DependencyPropertyKey IsSelectedKey;
    static readonly DependencyPropertyKey HasChildrenKey;
    static readonly DependencyPropertyKey LevelKey;
    static readonly DependencyPropertyKey SourceObjectKey;

    readonly TreeListView myTreeListView;
    /// <summary>
    /// True while values are being copied from the node state, so the IsExpanded write during that
    /// copy is not taken as a request and sent back to the tree.
    /// </summary>
    bool myNodeStateChanging;
    /// <summary>
    /// Null until a DataContext that is an INodeState arrives. A DataContext of any other kind
    /// leaves the previous node state in place.
    /// </summary>
    [CanBeNull] INodeState myNodeState;

    public TreeListViewItem([NotNull] TreeListView tree)
    {
      // Directional keyboard navigation enters the item once and then moves on, instead of cycling
      // through the elements inside it.
      KeyboardNavigation.SetDirectionalNavigation(this, KeyboardNavigationMode.Once);
      myTreeListView = tree;
      // Runs while Level still has its default of 0, so a new item is locked whenever the tree
      // locks its top level, until Level is set.
      UpdateIsLocked();
    }

    protected override AutomationPeer OnCreateAutomationPeer()
    {
      return new TreeListViewItemAutomationPeer(NodeState, myTreeListView);
    }

    /// <summary>
    /// For example, with IsTopLevelLocked true, an item at Level 0 is locked and an item at Level 2
    /// is not.
    /// </summary>
    void UpdateIsLocked()
    {
      IsLocked = myTreeListView.IsTopLevelLocked && Level == 0;
    }

    static TreeListViewItem()
    {
      IsLockedProperty = DependencyProperty.Register("IsLocked", typeof(bool), typeof(TreeListViewItem), new UIPropertyMetadata(false));
      // BindsTwoWayByDefault lets a template binding write a user's expand toggle back into
      // IsExpanded, and OnPropertyChanged then forwards it to the tree.
      IsExpandedProperty = DependencyProperty.Register("IsExpanded", typeof(bool), typeof(TreeListViewItem), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
      IsSelectedKey = DependencyProperty.RegisterReadOnly("IsSelected", typeof(bool), typeof(TreeListViewItem), new PropertyMetadata());
      IsSelectedProperty = IsSelectedKey.DependencyProperty;
      HasChildrenKey = DependencyProperty.RegisterReadOnly("HasChildren", typeof(bool), typeof(TreeListViewItem), new PropertyMetadata());
      HasChildrenProperty = HasChildrenKey.DependencyProperty;
      // The change callback on Level keeps IsLocked in step with it.
      LevelKey = DependencyProperty.RegisterReadOnly("Level", typeof(int), typeof(TreeListViewItem), new PropertyMetadata(OnLevelChanged));
      LevelProperty = LevelKey.DependencyProperty;
      SourceObjectKey = DependencyProperty.RegisterReadOnly("SourceObject", typeof(object), typeof(TreeListViewItem), new PropertyMetadata());
      SourceObjectProperty = SourceObjectKey.DependencyProperty;

      DefaultStyleKeyProperty.OverrideMetadata(typeof(TreeListViewItem), new FrameworkPropertyMetadata(typeof(TreeListViewItem)));
    }

    public bool IsLocked
    {
      get { return (bool) GetValue(IsLockedProperty); }
      set { SetValue(IsLockedProperty, value); }
    }

    public bool IsExpanded
    {
      get { return (bool) GetValue(IsExpandedProperty); }
      set { SetValue(IsExpandedProperty, value); }
    }

    public bool IsSelected
    {
      get { return (bool) GetValue(IsSelectedProperty); }
      private set { SetValue(IsSelectedKey, value); }
    }

    public bool HasChildren
    {
      get { return (bool) GetValue(HasChildrenProperty); }
      private set { SetValue(HasChildrenKey, value); }
    }

    static void OnLevelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      ((TreeListViewItem) d).UpdateIsLocked();
    }

    public int Level
    {
      get { return (int) GetValue(LevelProperty); }
      private set { SetValue(LevelKey, value); }
    }

    public object SourceObject
    {
      get { return GetValue(SourceObjectProperty); }
      private set { SetValue(SourceObjectKey, value); }
    }

    [CanBeNull]
    public INodeState NodeState
    {
      get { return myNodeState; }
    }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
      base.OnPropertyChanged(e);
      if (e.Property == DataContextProperty)
      {
        var nodeState = DataContext as INodeState;
        if (nodeState == null)
          return;

        myNodeState = nodeState;
        myNodeStateChanging = true;
        Level = myNodeState.Level;
        IsExpanded = myNodeState.IsExpanded;
        HasChildren = myNodeState.HasChildren;
        SourceObject = myNodeState.SourceObject;
        // Selection is asked of the tree, not read from the node state.
        if (myTreeListView != null)
          IsSelected = myTreeListView.IsItemSelected(this);
        myNodeStateChanging = false;
      }
      else if (myNodeState != null && myNodeStateChanging == false)
      {
        // Only IsExpanded changes reach the tree. The tree receives the item itself, whose
        // IsExpanded already holds the new value.
        if (e.Property == IsExpandedProperty)
        {
          myTreeListView.OnExpandChangeRequest(this);
        }
      }
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
      base.OnKeyDown(e);
    }

    /// <summary>
    /// The equality check skips a redundant property write when the selection state is unchanged.
    /// </summary>
    internal void UpdateSelectionProperty(bool isSelected)
    {
      if (IsSelected == isSelected)
        return;
      IsSelected = isSelected;
    }
  }
}
