/*
 * Implements a WPF control that shows a hierarchical model as a flat, virtualized list of rows
 * with grid-view columns, selection, expansion, sorting and filtering. The model comes from
 * ModelSource, or else from ItemsSource plus the children bindings. It is wrapped in a node state
 * provider. That provider's flattened rows feed FlattenedTree, and its selection manager drives
 * SelectedItem, SelectedItems and the SelectionChanged event. Mouse, keyboard and layout entry
 * points run through ExecuteGuarded, and model reads are wrapped in ReadBracketsOrDefault scopes.
 * Focus and scrolling are usually deferred through the dispatcher, because row containers only
 * exist after the presenter has laid out rows.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.UI.Avalon.TreeListView.Contracts;
using JetBrains.UI.Avalon.TreeListView.Implementation;
using JetBrains.UI.Avalon.TreeListView.Implementation.Default;
using JetBrains.Util;
using DispatcherPriority = System.Windows.Threading.DispatcherPriority;
using JetBrains.Util.Special;
using JetBrains.UI.Avalon.TreeListView.Implementation.VirtualData;
using Key = System.Windows.Input.Key;


namespace JetBrains.UI.Avalon.TreeListView
{
  /// <summary>
  /// Container lookups, focus moves and scrolling rely on myPresenter, which OnApplyTemplate looks
  /// up as the template part PART_Presenter.
  /// </summary>
  [XamlItemsControl]
  public class TreeListView : Control
  {
    /// <summary>
    /// Bubbling event raised at the end of OnSelectionChanged, after SelectedItem has been brought
    /// in line. The constructor also listens to it to mirror the selection into the SelectedItems
    /// properties.
    /// </summary>
    public static readonly RoutedEvent SelectionChangedEvent = EventManager.RegisterRoutedEvent("SelectionChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(TreeListView));
    /// <summary>
    /// Raised through HandleActivate on a double click or Return. If a handler sets Handled, the
    /// double-click expand toggle is skipped, and Return reports the key as handled.
    /// </summary>
    public static readonly RoutedEvent ItemActivatedEvent = EventManager.RegisterRoutedEvent("ItemActivated", RoutingStrategy.Bubble, typeof(ItemActivatedHandler), typeof(TreeListView));
    

    public TreeListView()
    {
      // Starts as an empty array. It is only kept in sync with the selection while
      // IsSelectedItemsPropertyActive is true.
      SelectedItemsProperty = new Property<IList<object>>(EternalLifetime.Instance, "SelectedItemsProperty", EmptyArray<object>.Instance);
      // The Multiply key expands at most this many levels below the node it is pressed on.
      KeyboardExpandAllLimit = 10;
      // The column collection is stored through the read-only key. Any change to it recomputes
      // IsHeaderVisibleCalculated.
      this.SetValue(ColumnsKey, new TreeListViewColumnCollection(this));
      Columns.CollectionChanged += (sender, args) =>
        {
          UpdateIsHeaderVisibleCalculated();
        };
      // Turns on item-based scrolling and UI virtualization. Once a model exists,
      // InvalidateNodeProvider resets IsVirtualizing to match IsDataVirtualizationEnabled.
      ScrollViewer.SetCanContentScroll(this, true);
      VirtualizingStackPanel.SetIsVirtualizing(this, true);
      // Click events from any ButtonBase inside the control bubble here. HeaderClickHandler keeps
      // only clicks on column headers.
      this.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(HeaderClickHandler));

      // While mirroring is active, each selection change copies the selected objects into both the
      // dependency property and SelectedItemsProperty. The copy is materialized with ToList
      // because SelectedItems is lazy. The artificial-change token tags the write.
      this.AddHandler(SelectionChangedEvent, new RoutedEventHandler(delegate
        {
          if ((bool) GetValue(IsSelectedItemsPropertyActiveProperty))
          {
            var list = SelectedItems.ToList();
            SetValue(SelectedItemsDependencyProperty, list);
            SelectedItemsProperty.SetValue(list, myTokenArtificialChange);
          }
        }));
      // Writes from outside select the given items. Writes tagged with myTokenArtificialChange
      // come from the handler above and are skipped; otherwise selecting would raise
      // SelectionChanged, which would write the list back and select again.
      SelectedItemsProperty.Change.Advise(EternalLifetime.Instance,
        args =>
          {
            if (ReferenceEquals(args.Cookie, myTokenArtificialChange))
              return;
            if(!args.HasNew)
              return;
            Select(args.New);
          }
      );
      // Column autosizing needs real ActualWidth values, so it starts only once the control is
      // loaded.
      this.Loaded += (param0, param1) => 
        {
          AsyncAutosizeColumns();
        };
    }

    /// <summary>
    /// Optional factory for a read scope. Methods that read the model dispose the returned object
    /// when they finish.
    /// </summary>
    public Func<IDisposable> ReadBrackets { get; set; }

    /// <summary>
    /// Falls back to an empty disposable when ReadBrackets is null, so callers can use the result
    /// in a using statement without checks.
    /// </summary>
    public IDisposable ReadBracketsOrDefault()
    {
      return (ReadBrackets ?? (() => Disposable.Empty))();
    }


    #region RoutedEvents

    public delegate void ItemActivatedHandler(object sender, ItemActivatedArgs args);

    public event RoutedEventHandler SelectionChanged
    {
      add { AddHandler(SelectionChangedEvent, value); }
      remove { RemoveHandler(SelectionChangedEvent, value); }
    }


    public event ItemActivatedHandler ItemActivated
    {
      add { AddHandler(ItemActivatedEvent, value); }
      remove { RemoveHandler(ItemActivatedEvent, value); }
    }

    #endregion


    #region CustomEvents

    /// <summary>
    /// Raised on right mouse button up over a row, and by the Apps key or Shift+F10. The point is
    /// relative to this control.
    /// </summary>
    public event Action<TreeListView, ContextMenuRequestArgs> ContextMenuRequested;


    /// <summary>
    /// Copies the delegate to a local first, so the null check and the call see the same handler
    /// list.
    /// </summary>
    public void OnContextMenuRequested(ContextMenuRequestArgs args)
    {
      var handler = ContextMenuRequested;
      if (handler != null)
        handler(this, args);
    }

    #endregion

    #region TopLevelLocked

    /// <summary>
    /// The change callback only raises the plain IsTopLevelLockedChanged event.
    /// </summary>
    public static readonly DependencyProperty IsTopLevelLockedProperty =
      DependencyProperty.Register("IsTopLevelLocked", typeof (bool), typeof (TreeListView),
                                  new UIPropertyMetadata(false, OnIsTopLevelLockedChanged));

    public event EventHandler IsTopLevelLockedChanged;

    public bool IsTopLevelLocked
    {
      get { return (bool)GetValue(IsTopLevelLockedProperty); }
      set { SetValue(IsTopLevelLockedProperty, value); }
    }

    private static void OnIsTopLevelLockedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      var tlv = ((TreeListView)d);
      if (tlv.IsTopLevelLockedChanged != null)  
        tlv.IsTopLevelLockedChanged(tlv, EventArgs.Empty);
    }
    #endregion

    #region IsHeaderVisible

    /// <summary>
    /// Changes recompute IsHeaderVisibleCalculated.
    /// </summary>
    public static readonly DependencyProperty IsHeaderVisibleProperty = DependencyProperty.Register(
      "IsHeaderVisible", TypeOf.Boolean, typeof(TreeListView),
      new PropertyMetadata(true, (o, args) =>
                                 ((TreeListView) o).UpdateIsHeaderVisibleCalculated()));


    /// <summary>
    /// Read-only to outside code. Only UpdateIsHeaderVisibleCalculated writes it, through this
    /// private key, when IsHeaderVisible or the column collection changes.
    /// </summary>
    private static readonly DependencyPropertyKey IsHeaderVisibleCalculatedKey = DependencyProperty.RegisterReadOnly(
      "IsHeaderVisibleCalculated", TypeOf.Boolean, typeof(TreeListView), new PropertyMetadata());

    public static readonly DependencyProperty IsHeaderVisibleCalculatedProperty =
      IsHeaderVisibleCalculatedKey.DependencyProperty;


    public bool IsHeaderVisibleCalculated
    {
      get { return (bool)GetValue(IsHeaderVisibleCalculatedProperty); }
      private set { SetValue(IsHeaderVisibleCalculatedKey, value); }
    }
    #endregion


    public bool AutoSizeColumns
    {
      get { return (bool)GetValue(AutoSizeColumnsProperty); }
      set { SetValue(AutoSizeColumnsProperty, value); }
    }

    /// <summary>
    /// Registered with an empty change callback, so changing the value triggers nothing in this
    /// class.
    /// </summary>
    public static readonly DependencyProperty AutoSizeColumnsProperty = DependencyProperty.Register(
      "AutoSizeColumns", TypeOf.Boolean, typeof(TreeListView),
      new PropertyMetadata(false, (d, e) => { }));


    /// <summary>
    /// Changes go through ApplyFilterGuarded. That applies the new descriptor, or removes the
    /// filter when it is null, on the current provider's controller.
    /// </summary>
    public static readonly DependencyProperty FilterDescriptorProperty = DependencyProperty.Register(
      "FilterDescriptor", typeof (IFilterDescriptor), typeof (TreeListView), new PropertyMetadata(null, (d, e) =>
                                                             {
                                                               ((TreeListView) d).
                                                                 OnFilterDescriptorPropertyChanged(e);
                                                             }));

    public IFilterDescriptor FilterDescriptor
    {
      get { return (IFilterDescriptor)GetValue(FilterDescriptorProperty); }
      set { SetValue(FilterDescriptorProperty, value); }
    }

    /// <summary>
    /// Changes rebuild the items-source model and then the node provider, through
    /// InvalidateItemsSourceTreeModel.
    /// </summary>
    public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(
      "ItemsSource", typeof(IEnumerable), typeof(TreeListView), new PropertyMetadata(null, (d, e) =>
                                                            {
                                                              ((TreeListView) d).OnItemsSourcePropertyChanged(e);
                                                            }));

    public IEnumerable ItemsSource
    {
      get { return (IEnumerable)GetValue(ItemsSourceProperty); }
      set { SetValue(ItemsSourceProperty, value); }
    }


    public bool IsHeaderVisible
    {
      get { return (bool)GetValue(IsHeaderVisibleProperty); }
      set { SetValue(IsHeaderVisibleProperty, value); }
    }

    /// <summary>
    /// Model built from ItemsSource and the two bindings. SelectTreeSource uses it only when
    /// myModelSource is null.
    /// </summary>
    private ItemsSourceTreeModel myItemsSourceTreeModel;
    /// <summary>
    /// Column whose header was last used for sorting. ColumnSortComparisonChanged reapplies sorting
    /// only for this column.
    /// </summary>
    private TreeListViewColumn myLastSortedColumn;

    /// <summary>
    /// When true, clicking a header cycles Ascending, Descending, unsorted. When false, it
    /// alternates Ascending and Descending.
    /// </summary>
    private bool myAllowSwitchToAnsorted;

    /// <summary>
    /// Current node state provider, or null when there is no model. Many operations return early
    /// when it is null.
    /// </summary>
    private ITreeNodeStateProvider myTreeNodeStateProvider;
    private ITreeModelProvider myModelSource;
    private Binding myChildrenBinding;
    private Binding myHasChildrenBinding;
    private Func<object, bool> myIsInitiallyExpanded;
    private bool myAutoExpandSingleChild;
    /// <summary>
    /// Sizes from the last guarded layout pass. They are returned when the reentrancy guard does
    /// not run a pass immediately.
    /// </summary>
    private Size myLastMesured;
    private Size myLastArranged;

    /// <summary>
    /// Setting it rebuilds the whole items-source model and provider, unlike HasChildrenBinding,
    /// which updates the existing model in place.
    /// </summary>
    [XamlItemBindingOfItemsControl]
    public Binding ChildrenBinding
    {
      get { return myChildrenBinding; }
      set
      {
        myChildrenBinding = value;
        InvalidateItemsSourceTreeModel();
      }

    }

    /// <summary>
    /// Updates the existing model inside a read scope without creating a new model or node
    /// provider.
    /// </summary>
    public Binding HasChildrenBinding
    {
      get { return myHasChildrenBinding; }
      set
      {
        using (ReadBracketsOrDefault())
        {
          myHasChildrenBinding = value;
          if (myItemsSourceTreeModel != null)
          {
            myItemsSourceTreeModel.UpdateHasChildrenBinding(HasChildrenBinding);
          }
        }
      }
    }

    public bool IsDataVirtualizationEnabled
    {
      get { return (bool)GetValue(IsDataVirtualizationEnabledProperty); }
      set { SetValue(IsDataVirtualizationEnabledProperty, value); }
    }

    /// <summary>
    /// Changes rebuild the node provider, switching between DataVirtualizingNodeStateProvider and
    /// NodeStateProvider.
    /// </summary>
    public static readonly DependencyProperty IsDataVirtualizationEnabledProperty = DependencyProperty.Register(
      "IsDataVirtualizationEnabled", TypeOf.Boolean, typeof(TreeListView),
      new PropertyMetadata(false, (d, e) =>
                                 ((TreeListView) d).OnIsDataVirtualizationEnabledPropertyChanged(e)));


    /// <summary>
    /// Replaces myItemsSourceTreeModel, then refreshes the provider. An ItemsSource that is not an
    /// IList reaches the model as a null list, because of the as-cast.
    /// </summary>
    private void InvalidateItemsSourceTreeModel()
    {
      using (ReadBracketsOrDefault())
      {
        if (ItemsSource == null)
        {
          myItemsSourceTreeModel = null;
        }
        else
        {
          var list = ItemsSource as IList;
          myItemsSourceTreeModel = new ItemsSourceTreeModel(list, ChildrenBinding, HasChildrenBinding);
        }
        UpdateTreeSource();
      }
    }

    /// <summary>
    /// When true, UpdateTreeSource saves the view state before swapping models and restores it
    /// afterwards.
    /// </summary>
    public bool AutoRestoreStateWhenSourceChanges { get; set; }

    /// <summary>
    /// Creates a new provider when there is no model or no provider yet. Otherwise it swaps the
    /// model on the existing provider, and only when the model object actually changed. When the
    /// same model is selected again, nothing happens.
    /// </summary>
    private void UpdateTreeSource()
    {
      using (ReadBracketsOrDefault())
      {
        var model = SelectTreeSource();
        if (model == null || myTreeNodeStateProvider == null)
        {
          InvalidateNodeProvider();
        }
        else if (!ReferenceEquals(myTreeNodeStateProvider.Model, model))
        {

          // State is captured while the old model is still attached. It is null when auto-restore
          // is off, and RestoreState ignores null.
          var state = AutoRestoreStateWhenSourceChanges ? SaveState() : null;
          // The model swap and the state restore run inside a single modification cookie scope on
          // the provider.
          using (myTreeNodeStateProvider.ModificationCookie)
          {
            myTreeNodeStateProvider.Model = model;
            RestoreState(state);
          }

        }
      }
    }


    /// <summary>
    /// Returns the first realized container whose IsFocused (logical focus) is set. Rows that are
    /// not realized are never found, and the result is null before a template is applied.
    /// </summary>
    [CanBeNull]
    public TreeListViewItem FindLogicFocusNode()
    {
      if (myPresenter == null)
        return null;

      return myPresenter.LoadedChildren.FirstOrDefault(item => item.IsFocused);
    }

    private void OnItemsSourcePropertyChanged(DependencyPropertyChangedEventArgs e)
    {
      InvalidateItemsSourceTreeModel();
    }

    private void OnIsDataVirtualizationEnabledPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
      InvalidateNodeProvider();
    }

    /// <summary>
    /// Ignores clicks from buttons that are not GridViewColumnHeaders of a TreeListViewColumn. For
    /// the others, it advances that column's sort order.
    /// </summary>
    private void HeaderClickHandler(object sender, RoutedEventArgs e)
    {
      var headerClicked = e.OriginalSource as GridViewColumnHeader;
      if (headerClicked == null)
        return;
      var tlvColumn = headerClicked.Column as TreeListViewColumn;
      if (tlvColumn == null)
        return;

      ApplySort(tlvColumn, NextSortOrder(tlvColumn.SortOrder));
    }

    /// <summary>
    /// Sorting is exclusive: every other column's SortOrder is cleared first. The column gets the
    /// requested order only if it provides a sort descriptor. With no descriptor or a null order,
    /// sorting is removed from the controller instead.
    /// </summary>
    private void ApplySort(TreeListViewColumn column, SortOrder? nextSortOrder)
    {
      if (myTreeNodeStateProvider == null)
        return;

      IFilterSortController controller = myTreeNodeStateProvider.FilterSortController;
      if (controller == null || !controller.SupportsSort())
        return;
      Columns.OfType<TreeListViewColumn>().Where(c => c != column).ForEach(col =>
                                                                             {
                                                                               col.SortOrder = null;
                                                                             });
      ISortDescriptor sortDescriptor = column.GetCurrentDescriptor();
      if (sortDescriptor != null)
        column.SortOrder = nextSortOrder;

      myLastSortedColumn = column;

      if (column.SortOrder == null || sortDescriptor == null)
        controller.RemoveSort();
      else
        controller.ApplySort(sortDescriptor, column.SortOrder.Value);
    }
    /// <summary>
    /// Example: null gives Ascending, and Ascending gives Descending. Descending gives null when
    /// myAllowSwitchToAnsorted is true, and Ascending otherwise.
    /// </summary>
    private SortOrder? NextSortOrder(SortOrder? order)
    {
      return order == SortOrder.Ascending
               ? SortOrder.Descending
               : myAllowSwitchToAnsorted && order == SortOrder.Descending
                   ? (SortOrder?)null
                   : SortOrder.Ascending;
    }

    /// <summary>
    /// Ignored before initialization and for any column other than the last sorted one. Otherwise
    /// sorting is re-applied ascending with the column's updated descriptor.
    /// </summary>
    internal void ColumnSortComparisonChanged(TreeListViewColumn treeListViewColumn)
    {
      if(!IsInitialized)
        return;
      if(myLastSortedColumn == null || myLastSortedColumn != treeListViewColumn)
        return;

      ApplySort(treeListViewColumn, SortOrder.Ascending);
    }

    /// <summary>
    /// Builds a new provider for the current model, or clears everything when there is none.
    /// </summary>
    private void InvalidateNodeProvider()
    {
      using (ReadBracketsOrDefault())
      {
        // Must run before myTreeNodeStateProvider is replaced, because SelectionManager reads the
        // old provider. The old manager then stops calling OnSelectionChanged.
        if (SelectionManager != null)
          SelectionManager.SelectionChangeEnd -= OnSelectionChanged;

        var model = SelectTreeSource();

        if (model == null)
        {
          myTreeNodeStateProvider = null;
          FlattenedTree = EmptyList<INodeState>.InstanceList;
        }
        else
        {
          // Once a model exists, UI virtualization follows the data virtualization flag.
          VirtualizingStackPanel.SetIsVirtualizing(this, IsDataVirtualizationEnabled);
          myTreeNodeStateProvider = IsDataVirtualizationEnabled ? (ITreeNodeStateProvider)new DataVirtualizingNodeStateProvider(model) : new NodeStateProvider(model);
          // Options and the filter are pushed onto the fresh provider before the selection handler
          // is attached and FlattenedTree is exposed.
          UpdateProviderOptions();
          ApplyFilterGuarded();
          if (SelectionManager != null)
            SelectionManager.SelectionChangeEnd += OnSelectionChanged;
          // The presenter reads rows through this list adapter over the provider's visible nodes.
          FlattenedTree = new TreeToListAdapter(myTreeNodeStateProvider);
        }
      }
    }

    /// <summary>
    /// An explicit ModelSource wins over the model built from ItemsSource. The result is null when
    /// neither exists.
    /// </summary>
    private ITreeModelProvider SelectTreeSource()
    {
      if (myModelSource != null)
        return myModelSource;
      if (myItemsSourceTreeModel != null)
        return myItemsSourceTreeModel;
      return null;
    }

    /// <summary>
    /// Written only by InvalidateNodeProvider. It holds an empty list when there is no model.
    /// </summary>
    private static readonly DependencyPropertyKey FlattenedTreeKey = DependencyProperty.RegisterReadOnly(
      "FlattenedTree", typeof(IList<INodeState>), typeof(TreeListView), new PropertyMetadata());

    public static readonly DependencyProperty FlattenedTreeProperty = FlattenedTreeKey.DependencyProperty;

    public IList<INodeState> FlattenedTree
    {
      get { return (IList<INodeState>)GetValue(FlattenedTreeProperty); }
      private set { SetValue(FlattenedTreeKey, value); }
    }

    #region Columns

    /// <summary>
    /// Registered as an inheriting attached property, so elements inside the control's tree can
    /// read the same column collection.
    /// </summary>
    private static readonly DependencyPropertyKey ColumnsKey =
      DependencyProperty.RegisterAttachedReadOnly("Columns", typeof(GridViewColumnCollection), typeof(TreeListView), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));

    public static readonly DependencyProperty ColumnsProperty = ColumnsKey.DependencyProperty;

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
    public GridViewColumnCollection Columns
    {
      get { return (GridViewColumnCollection)GetValue(ColumnsProperty); }
    }

    #endregion


    #region ModelSource

    /// <summary>
    /// Takes precedence over ItemsSource. Setting it back to null makes UpdateTreeSource fall back
    /// to the items-source model.
    /// </summary>
    public ITreeModelProvider ModelSource
    {
      get { return myModelSource; }
      set
      {
        myModelSource = value; UpdateTreeSource();
      }
    }

    #endregion

    /// <summary>
    /// Null whenever there is no provider, which is why selection code checks it.
    /// </summary>
    private ISelectionManager SelectionManager
    {
      get { return myTreeNodeStateProvider != null
        ? myTreeNodeStateProvider.SelectionManager
        : null; }
    }

    #region ReentrancyGuard


    public int KeyboardExpandAllLimit { get; set; }

    /// <summary>
    /// Receives an action name and a callback that takes a bool. Its bool result is what
    /// ExecuteGuarded returns.
    /// </summary>
    public Func<string, Action<bool>, bool> ReentrancyGuardExecuteOrQueueOrMerge { get; set; }

    #endregion

    #region Expansion

    public Func<object, bool> IsInitiallyExpanded
    {
      get { return myIsInitiallyExpanded; }
      set
      {
        myIsInitiallyExpanded = value;
        UpdateProviderOptions();
      }
    }

    /// <summary>
    /// Does nothing without a provider. InvalidateNodeProvider calls it after creating one, so
    /// values set earlier still take effect.
    /// </summary>
    private void UpdateProviderOptions()
    {
      if (myTreeNodeStateProvider != null)
        myTreeNodeStateProvider.Options = new TreeNodeStateProviderOptions(myAutoExpandSingleChild, myIsInitiallyExpanded);
    }

    public bool AutoExpandSingleChild
    {
      get { return myAutoExpandSingleChild; }
      set
      {
        myAutoExpandSingleChild = value;
        UpdateProviderOptions();
      }
    }

    #endregion

    #region ReentrancyGuard

    /// <summary>
    /// Delegates to ReentrancyGuardExecuteOrQueueOrMerge when it is set. Otherwise it runs the
    /// action immediately with true and reports true.
    /// </summary>
    internal bool ExecuteGuarded(string actionName, Action<bool> exec)
    {
      if(ReentrancyGuardExecuteOrQueueOrMerge != null)
        return ReentrancyGuardExecuteOrQueueOrMerge(actionName, exec);
      exec(true);
      return true;
    }

    /// <summary>
    /// Adapts a parameterless action by ignoring the bool argument.
    /// </summary>
    internal bool ExecuteGuarded(string actionName, Action exec)
    {
      return ExecuteGuarded(actionName, _ => exec());
    }

    #endregion

    #region Expanding

    /// <summary>
    /// Expands every top-level item and its descendants. A node at a given level is expanded
    /// further while maxDepthCount &gt; level + 1. With 2, a node at level 0 passes and one at
    /// level 1 stops. A null limit expands everything.
    /// </summary>
    public void ExpandAll([CanBeNull]int? maxDepthCount)
    {
      using (ReadBracketsOrDefault())
      {
        var roots = GetModelRoots();
        if (roots == null)
          return;
        // A non-null result from GetModelRoots implies a provider exists, so the cookie access
        // here is covered.
        using (myTreeNodeStateProvider.ModificationCookie)
        {
          foreach (var child in roots)
          {
            ExpandAllByPath(new[] {child},
                            ((o, level) => maxDepthCount == null || maxDepthCount > level + 1));
          }
        }
      }
    }

    public delegate bool ExpandDescendantDelegate(object child, int level);

    /// <summary>
    /// Finds the object's path in the model first. An object that is not found, or a missing
    /// provider, makes this a no-op.
    /// </summary>
    public void ExpandAll(object o, ExpandDescendantDelegate expandDescendants)
    {
      using (ReadBracketsOrDefault())
      {
        var objectPath = GetObjectPath(o);
        if (objectPath == null)
          return;
        ExpandAllByPath(objectPath, expandDescendants);
      }
    }

    /// <summary>
    /// Resolves the path to a node state, then expands from it. The predicate is called with each
    /// descendant's source object and level.
    /// </summary>
    public void ExpandAllByPath([NotNull] IEnumerable<object> objectPath, ExpandDescendantDelegate expandDescendants)
    {
      using (ReadBracketsOrDefault())
      {
        if (myTreeNodeStateProvider == null)
        {
          return;
        }
        var nodeState = myTreeNodeStateProvider.ByObjectPath(objectPath);
        if (nodeState == null)
        {
          return;
        }

        using (myTreeNodeStateProvider.ModificationCookie)
          myTreeNodeStateProvider.ExpandAll(nodeState, state =>
                                                         expandDescendants(state.SourceObject,
                                                                           state.Level));
      }
    }

    /// <summary>
    /// Returns the children of the model's root, or null when there is no provider or no children
    /// list.
    /// </summary>
    [CanBeNull]
    private IList GetModelRoots()
    {
      if (myTreeNodeStateProvider == null)
        return null;
      var provider = myTreeNodeStateProvider.Model;
      var rootList = provider.GetChildren(provider.Root);
      if (rootList == null)
        return null;
      return rootList;
    }

    /// <summary>
    /// Collapses each top-level item together with its descendants, all within one modification
    /// cookie scope.
    /// </summary>
    public void CollapseAll()
    {
      using (ReadBracketsOrDefault())
      {
        var roots = GetModelRoots();
        if (roots == null)
          return;
        using (myTreeNodeStateProvider.ModificationCookie)
        {
          foreach (var child in roots)
          {
            CollapseAllByPath(new[] {child});
          }
        }
      }
    }

    public void CollapseAll(object o)
    {
      using (ReadBracketsOrDefault())
      {
        var objectPath = GetObjectPath(o);
        if (objectPath == null)
          return;
        CollapseAllByPath(objectPath);
      }
    }

    /// <summary>
    /// Returns null when there is no provider or when the object is not found in the model.
    /// </summary>
    private INodeState GetNodeState(object item)
    {
      if (myTreeNodeStateProvider == null)
        return null;
      var enumerable = GetObjectPath(item);
      if (enumerable == null)
        return null;
      return myTreeNodeStateProvider.ByObjectPath(enumerable);
    }

    public void CollapseAllByPath(IEnumerable<object> objectPath)
    {
      using (ReadBracketsOrDefault())
      {
        if (myTreeNodeStateProvider == null)
        {
          return;
        }
        var nodeState = myTreeNodeStateProvider.ByObjectPath(objectPath);
        if (nodeState == null)
        {
          return;
        }

        using (myTreeNodeStateProvider.ModificationCookie)
          myTreeNodeStateProvider.CollapseAll(nodeState);
      }
    }

    /// <summary>
    /// Addresses the node by child indices at each level, rather than by model objects.
    /// </summary>
    public void SetExpandState(IEnumerable<int> indexPath, bool isExpanded)
    {
      using (ReadBracketsOrDefault())
        ProviderUtils.SetIsExpanded(myTreeNodeStateProvider, indexPath, isExpanded);
    }

    public void SetExpandState(IEnumerable<object> objectPath, bool isExpanded)
    {
      using (ReadBracketsOrDefault())
        ProviderUtils.SetIsExpanded(myTreeNodeStateProvider, objectPath, isExpanded);
    }
    #endregion


    #region Selection

    /// <summary>
    /// Changes coming from outside select just that item. Changes made by OnSelectionChanged are
    /// skipped using myIsChangingSelectedItemOurselves.
    /// </summary>
    public static readonly DependencyProperty SelectedItemProperty = DependencyProperty.Register(
      "SelectedItem", TypeOf.Object, typeof(TreeListView),
      new FrameworkPropertyMetadata(
        (o, args) => ((TreeListView) o).OnSelectedItemChanged()));

    /// <summary>
    /// Start of a Shift range. It is set by every HandleSelect call made without Shift.
    /// </summary>
    private INodeState mySelectionAnchor;

    public object SelectedItem
    {
      get { return GetValue(SelectedItemProperty); }
      set { SetValue(SelectedItemProperty, value); }
    }


    private TreeListViewPresenter myPresenter;

    public static readonly DependencyProperty HeaderMarginProperty = DependencyProperty.Register(
      "HeaderMargin", typeof (Thickness), typeof (TreeListView), new PropertyMetadata(new Thickness(2, 0, 0,2)));

    public Thickness HeaderMargin
    {
      get { return (Thickness) GetValue(HeaderMarginProperty); }
      set { SetValue(HeaderMarginProperty, value); }
    }


    public static readonly DependencyProperty AllowMultiselectProperty = DependencyProperty.Register(
      "AllowMultiselect", TypeOf.Boolean, typeof (TreeListView),
      new PropertyMetadata(true, (d, e) => ((TreeListView) d).OnAllowMultiselectPropertyChanged(e)));

    public bool AllowMultiselect
    {
      get { return (bool) GetValue(AllowMultiselectProperty); }
      set { SetValue(AllowMultiselectProperty, value); }
    }

    /// <summary>
    /// Turning multiselect off clears the selection entirely, rather than keeping one item.
    /// </summary>
    private void OnAllowMultiselectPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
      using(ReadBracketsOrDefault())
      {
        if(AllowMultiselect || SelectionManager == null)
          return;
        var selectionManager = SelectionManager;
        selectionManager.Clear();
      }
    }


    /// <summary>
    /// Lazy projection that reflects the selection at enumeration time. The mirrors therefore copy
    /// it with ToList.
    /// </summary>
    public IEnumerable<object> SelectedItems
    {
      get
      {
        return SelectedNodes.Select(selectedNode => selectedNode.SourceObject);
      }
    }


    public IEnumerable<INodeState> SelectedNodes
    {
      get
      {
        if (SelectionManager == null)
          return EmptyList<INodeState>.InstanceList;
        return SelectionManager.SelectedNodes;
      }
    }

    /// <summary>
    /// The node reported through SelectedItem. With several nodes selected, OnSelectionChanged
    /// keeps it as stable as possible.
    /// </summary>
    [CanBeNull]
    private INodeState myLastSelectedNode;

    /// <summary>
    /// Set only while OnSelectionChanged writes SelectedItem, so OnSelectedItemChanged does not
    /// collapse a multi-selection into one item.
    /// </summary>
    private bool myIsChangingSelectedItemOurselves;

    private void OnSelectedItemChanged()
    {
      if(myIsChangingSelectedItemOurselves)
        return;

      Select(new[]{SelectedItem});
    }

    /// <summary>
    /// Selects exactly the nodes whose source objects are in items. It compares them with the
    /// model's custom equality comparer, or the default one.
    /// </summary>
    public void Select(IEnumerable<object> items)
    {
      // Without multiselect only the first item is kept. For example, [a, b, c] becomes [a].
      if (!AllowMultiselect)
        items = items.TakeWhile((o, i) => i < 1);

      if (myTreeNodeStateProvider == null)
        return;
      var selectedSet = new HashSet<object>(items, myTreeNodeStateProvider.Model.GetCustomEqualityComparerOrDefault());
      using (ReadBracketsOrDefault())
      using (myTreeNodeStateProvider.ModificationCookie)
      {
        var visitor = new SelectNodesVisitor(myTreeNodeStateProvider, selectedSet.Contains);
        visitor.Visit(myTreeNodeStateProvider.Model);

        // Focus follows the first selected node only when the control already holds keyboard
        // focus.
        if (IsKeyboardFocusWithin)
        {
          var node = myTreeNodeStateProvider.SelectionManager.SelectedNodes.FirstOrDefault();
          if (node != null)
            ScheduleFocus(node);
        }
      }
    }

    private void UpdateIsHeaderVisibleCalculated()
    {
      using (ReadBracketsOrDefault())
      {
        // The header is shown only when IsHeaderVisible is true and there are at least two columns.
        IsHeaderVisibleCalculated = IsHeaderVisible && Columns.Count > 1;
      }
    }

    /// <summary>
    /// Expands the found node itself and makes it the only selection. An unknown path changes
    /// nothing.
    /// </summary>
    public void SelectPath(IEnumerable<object> modelPath)
    {
      using (ReadBracketsOrDefault())
      using (myTreeNodeStateProvider.ModificationCookie)
      {
        var found = myTreeNodeStateProvider.ByObjectPath(modelPath);
        if (found != null)
        {
          myTreeNodeStateProvider.SetIsExpanded(found, true);
          myTreeNodeStateProvider.SelectionManager.SetSelection(found, found, SelectionOperation.Set);
        }
      }
    }

    /// <summary>
    /// Runs after every selection change. It refreshes the selection flag on realized rows, chooses
    /// which node SelectedItem reports, and raises SelectionChanged.
    /// </summary>
    private void OnSelectionChanged(ISelectionManager sender)
    {
      using (ReadBracketsOrDefault())
      {
        if (myPresenter != null)
        {
          foreach (TreeListViewItem item in myPresenter.LoadedChildren)
            item.UpdateSelectionProperty(SelectionManager.IsSelected((INodeState) item.DataContext));
        }

        // Counting at most two items tells none, one and many apart without enumerating the whole
        // selection.
        int selectedCount = SelectionManager.SelectedNodes.Take(2).Count();
        if (selectedCount == 0)
        {
          myLastSelectedNode = null;
        }
        else if (selectedCount == 1)
        {
          myLastSelectedNode = SelectionManager.SelectedNodes.FirstOrDefault();
        }
        else
        {
          // With several nodes selected, the choice is made in this order: the logically focused
          // row if it is selected; otherwise the previous choice while it stays selected;
          // otherwise the anchor if it is selected; otherwise the first selected node.
          var focusedNode = FindLogicFocusNode().IfNotNull(item => item.NodeState);
          if (focusedNode != null && SelectionManager.IsSelected(focusedNode))
          {
            myLastSelectedNode = focusedNode;
          }
          else if (myLastSelectedNode == null || !SelectionManager.IsSelected(myLastSelectedNode))
          {
            if (mySelectionAnchor != null && SelectionManager.IsSelected(mySelectionAnchor))
              myLastSelectedNode = mySelectionAnchor;
            else
              myLastSelectedNode = SelectionManager.SelectedNodes.FirstOrDefault();
          }
        }

        var selectedObject = myLastSelectedNode.IfNotNull(node => node.SourceObject);
        // Compares with the model's custom equality, so an equal but different object does not
        // rewrite SelectedItem.
        if (!ProviderUtils.CustomEquals(myTreeNodeStateProvider.Model, selectedObject, GetValue(SelectedItemProperty)))
        {
          myIsChangingSelectedItemOurselves = true;
          SetValue(SelectedItemProperty, selectedObject);
          myIsChangingSelectedItemOurselves = false;
        }
        RaiseEvent(new RoutedEventArgs(SelectionChangedEvent));
      }
    }

    #endregion

    #region Filter

    private void OnFilterDescriptorPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
      ApplyFilterGuarded();
    }

    /// <summary>
    /// Runs filtering through the reentrancy guard under the name
    /// OnFilterDescriptorPropertyChanged.
    /// </summary>
    private void ApplyFilterGuarded()
    {
      ExecuteGuarded("OnFilterDescriptorPropertyChanged", ApplyFilter);
    }

    /// <summary>
    /// Does nothing without a provider or a filter-capable controller. The focused row is captured
    /// before filtering because filtering can unload its container. Its node state is used
    /// afterwards to restore focus.
    /// </summary>
    private void ApplyFilter()
    {
      using (ReadBracketsOrDefault())
      {
        if (myTreeNodeStateProvider == null)
          return;

        var controller = myTreeNodeStateProvider.FilterSortController;
        if (controller == null || !controller.SupportsFilter())
          return;

        TreeListViewItem focused = FindLogicFocusNode();

        if (FilterDescriptor != null)
          controller.ApplyFilter(FilterDescriptor);
        else
          controller.RemoveFilter();

        if (IsKeyboardFocusWithin)
          ScheduleFocus(focused.IfNotNull(a => a.NodeState));
      }
    }
    #endregion

    /// <summary>
    /// Every use of myPresenter depends on this lookup of the template part.
    /// </summary>
    public override void OnApplyTemplate()
    {
      base.OnApplyTemplate();
      myPresenter = (TreeListViewPresenter) Template.FindName("PART_Presenter", this);
    }

    /// <summary>
    /// Checks selection by the row's node state through the current selection manager.
    /// </summary>
    internal bool IsItemSelected(TreeListViewItem treeListViewItem)
    {
      return SelectionManager.IsSelected(treeListViewItem.NodeState);
    }


    /// <summary>
    /// Walks the whole model with FindPathVisitor. The result is null when there is no provider,
    /// and otherwise whatever path the visitor found.
    /// </summary>
    [CanBeNull]
    private IEnumerable<object> GetObjectPath(object model)
    {
      using (ReadBracketsOrDefault())
      {
        if (myTreeNodeStateProvider == null)
          return null;
        var findPathVisitor = new FindPathVisitor(model);
        findPathVisitor.Visit(myTreeNodeStateProvider.Model);
        return findPathVisitor.Path;
      }
    }

    #region BasicState

    /// <summary>
    /// Snapshot of the provider's expansion and selection state. It also records whether the
    /// focused row had keyboard focus, so that focus can be restored too.
    /// </summary>
    public class TreeListViewState
    {
      private readonly ProviderSavedState mySavedState;
      private bool myHadKeyboardFocus;

      internal TreeListViewState(TreeListView treeListView)
      {
        mySavedState = new ProviderSavedState(treeListView.myTreeNodeStateProvider);
        var logicFocusNode = treeListView.FindLogicFocusNode();
        // IsKeyboardFocused tells real keyboard focus apart from the logical focus that
        // FindLogicFocusNode looks for.
        myHadKeyboardFocus = logicFocusNode != null && logicFocusNode.IsKeyboardFocused;
      }

      internal void ApplyTo(TreeListView treeListView)
      {

        var provider = treeListView.myTreeNodeStateProvider;
        // Skipped under data virtualization, which matches SaveState returning null in that mode.
        if (provider == null || treeListView.IsDataVirtualizationEnabled)
          return;
        mySavedState.ApplyTo(provider);
        var selected = treeListView.SelectionManager.SelectedNodes.FirstOrDefault();

        // With nothing selected after restore, only the control itself gets focus back, and only
        // if a row had it before.
        if (selected == null)
        {
          if(myHadKeyboardFocus)
            DispatcherEx.BeginInvoke(treeListView.Dispatcher, DispatcherPriority.Send, () => treeListView.Focus());
          return;
        }
        
        treeListView.ScheduleBringIntoView(selected);
        if (myHadKeyboardFocus)
          treeListView.ScheduleFocus(selected);
      }
    }

    /// <summary>
    /// Если <see cref="AutoRestoreStateWhenSourceChanges"/> = true - то сохраняется и применяется автоматически<br/>
    /// На момент, когда значение еще не применено - вернёт null.
    /// </summary>
    /// <remarks>
    /// Возвращает null в моменты когда нет стейта
    /// </remarks>
    [CanBeNull]
    public TreeListViewState SaveState()
    {
      using(ReadBracketsOrDefault())
        return myTreeNodeStateProvider == null || IsDataVirtualizationEnabled 
                 ? null 
                 : new TreeListViewState(this);
    }

    /// <summary>
    /// Попробует восстановить выделение и состояние экспанденда по дереву объектов. Невостановленные - просто не выделяются/сворачиваются
    /// </summary>
    /// <remarks>
    /// Если null - ничего не делает
    /// </remarks>
    public void RestoreState([CanBeNull] TreeListViewState state)
    {
      using(ReadBracketsOrDefault())
      {
        if (state == null)
          return;
        state.ApplyTo(this);
      }
    }

    #endregion

    #region BringIntoView

    /// <summary>
    /// Expands only the node's parent so the node becomes visible. It then optionally makes the
    /// node the sole selection, scrolls to it, and optionally focuses it.
    /// </summary>
    public void BringPathIntoView(IEnumerable<object> modelPath, bool focus = false, bool select = false)
    {
      using(ReadBracketsOrDefault())
      {
        var nodeState = myTreeNodeStateProvider.ByObjectPath(modelPath);
        if (nodeState == null)
          return;

        myTreeNodeStateProvider.SetIsExpanded(nodeState.Parent, true);

        if (select)
        {
          SelectionManager.SetSelection(nodeState, nodeState, SelectionOperation.Set);
        }

        ScheduleBringIntoView(nodeState);

        if (focus)
          ScheduleFocus(nodeState);
      }
    }

    /// <summary>
    /// Deferred at Send priority so the scroll runs after the current expand or select work has
    /// finished.
    /// </summary>
    private void ScheduleBringIntoView(INodeState toScroll)
    {
      DispatcherEx.BeginInvoke(Dispatcher, DispatcherPriority.Send, () => BringNodeIntoViewCallback(toScroll));
    }

    /// <summary>
    /// A negative traverse index means the node is not a visible row, so nothing is scrolled.
    /// </summary>
    private void BringNodeIntoViewCallback(INodeState nodeState)
    {
      ExecuteGuarded("TreeListView.BringNodeIntoViewCallback", () =>
        {
          int index;
          using(ReadBracketsOrDefault())
            index= myTreeNodeStateProvider.TraverseIndex(nodeState);
          
          if (index >= 0)
            myPresenter.BringIndexIntoView(index);
        });
    }

    /// <summary>
    /// Looks up the object's path and brings it into view without selecting or focusing it.
    /// </summary>
    public void BringIntoView(object model)
    {
      using(ReadBracketsOrDefault())
      {
        var objectPath = GetObjectPath(model);
        if (objectPath== null)
          return;
        BringPathIntoView(objectPath);
      }
    }
    #endregion

    /// <summary>
    /// Returns whether a handler marked the activation as handled.
    /// </summary>
    bool HandleActivate(INodeState node, ModifierKeys modifiers)
    {
      var args = new ItemActivatedArgs(node.SourceObject, modifiers);
      this.RaiseEvent(args);
      return args.Handled;
    }

    /// <summary>
    /// Runs the right-click logic through the reentrancy guard.
    /// </summary>
    protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)
    {
      ExecuteGuarded("OnMouseRightButtonUp", () => OnMouseRightButtonUpGuarded(e));
    }

    protected void OnMouseRightButtonUpGuarded(MouseButtonEventArgs e)
    {
      base.OnMouseRightButtonUp(e);
      TreeListViewItem item = e.OriginalSource.FindVisualParentOfType<TreeListViewItem>();
      if (item == null)
        return;
      if (!item.IsSelected)
      {
        // Right-clicking an unselected row replaces the selection with that row, ignoring modifier
        // keys.
        HandleSelect(item.NodeState, false);
      }
      item.Focus();
      OnContextMenuRequested(new ContextMenuRequestArgs(e.GetPosition(this)));
    }

    /// <summary>
    /// Suppresses the standard context menu when nothing is selected.
    /// </summary>
    protected override void OnContextMenuOpening(System.Windows.Controls.ContextMenuEventArgs e)
    {
      base.OnContextMenuOpening(e);
      e.Handled = SelectedItems.FirstOrDefault() == null;
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
      ExecuteGuarded("OnMouseLeftButtonDown", () => OnMouseLeftButtonDownGuarded(e));
    }

    /// <summary>
    /// Marks every left press as handled, so base or parent handlers do not act on it after this.
    /// </summary>
    protected void OnMouseLeftButtonDownGuarded(MouseButtonEventArgs e)
    {
      using (ReadBracketsOrDefault())
      {
        base.OnMouseLeftButtonDown(e);
        e.Handled = true;
        TreeListViewItem clicked = e.OriginalSource.FindVisualParentOfType<TreeListViewItem>();
        if (clicked == null)
        {
          // A click outside any row only focuses the control, and only when it is focusable, which
          // is false by default.
          if (Focusable && !IsKeyboardFocusWithin)
            Focus();
          return;
        }

        INodeState nodeState = clicked.NodeState;

        // On a double click, activation is tried first. If no handler takes it, the row's
        // expansion toggles unless the row is locked. The first press of the pair already selected
        // the row as a single click.
        if (e.ClickCount == 2)
        {
          bool handled = HandleActivate(nodeState, Keyboard.PrimaryDevice.Modifiers);
          if (!handled && !clicked.IsLocked)
          {
            ChangeExpandStateAndFocus(nodeState, !nodeState.IsExpanded);
          }
        }
        else if (e.ClickCount == 1)
        {
          HandleSelect(nodeState, AllowMultiselect);
          clicked.Focus();
        }
      }
    }

    /// <summary>
    /// Computes a selection change from the node and the modifier keys. Shift extends from the
    /// anchor, and Ctrl adds instead of replacing.
    /// </summary>
    void HandleSelect(INodeState node, bool allowMultiselect)
    {
      using(ReadBracketsOrDefault())
      {
        if (SelectionManager == null)
          return;

        var op = SelectionOperation.Set;
        var from = node;
        var to = node;
        if (allowMultiselect)
        {
          // Shift only extends when an anchor exists. A hidden anchor is swapped for a visible
          // node by FindNearestVisible.
          if (IsShiftPresssed() && mySelectionAnchor != null)
            to = FindNearestVisible(mySelectionAnchor);
          if (IsCtrlPressed())
            op = SelectionOperation.Add;
        }

        // Selects the range between the anchor-side node and the clicked node. Without Shift both
        // ends are the clicked node.
        SelectionManager.SetSelection(to, from, op);

        // The anchor stays fixed during Shift selection, so consecutive Shift clicks all extend
        // from the same start.
        if (IsShiftPresssed())
          return;
        mySelectionAnchor = node;
      }
    }

    /// <summary>
    /// Returns the last collapsed entry of the node's ParentPath, or the node itself when no entry
    /// is collapsed.
    /// </summary>
    static INodeState FindNearestVisible(INodeState node)
    {
      return node.ParentPath().LastOrDefault(state => !state.IsExpanded) ?? node;
    }

    static bool IsShiftPresssed()
    {
      return (Keyboard.PrimaryDevice.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
    }

    static bool IsCtrlPressed()
    {
      return (Keyboard.PrimaryDevice.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
    }

    /// <summary>
    /// Keyboard handling runs through the reentrancy guard and inside a read scope.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
      ExecuteGuarded("OnKeyDown", () =>
                                    {
                                      using(ReadBracketsOrDefault())
                                      {
                                        OnKeyDownInner(e);
                                      }
                                    });
    }

    /// <summary>
    /// The key is applied to the row showing the first selected node. If that row is not realized,
    /// the row under the event source is used. Without either, the key is left unhandled.
    /// </summary>
    private void OnKeyDownInner(KeyEventArgs e)
    {
      base.OnKeyDown(e);

      TreeListViewItem source = null;

      var selected = SelectedNodes.FirstOrDefault();
      if (myPresenter != null)
        source = myPresenter.LoadedChildren.FirstOrDefault(x => x.NodeState == selected);
      if (source == null)
        source = e.OriginalSource.FindVisualParentOfType<TreeListViewItem>();

      if (source == null)
        return;
      e.Handled = OnItemKeyDown(source, e);
    }

    /// <summary>
    /// Returns true when the key was consumed.
    /// </summary>
    bool OnItemKeyDown(TreeListViewItem source, KeyEventArgs args)
    {
      Key key = args.Key;
      INodeState nodeState = source.NodeState;
      bool isLocked = source.IsLocked;

      // Numeric-pad Add expands, Subtract collapses, and any other key gives null.
      bool? expand = key == Key.Add
                       ? true
                       : key == Key.Subtract ? (bool?) false : null;

      // Applies only when the key would change the state of a node that has children. On a locked
      // row the key is still consumed but changes nothing.
      if (expand != null && expand != nodeState.IsExpanded && nodeState.HasChildren)
      {
        if (!isLocked)
          ChangeExpandStateAndFocus(nodeState, expand.Value);
        return true;
      }

      // Ctrl + A
      if (key == Key.A && IsCtrlPressed())
      {
        SelectAll();
        return true;
      }

      if (key == Key.Space)
      {
        HandleSelect(nodeState, AllowMultiselect);
        return true;
      }

      if (key == Key.Return)
      {
        return HandleActivate(nodeState, Keyboard.PrimaryDevice.Modifiers);
      }

      // The menu point is the row's bottom-left corner in this control's coordinates.
      if (key == Key.Apps || (IsShiftPresssed() && key == Key.System && args.SystemKey == Key.F10))
      {
        Point point = source.TransformToAncestor(this).Transform(new Point(0, source.ActualHeight));
        OnContextMenuRequested(new ContextMenuRequestArgs(point));
        return true;
      }

      // Down and Up move focus one visible row. Selection follows unless only Ctrl is held.
      if (key == Key.Down)
      {

        EnsureSelectionTo(MoveFocusDown(nodeState));
        return true;
      }
      if (key == Key.Up)
      {
        EnsureSelectionTo(MoveFocusUp(nodeState));
        return true;
      }

      // On a node with children, Right expands it when collapsed, or moves down when it is already
      // expanded or locked.
      if (key == Key.Right)
      {
        if (!nodeState.HasChildren)
          return true;

        if (isLocked)
          EnsureSelectionTo(MoveFocusDown(nodeState));
        else if (!nodeState.IsExpanded)
          ChangeExpandStateAndFocus(nodeState, true);
        else
          EnsureSelectionTo(MoveFocusDown(nodeState));
        return true;
      }
      // Left collapses an expanded, unlocked node. Otherwise it moves to the parent row.
      if (key == Key.Left)
      {
        if (isLocked)
          EnsureSelectionTo(MoveFocusToParent(nodeState));
        else if (nodeState.IsExpanded)
          ChangeExpandStateAndFocus(nodeState, false);
        else
          EnsureSelectionTo(MoveFocusToParent(nodeState));
        return true;
      }

      if (key == Key.Home)
      {
        EnsureSelectionTo(BringToViewAndFocus(0));
        return true;
      }
      if (key == Key.End)
      {
        EnsureSelectionTo(BringToViewAndFocus(myTreeNodeStateProvider.VisibleNodeCount - 1));
        return true;
      }

      // Moves by one viewport minus one row, with the viewport height used as a row count.
      // Example: at row 5 with a height of 20, PageDown targets 5 + 19 = 24. The result is clamped
      // to 0 through VisibleNodeCount - 1.
      if (key == Key.PageUp || key == Key.PageDown)
      {
        int currentIndex = myTreeNodeStateProvider.TraverseIndex(nodeState);
        double verticalOffset = myPresenter.VerticalOffset();
        double viewportHeight = myPresenter.ViewportHeight();
        int direction = (key == Key.PageDown) ? 1 : -1;
        var toRowIndex = (int)(currentIndex + direction * (viewportHeight - 1));
        var list = BringToViewAndFocus(toRowIndex.EnsureInRange(0, myTreeNodeStateProvider.VisibleNodeCount - 1));
        EnsureSelectionTo(list);
        return true;
      }

      // Expands a subtree to at most KeyboardExpandAllLimit levels. For a node at level 2 with
      // limit 10, nodes below level 12 qualify. The set means each source object is expanded at
      // most once, even if it appears at several places.
      if (key == Key.Multiply)
      {
        var expandOnce = new HashSet<object>(myTreeNodeStateProvider.Model.GetCustomEqualityComparerOrDefault());
        int levelLimit = nodeState.Level + KeyboardExpandAllLimit;
        myTreeNodeStateProvider.ExpandAll(nodeState, n => n.Level < levelLimit && expandOnce.Add(n.SourceObject));
        ScheduleFocus(nodeState);
        return true;
      }
      return false;
    }

    /// <summary>
    /// Ctrl alone moves focus without changing the selection; Ctrl+Shift still extends it.
    /// </summary>
    void EnsureSelectionTo([CanBeNull] INodeState toNode)
    {
      if (toNode == null || IsCtrlPressed() && !IsShiftPresssed())
        return;
      HandleSelect(toNode, AllowMultiselect);
    }

    /// <summary>
    /// Selects the range from the first to the last visible row. It does nothing when multiselect
    /// is off.
    /// </summary>
    public void SelectAll()
    {
      using(ReadBracketsOrDefault())
      {
        if (!AllowMultiselect) 
          return;
        var first = myTreeNodeStateProvider.FetchRange(0, 1).First();
        var last = myTreeNodeStateProvider.FetchRange(myTreeNodeStateProvider.VisibleNodeCount-1, 1).First();
        SelectionManager.SetSelection(first, last, SelectionOperation.Set);
      }
      
    }

    /// <summary>
    /// The base measure runs through the guard. When the guard does not run it now, the cached size
    /// from the previous pass is returned.
    /// </summary>
    protected override Size MeasureOverride(Size constraint)
    {
      ExecuteGuarded("MeasureOverride", _ => myLastMesured = base.MeasureOverride(constraint));
      return myLastMesured;
    }

    protected override Size ArrangeOverride(Size arrangeBounds)
    {
      ExecuteGuarded("ArrangeOverride", _ =>myLastArranged = base.ArrangeOverride(arrangeBounds));
      return myLastArranged;
    }

    #region Misc

    /// <summary>
    /// Returns null at the top row, so the selection stays unchanged.
    /// </summary>
    INodeState MoveFocusUp(INodeState nodeState)
    {
      int focusedIndex = myTreeNodeStateProvider.TraverseIndex(nodeState);
      int toIndex = focusedIndex - 1;
      if (toIndex < 0)
        return null;
      return BringToViewAndFocus(toIndex);
    }

    /// <summary>
    /// A negative index for the parent, such as when the parent is not shown as a row, leaves focus
    /// unchanged.
    /// </summary>
    INodeState MoveFocusToParent(INodeState nodeState)
    {
      int toIndex = myTreeNodeStateProvider.TraverseIndex(nodeState.Parent);
      if (toIndex < 0)
        return null;
      return BringToViewAndFocus(toIndex);
    }

    /// <summary>
    /// Returns null at the last visible row.
    /// </summary>
    INodeState MoveFocusDown(INodeState nodeState)
    {
      int focusedIndex = myTreeNodeStateProvider.TraverseIndex(nodeState);
      int toIndex = focusedIndex + 1;
      if (toIndex >= myTreeNodeStateProvider.VisibleNodeCount)
        return null;
      return BringToViewAndFocus(toIndex);
    }


    /// <summary>
    /// Scrolls to the row, fetches its node state and schedules focus on it. It returns the node so
    /// the caller can select it.
    /// </summary>
    INodeState BringToViewAndFocus(int rowIndex)
    {
      myPresenter.BringIndexIntoView(rowIndex);
      var nodeState = myTreeNodeStateProvider.FetchRange(rowIndex, 1).First();
      ScheduleFocus(nodeState);
      return nodeState;
    }

    /// <summary>
    /// Without a presenter yet, the scroll is retried at Background priority, after pending layout
    /// work.
    /// </summary>
    public void EnsureVisible(INodeState item)
    {
      if (myPresenter == null)
        ScheduleEnsureVisible(item);
      else
        EnsureVisibleCore(item);
    }

    private void EnsureVisibleCore(INodeState item)
    {
      int itemIndex = myTreeNodeStateProvider.TraverseIndex(item);
      if (myPresenter != null)
        myPresenter.BringIndexIntoView(itemIndex);
    }

    private void ScheduleEnsureVisible(INodeState item)
    {
      Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action<INodeState>(EnsureVisibleCore), item);
    }

    /// <summary>
    /// The focus is scheduled so it lands on the container produced after the expansion change.
    /// </summary>
    private void ChangeExpandStateAndFocus(INodeState nodeState, bool state)
    {
      using(ReadBracketsOrDefault())
      {
        myTreeNodeStateProvider.SetIsExpanded(nodeState, state);
        ScheduleFocus(nodeState);
      }
    }

    /// <summary>
    /// Sends the focus request to the dispatcher at Send priority, which runs it before
    /// lower-priority layout work.
    /// </summary>
    public void ScheduleFocus([CanBeNull] INodeState node)
    {
      Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action<INodeState>(Focus), node);
    }

    /// <summary>
    /// Matches rows by index path rather than by node reference. If the target row is not realized,
    /// focus goes to a selected realized row, and failing that to the control itself.
    /// </summary>
    public void Focus([CanBeNull] INodeState newFocus)
    {
      IndexPath path = newFocus.IfNotNull(a => ProviderUtils.GetIndexPath(a));
      TreeListViewItem toFocus = myPresenter.LoadedChildren.FirstOrDefault(
        item => ProviderUtils.GetIndexPath(item.NodeState).Equals(path));

      if (toFocus != null)
      {
        SetLocalFocus(toFocus);
        return;
      }


      TreeListViewItem selected = myPresenter.LoadedChildren.FirstOrDefault(viewItem => viewItem.IsSelected);
      if (selected != null)
      {
        SetLocalFocus(selected);
        return;
      }
      SetLocalFocus(this);
    }

    /// <summary>
    /// Matches by reference equality of source objects among realized rows only.
    /// </summary>
    public TreeListViewItem GetContainer(object item)
    {
      if (myPresenter == null)
        return null;
      return myPresenter.LoadedChildren.FirstOrDefault(x => x.NodeState.SourceObject == item);
    }

    /// <summary>
    /// Always sets logical focus in the element's focus scope. Keyboard focus moves only if it is
    /// already inside the control, so a deferred focus does not pull it from elsewhere.
    /// </summary>
    private void SetLocalFocus([CanBeNull]FrameworkElement toFocus)
    {
      if (toFocus == null || !toFocus.IsLoaded)
        toFocus = this;

      DependencyObject scope = FocusManager.GetFocusScope(toFocus);
      FocusManager.SetFocusedElement(scope, toFocus);
      if (IsKeyboardFocusWithin)
        Keyboard.Focus(toFocus);
    }

    #endregion

    /// <summary>
    /// Applies the row's requested expansion through the guard and then refocuses that row.
    /// </summary>
    internal void OnExpandChangeRequest(TreeListViewItem treeListViewItem)
    {
      ExecuteGuarded("OnExpandChangeRequest", () => ChangeExpandStateAndFocus(treeListViewItem.NodeState, treeListViewItem.IsExpanded));
    }

    protected override AutomationPeer OnCreateAutomationPeer()
    {
      return new TreeListViewAutomationPeer(this);
    }

    #region multiselection


    #region SelectedItems
    /// <summary>
    /// Нельзя использовать биндинги при активном <see cref="IsSelectedItemsPropertyActive"/>
    /// </summary>
    public static readonly DependencyProperty SelectedItemsDependencyProperty =
      DependencyProperty.Register("SelectedItems", typeof (IList<object>), typeof (TreeListView), new PropertyMetadata(null));

    /// <summary>
    /// Cookie that marks writes to SelectedItemsProperty made by this control, so its own change
    /// subscription ignores them.
    /// </summary>
    private static readonly DataFlow.StandardPreconditions.ReadonlyToken myTokenArtificialChange = new DataFlow.StandardPreconditions.ReadonlyToken("ArtificialChange");

    #endregion

    #region IsSelectedItemsPropertyActive


    /// <summary>
    /// Turning mirroring on pushes the current selection into both targets. Turning it off clears
    /// the dependency property and resets the property to an empty array. Both writes are tagged so
    /// they do not reselect.
    /// </summary>
    private void OnIsSelectedItemsPropertyActiveChanged(bool newvalue)
    {
      if (newvalue)
      {
        var list = SelectedItems.ToList();
        SetValue(SelectedItemsDependencyProperty, list);
        SelectedItemsProperty.SetValue(list, myTokenArtificialChange);
      }
      else
      {
        ClearValue(SelectedItemsDependencyProperty);
        SelectedItemsProperty.SetValue(EmptyArray<object>.Instance, myTokenArtificialChange);
      }
    }

    public static readonly DependencyProperty IsSelectedItemsPropertyActiveProperty =
      DependencyProperty.Register("IsSelectedItemsPropertyActive", TypeOf.Boolean, typeof(TreeListView), 
      new PropertyMetadata(false, (o, args) => ((TreeListView)o).OnIsSelectedItemsPropertyActiveChanged((bool)args.NewValue)));


    public bool IsSelectedItemsPropertyActive
    {
      get { return (bool)GetValue(IsSelectedItemsPropertyActiveProperty); }
      set { SetValue(IsSelectedItemsPropertyActiveProperty, value); }
    }
    #endregion

    /// <summary>
    /// Observable mirror of the selected objects. Writing to it from outside selects those objects.
    /// </summary>
    public readonly IProperty<IList<object>> SelectedItemsProperty;

    #endregion

    #region Default Styles

    /// <summary>
    /// Sets the default style key, and makes the control itself non-focusable by default so focus
    /// normally rests on rows.
    /// </summary>
    static TreeListView()
    {
      DefaultStyleKeyProperty.OverrideMetadata(typeof(TreeListView), new FrameworkPropertyMetadata(typeof(TreeListView)));
      FocusableProperty.OverrideMetadata(typeof(TreeListView), new FrameworkPropertyMetadata(false));
    }

    #endregion

    #region Columns Autosizing Kluge

    /// <summary>
    /// Only columns whose Width is NaN (auto) are adjusted. Every 0.1 s at idle priority it
    /// alternates two steps. An odd tick records ActualWidth and resets Width to auto. An even tick
    /// checks whether each auto width equals the recorded width minus 3. If all do, the auto size
    /// is stable and the timer stops. Otherwise each column gets ActualWidth + 3.
    /// </summary>
    public void AsyncAutosizeColumns()
    {
      var colsToFix = Columns.Where(col => NumberUtil.IsNaN(col.Width)).ToList();
      if (colsToFix.IsEmpty())
        return;
      
      int iteration = 0;
      int iterlimit = 10;
      int increasedelta = 3;
      double[] widthsBeforeNan = new double[colsToFix.Count];
      
      var timer = new DispatcherTimer(DispatcherPriority.ApplicationIdle, Dispatcher) { Interval = TimeSpan.FromSeconds(0.1) };
      timer.Tick += (sender, args) =>
        {
          int i = iteration++;
          // Caps the run at 20 ticks, that is 10 widen-and-reset pairs.
          if(iteration >= iterlimit*2)
            timer.Stop();
          if (i % 2 != 0)
          {
            for (int n = 0; n < colsToFix.Count; n++)
            {
              widthsBeforeNan[n] = colsToFix[n].ActualWidth;

              colsToFix[n].Width = double.NaN;
            }
          }
          else
          {
            bool wasChanged = false;
            for (int n = 0; n < colsToFix.Count; n++)
            {
              // Example: recorded 103 after widening 100 by 3. If auto layout gives 100 again, the
              // difference is 0, so this column counts as settled.
              if (Math.Abs(colsToFix[n].ActualWidth - (widthsBeforeNan[n] - increasedelta)) > 0.1)
              {
                wasChanged = true;
              }
            }
            if (!wasChanged && iteration > 0)
            {
              timer.Stop();
              return;
            }
            for (int n = 0; n < colsToFix.Count; n++)
            {
              colsToFix[n].Width = (colsToFix[n].ActualWidth) + increasedelta;
            }
          }
          
          // Each tick requests a new measure pass so the width change is laid out before the next
          // tick reads ActualWidth.
          InvalidateMeasure();
        };
      timer.Start();
    }

    #endregion
  }
}
