using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.DataContext;
using JetBrains.CommonControls;
using JetBrains.IDE.TreeBrowser.WPF;
using JetBrains.TreeModels;
using JetBrains.UI.Avalon.TreeListView;
using JetBrains.UI.PopupWindowManager;
using JetBrains.UI.TreeView;
using JetBrains.Util;

namespace JetBrains.IDE.TreeBrowser.Avalon
{
  /// <summary>
  /// A WPF tree list over a tree model: one column whose cells show each node as its presenter
  /// presents it (icons and rich text), expansion and multi-selection as the controller says,
  /// tree work under the shell's read lock and reentrancy guard.
  /// </summary>
  public class TreeModelPresentableViewWPF : TreeListView
  {
    [NotNull] private readonly ITreeViewController myController;
    [NotNull] private readonly IShellLocks myShellLocks;
    [NotNull] private readonly TypeHierarchyMap<ICustomModelNodePresenter> myCustomPresenters = new TypeHierarchyMapCached<ICustomModelNodePresenter>();
    [NotNull] private readonly TreeListViewColumn myColumn = new TreeListViewColumn();
    private TreeModel myModel;
    private StructuredPresenter<TreeModelNode, IPresentableItem> myPresenter;

    public TreeModelPresentableViewWPF([NotNull] TreeModel model, [NotNull] ITreeViewController controller, [NotNull] IShellLocks shellLocks)
    {
      myController = controller;
      myShellLocks = shellLocks;

      ReadBrackets = () => myShellLocks.UsingReadLock();
      ReentrancyGuardExecuteOrQueueOrMerge = (name, exec) => myShellLocks.ReentrancyGuard.ExecuteOrQueue(name, () => exec(true));
      AllowMultiselect = controller.SupportMultiSelection;
      AutoExpandSingleChild = controller.AutoExpandSingleChild;
      IsInitiallyExpanded = o => o is TreeModelNode node && myController.ExpandNodeInitially(node);

      Columns.Add(myColumn);
      UpdateAllNodesPresentation();

      SelectionChanged += (sender, args) =>
      {
        var handler = FocusedNodeChanged;
        if (handler != null)
          handler(this, EventArgs.Empty);
      };
      base.ContextMenuRequested += (tree, args) =>
      {
        var handler = ContextMenuRequested;
        if (handler != null)
          handler(this, args);
      };

      Model = model;
    }

    /// <summary> The model shown; a new model replaces the whole tree. </summary>
    public TreeModel Model
    {
      get { return myModel; }
      set
      {
        myModel = value;
        ModelSource = value == null ? null : new TreeModelProviderFromTreeModel(value);
      }
    }

    /// <summary> Presents each node; null shows the nodes as the default presenter does. </summary>
    public StructuredPresenter<TreeModelNode, IPresentableItem> Presenter
    {
      get { return myPresenter; }
      set
      {
        myPresenter = value;
        UpdateAllNodesPresentation();
      }
    }

    public TypeHierarchyMap<ICustomModelNodePresenter> CustomPresenters
    {
      get { return myCustomPresenters; }
    }

    /// <summary> The model node of the selected row; null when none or it is no model node. </summary>
    [CanBeNull]
    public TreeModelNode SelectedModel
    {
      get { return SelectedItem as TreeModelNode; }
    }

    /// <summary> Popups opened from the tree open at the mouse. </summary>
    [NotNull]
    public PopupWindowContextSource WindowContextSource
    {
      get { return new PopupWindowContextSource(lifetime => new EmptyPopupWindowContext(lifetime)); }
    }

    public event EventHandler FocusedNodeChanged;

    /// <summary> A row activated (double click, Enter). </summary>
    public event ItemActivatedHandler Navigate
    {
      add { ItemActivated += value; }
      remove { ItemActivated -= value; }
    }

    public new event Action<TreeModelPresentableViewWPF, ContextMenuRequestArgs> ContextMenuRequested;

    /// <summary> Builds the cells again, so each node is presented anew. </summary>
    public void UpdateAllNodesPresentation()
    {
      myColumn.DisplayMemberBinding = new Binding("SourceObject") {Converter = new NodeElementConverter(this)};
    }

    public void ExpandAll()
    {
      ExpandAll(null);
    }

    /// <summary> Selects, shows and focuses the node's row, expanding its parents. </summary>
    public void FocusOn([CanBeNull] TreeModelNode node)
    {
      if (node == null)
        return;
      var path = new List<object>();
      for (var current = node; current != null; current = current.Parent)
        path.Insert(0, current);
      BringPathIntoView(path, true, true);
    }

    /// <summary> The selected model nodes and the controller, for actions on the tree. </summary>
    [NotNull]
    public IList<IDataRule> AddDataRules([NotNull] IList<IDataRule> rules)
    {
      return rules
        .AddRule("TreeModelPresentableViewWPF", TreeModelBrowser.TREE_MODEL_DESCRIPTOR, myController)
        .AddRule("TreeModelPresentableViewWPF", TreeModelBrowser.TREE_MODEL_NODES,
          ctx => (IList<TreeModelNode>) SelectedItems.OfType<TreeModelNode>().ToList());
    }

    /// <summary> Makes the element that shows a node in a cell. </summary>
    private sealed class NodeElementConverter : IValueConverter
    {
      private readonly TreeModelPresentableViewWPF myView;

      public NodeElementConverter(TreeModelPresentableViewWPF view)
      {
        myView = view;
      }

      public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
      {
        var node = value as TreeModelNode;
        if (node == null)
          return value;
        return new StructuredPresenterElement(myView.ReentrancyGuardExecuteOrQueueOrMerge)
        {
          StructuredPresenter = myView.Presenter ?? StructuredPresenter<TreeModelNode, IPresentableItem>.Default,
          DataContext = node
        };
      }

      public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
      {
        throw new NotSupportedException();
      }
    }
  }
}
