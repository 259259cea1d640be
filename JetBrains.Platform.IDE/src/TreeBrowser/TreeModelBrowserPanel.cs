/*
 * Hosts a tree view of a tree model and wires it into the IDE. The base class calls CreateTree
 * once the control is created. This class then builds the view through a factory and attaches
 * presenters, navigation handlers and context-menu handlers. Data rules expose the descriptor, the
 * view, the panel itself and the nodes under the pointer or in the selection to actions.
 * Occurrence navigation walks forward or backward to nodes the descriptor accepts, focuses them,
 * and navigates unless the panel already has focus with the preview shown.
 */
namespace JetBrains.IDE.TreeBrowser
{
  using System;
  using System.Drawing;
  using System.Linq;
  using System.Windows.Forms;
  using Application.DataContext;
  
  using JetBrains.Annotations;
  using TreeModels;
  using JetBrains.UI.CrossFramework;
  using UI = JetBrains.UI;
  using Util;
  using Util.Special;

  /// <summary>
  /// A TreeModelBrowserPanel is the control which contains a tree
  /// that is to be viewed in the find results. It is dock-filled
  /// to the window, so the control can be created and
  /// used outside the window context.<br />
  /// Use this class as a base to implement a panel for tree model
  /// presented data.<br />
  /// You will need a TreeModel for use with this control.
  /// </summary>
  public class TreeModelBrowserPanel :
    TreeModelBrowserPanelImpl,
    INavigateOccurenceProvider,
    IDataRuleProvider,
    ITreePanelActions
  {
    /// <summary>
    /// Builds the view for this panel and a model; the second constructor supplies the descriptor's
    /// CreateView here.
    /// </summary>
    [NotNull] private readonly Func<TreeModelBrowserPanel, TreeModel, UI.TreeView.TreeModelPresentableView>
      myTreeFactory;

    /// <summary>
    /// Null until CreateTree runs; members that dereference it directly assume the tree has already
    /// been built.
    /// </summary>
    private UI.TreeView.TreeModelPresentableView myTreeView;
    /// <summary>
    /// Built once in the constructor and handed out as is by GetDataRules.
    /// </summary>
    [NotNull] private readonly System.Collections.Generic.IList<IDataRule>   myDataRules;
    /// <summary>
    /// Kept here so that a scheme set before the tree exists can be applied when CreateTree builds
    /// the view.
    /// </summary>
    private UI.TreeView.TreeModelViewColorScheme     myTreeViewColorScheme;

    [NotNull] private readonly UI.Icons.IThemedIconManager myThemedIconManager;
    [NotNull] private readonly UI.Components.Theming.IColorThemeManager    myThemeManager;

    /// <summary> Creates new tree model browser panel. </summary>
    public TreeModelBrowserPanel(
      [NotNull] Func<TreeModelBrowserPanel, TreeModel, UI.TreeView.TreeModelPresentableView> treeFactory,
      [NotNull] TreeModelBrowserDescriptorBase descriptor, 
      [NotNull] UI.Components.Theming.IColorThemeManager themeManager,
      [NotNull] UI.Icons.IThemedIconManager themedIconManager) : base(descriptor)
    {
      myThemeManager = themeManager;
      myThemedIconManager = themedIconManager;
      myTreeFactory = treeFactory;
      // All rules share the same name. The view and node rules are lambdas, so they read
      // myTreeView when the data is asked for, not at construction, when it is still null. The
      // descriptor and this panel are fixed values.
      myDataRules = DataRules
        .AddRule("InTreeModelBrowserPanel", TreeModelBrowser.TREE_MODEL_DESCRIPTOR, Descriptor)
        .AddRule("InTreeModelBrowserPanel", TreeModelBrowser.TREE_MODEL_VIEW,
          ctx => myTreeView)
        .AddRule("InTreeModelBrowserPanel", TreeModelBrowser.TREE_ACTIONS, this)
        .AddRule("InTreeModelBrowserPanel", TreeModelBrowser.NAVIGATE_OCCURENCE_PROVIDER, this)
        .AddRule("InTreeModelBrowserPanel", TreeModelBrowser.TREE_MODEL_VIEW_NODES, ctx =>
        {
          // Before the tree is built there are no view nodes to give, so the rule yields null
          // rather than an empty list.
          if (TreeModelView == null)
            return null;
          return GetViewNodes(ctx);
        })
        .AddRule("InTreeModelBrowserPanel", TreeModelBrowser.TREE_MODEL_NODES, ctx =>
        {
          if (TreeModelView == null)
            return null;
          // Same nodes as the rule above, each mapped back to its model node.
          return GetViewNodes(ctx).Select(viewNode => viewNode.ToModel()).ToList();
        });
    }

    /// <summary> Creates new tree model browser panel. </summary>
    public TreeModelBrowserPanel(
      [NotNull] TreeModelBrowserDescriptor descriptor, 
      [NotNull] UI.Components.Theming.IColorThemeManager themeManager,
      [NotNull] UI.Icons.IThemedIconManager themedIconManager) :
      this(descriptor.CreateView, descriptor, themeManager, themedIconManager)
    {
    }

    /// <summary> Returns current tree model view. </summary>
    public UI.TreeView.TreeModelView TreeModelView => myTreeView;

    /// <summary> Gets or sets <see cref="UI.TreeView.TreeModelViewColorScheme"/> of tree view. </summary>
    public UI.TreeView.TreeModelViewColorScheme TreeModelViewColorScheme
    {
      get { return myTreeViewColorScheme; }
      set
      {
        // Applied to the view at once if it exists; otherwise CreateTree picks the stored value up
        // later.
        myTreeViewColorScheme = value;
        if (TreeModelView != null)
          TreeModelView.ColorScheme = value;
      }
    }

    #region TreeModelBrowserPanel members

    /// <summary>
    /// The base calls this only after CreateTree has run, so myTreeView is set; it is sealed so
    /// derived panels cannot change how updates reach the view.
    /// </summary>
    protected sealed override void UpdateAllNodesPresentation()
    {
      myTreeView.UpdateAllNodesPresentation();
    }

    protected sealed override void ReplaceModel(TreeModel treeModel)
    {
      // A structure update swaps in the whole model rather than patching individual nodes.
      myTreeView.Model = treeModel;
    }

    protected override Control CreateTree()
    {
      // Runs once, from the base's OnCreateControl, so derived constructors have finished before
      // CreateView and CustomizeTreeView are called.
      myTreeView = CreateView(TreeModel);
      myTreeView.Controller = Descriptor;
      myTreeView.Presenter = GetPresenter();
      // Section and separator nodes get their own presenters; every other node uses the
      // descriptor's presenter set just above.
      myTreeView.CustomPresenters.Add(typeof(TreeSection), new UI.TreeView.LargeSectionNodePresenter(myThemeManager, myThemedIconManager));
      myTreeView.CustomPresenters.Add(typeof(TreeSeparator), new UI.TreeView.SeparatorNodePresenter(myThemedIconManager));

      myTreeView.Dock = DockStyle.Fill;
      myTreeView.MinimumRowHeight = 16;
      
      myTreeView.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
      base.Margin = new Padding(0);
      base.Padding = new Padding(0);

      myTreeView.FocusedNodeChanged += (o, args) => OnFocusedNodeChanged(args);
      myTreeView.Navigate += NavigateNode;
      myTreeView.ContextMenuRequested += OnContextMenuRequested;
      // Applies a scheme that was set through the property before the tree existed.
      myTreeView.ColorScheme = TreeModelViewColorScheme;
      // Called last so that a derived panel can override any of the settings made above.
      this.CustomizeTreeView(myTreeView);
      return myTreeView;
    }

    protected virtual void CustomizeTreeView([NotNull] UI.TreeView.TreeModelPresentableView treeModelView) { }
    #endregion

    [NotNull]
    protected virtual UI.TreeView.TreeModelPresentableView CreateView(TreeModel model)
    {
      return myTreeFactory(this, model);
    }

    private void NavigateNode(object sender, UI.TreeView.TreeModelView.TreeModelViewNavigateEventArgs e)
    {
      // Handled reports whether navigation succeeded. When the controller asks for guarded
      // actions, navigation runs through a reentrancy guard, and the result stays false unless the
      // guard runs the action.
      e.Handled = e.ViewNode.TreeModelView.Controller.GuardActions
        ? NavigateGuarded(e.ViewNode.ToModel(), e.TransferFocus)
        : Navigate(e.ViewNode.ToModel(), e.TransferFocus);
    }

    #region INavigateOccurenceProvider Members

    public virtual void MoveToNextOccurence()
    {
      var current = myTreeView.FocusedNode;
      // With nothing focused there is no starting point, so nothing happens.
      if (current == null)
        return;
      current = GetNextNode(current);
      if (current == null)
        return;
      myTreeView.FocusedNode = current;
      // If the panel has focus and the preview is shown, only the focus moves; otherwise the node
      // is opened with ProvisionTab and focus is transferred.
      if (ContainsFocus && PreviewVisible)
        return;
      Navigate(current.ToModel(), true, TabOptions.ProvisionTab);
    }

    public virtual void MoveToPreviousOccurence()
    {
      var node = myTreeView.FocusedNode;
      if (node == null)
        return;
      node = GetPrevNode(node);

      if (node == null)
        return;
      myTreeView.FocusedNode = node;
      if (ContainsFocus && PreviewVisible)
        return;
      Navigate(node.ToModel(), true, TabOptions.ProvisionTab);
    }

    public bool PreviousExists
    {
      get
      {
        // Starts at the focused node, or at the first node when none is focused.
        var viewNode = myTreeView.FocusedNode ?? myTreeView.FirstNode;
        if (viewNode == null)
          return false;

        // Walks backwards in display order: to the previous sibling's deepest last descendant, or
        // up to the parent when there is no previous sibling. It stops at a node the descriptor
        // accepts, or when the walk runs off the top. The start node itself is never tested.
        do
        {
          if (viewNode.PrevNode == null)
            viewNode = (UI.TreeView.TreeModelViewNode)viewNode.ParentNode;
          else
          {
            viewNode = (UI.TreeView.TreeModelViewNode)viewNode.PrevNode;
            // A node that reports children but has none in Nodes ends the search with true,
            // without asking the descriptor.
            for (; viewNode.HasChildren; viewNode = (UI.TreeView.TreeModelViewNode)viewNode.LastNode)
              if (viewNode.Nodes.Count == 0)
                return true;
          }
        } while (viewNode != null && !AcceptOccurence(viewNode));
        return viewNode != null;
      }
    }

    public bool NextExists
    {
      get
      {
        var node = myTreeView.FocusedNode ?? myTreeView.FirstNode;
        if (node == null)
          return false;

        // Walks forward in display order: into the first child, or else to the next sibling of the
        // nearest ancestor that has one. For example, from a last leaf whose parent has no next
        // sibling, the walk climbs two levels and tries the grandparent's next sibling. As above,
        // a node reporting children with an empty Nodes collection counts as an occurrence.
        do
        {
          if (node.HasChildren)
          {
            if (node.Nodes.Count == 0)
              return true;

            node = (UI.TreeView.TreeModelViewNode)node.FirstNode;
          }
          else
          {
            while (node != null && node.NextNode == null)
              node = (UI.TreeView.TreeModelViewNode)node.ParentNode;

            if (node != null)
              node = (UI.TreeView.TreeModelViewNode)node.NextNode;
          }
        } while (node != null && !AcceptOccurence(node));
        return node != null;
      }
    }

    #endregion

    #region Navigation members

    private bool NavigateGuarded(TreeModelNode node, bool transferFocus)
    {
      bool result = false;
      JetBrains.Application.PlatformObsoleteStatics.Instance.GetComponent<Threading.IThreading>()
        .ReentrancyGuard.TryExecute("TMV.OnNavigate", () =>
        {
          result = Navigate(node, transferFocus);
        });
      return result;
    }

    protected virtual bool Navigate(TreeModelNode node, bool transferFocus,
      TabOptions options = TabOptions.Default)
    {
      // The descriptor performs the navigation in the view's window context; derived panels can
      // override this.
      return Descriptor.Navigate(node, myTreeView.GetWindowContext(), transferFocus, options);
    }


    private UI.TreeView.TreeModelViewNode GetNextNode(UI.TreeView.TreeModelViewNode viewNode)
    {
      // The iteration is filtered by AcceptOccurence. The start node is skipped by reference, so
      // the focused node is not returned as its own successor; the result is null when nothing
      // follows.
      var nodes = myTreeView.IterateForward(AcceptOccurence, viewNode);
      return nodes.FirstOrDefault(currentViewNode => !ReferenceEquals(currentViewNode, viewNode));
    }

    private bool AcceptOccurence(UI.TreeView.TreeModelViewNode viewNode)
    {
      // Judged on the model node's data value, so the descriptor alone decides which nodes count
      // as occurrences.
      return Descriptor.AcceptOccurence(viewNode.ToModel().DataValue);
    }

    private UI.TreeView.TreeModelViewNode GetPrevNode(UI.TreeView.TreeModelViewNode node)
    {
      var nodes = myTreeView.IterateBackwards(AcceptOccurence, node);
      // Mirror of GetNextNode, walking backwards from the given node.
      return nodes.FirstOrDefault(currentViewNode => !ReferenceEquals(currentViewNode, node));
    }
    #endregion

    System.Collections.Generic.IEnumerable<IDataRule> IDataRuleProvider.GetDataRules()
    {
      return myDataRules;
    }

    [NotNull] private System.Collections.Generic.IList<UI.TreeView.TreeModelViewNode> GetViewNodes(
      [NotNull] IDataContext context)
    {
      // A screen point in the context means the request came from a pointer position, so the node
      // under that point takes precedence over the selection.
      var point = context.GetData(DataConstants.ScreenPoint);
      if (point != null)
      {
        var targetNode = myTreeView.PointToNode(myTreeView.PointToClient(point.Value.ToWinFormsPoint96()));
        if (targetNode == null)
          return EmptyList<UI.TreeView.TreeModelViewNode>.InstanceList;
        // Pointing at an unselected node acts on that node alone; pointing at a selected node uses
        // the whole selection. For example, with A and B selected, pointing at C gives [C] and
        // pointing at B gives [A, B].
        if (!targetNode.Selected)
          return new[] {targetNode};
      }
      var result = new System.Collections.Generic.List<UI.TreeView.TreeModelViewNode>();
      foreach (UI.TreeView.TreeModelViewNode node in myTreeView.Selection)
      {
        // Null entries are skipped; in internal mode they are also reported as failures.
        if (node != null)
          result.Add(node);
        else if (JetBrains.Application.Env.ProductConfigurationsEx.IsInternalMode(JetBrains.Application.PlatformObsoleteStatics.Instance.GetComponent<JetBrains.Application.Env.RunsProducts.ProductConfigurations>()))
          Logger.Fail("GetViewNodes: Null node in selection");
      }
      return result;
    }

    #region ContextMenu

    private void OnContextMenuRequested(object sender, UI.ContextMenuEventArgs e)
    {
      // Without an action bar manager no menu can be shown, so the request is dropped.
      if (JetBrains.Application.PlatformObsoleteStatics.Instance.TryGetComponent<ActionManagement.IActionBarManager>() is not { } actionManager)
        return;
      
      Point menuPosition;
      if (e.MouseEvent)
      {
        var node = myTreeView.PointToNode(e.Location);
        if (node == null) return;
        // A right-click on an unselected node focuses it first, so the menu applies to that node.
        if (!node.Selected)
          myTreeView.FocusedNode = node;
        menuPosition = e.Location;
      }
      else
      {
        var focusedNode = myTreeView.FocusedNode;
        if (focusedNode == null)
          return;

        // Keyboard requests place the menu just below the focused node, falling back to the
        // panel's Bounds. For example, bounds at (10, 40) with height 16 give (10, 56).
        var r = myTreeView.GetNodeBounds(focusedNode) ?? Bounds;
        menuPosition = r.Location + new Size(0, r.Height);
      }

      var locks = JetBrains.Application.PlatformObsoleteStatics.Instance.GetComponent<JetBrains.Application.IShellLocks>();
      // The menu ID is read and the menu shown under a read lock, run now or queued; an empty ID
      // shows nothing.
      JetBrains.Application.IShellLocksEx.ExecuteOrQueueReadLock(locks, "OnContextMenuRequested", () =>
      {
        string menuId = Descriptor.ContextMenuID;
        if (string.IsNullOrEmpty(menuId))
          return;
        ActionManagement.IActionBarManagerWinFormsEx.ShowPopupMenuInWinFormsControl(actionManager, myTreeView, myTreeView, menuId, menuPosition);
      });
    }

    #endregion

    public void ExpandAll()
    {
      TreeModelView.ExpandAll();
    }

    public void CollapseAll()
    {
      // Collapses each root node's subtree in turn.
      foreach (UI.TreeView.TreeModelViewNode node in TreeModelView.Nodes)
        TreeModelView.CollapseAll(node);
    }

    public void FocusOn([CanBeNull] TreeModelNode node)
    {
      // The model node is mapped to a view node through EnsureModelToView and focused; null is
      // ignored.
      if (node != null)
        TreeModelView.FocusedNode = TreeModelView.EnsureModelToView(node);
    }

    public bool HasActiveViewEditor()
    {
      return TreeModelView.ActiveEditor != null;
    }

    [CanBeNull]
    protected override TreeModelNode SelectedModel()
    {
      // Null when no node is focused; this feeds the base's SelectedNodeChanged event.
      return myTreeView.FocusedNode.IfNotNull(a => a.ToModel());
    }
  }
}
