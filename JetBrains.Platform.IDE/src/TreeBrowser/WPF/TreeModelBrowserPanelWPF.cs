/*
 * Hosts a WPF tree view for a tree-model browser inside a Windows Forms control, and connects the
 * view's presenters, focus, navigation and context-menu events to the panel and its descriptor.
 * CreateTree must run first, because it assigns the view field that the other members read. The
 * panel also publishes itself as tree actions and as a navigate-occurrence provider through data
 * rules, which are added after the view's own rules. Context-menu and navigation handling check
 * the descriptor's GuardActions flag to decide whether their work goes through the shell's
 * reentrancy guard.
 */
using System.Collections.Generic;
using JetBrains.ActionManagement;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.DataContext;
using JetBrains.DataFlow;
using JetBrains.IDE.TreeBrowser.Avalon;
using JetBrains.DocumentManagers;
using JetBrains.ProjectModel;
using JetBrains.TreeModels;
using JetBrains.UI.Avalon.TreeListView;
using JetBrains.UI.CrossFramework;
using JetBrains.UI.Components.Theming;
using JetBrains.UI.Icons;
using JetBrains.UI.TreeView;
using JetBrains.Application.Components;

namespace JetBrains.IDE.TreeBrowser.WPF
{
  public class TreeModelBrowserPanelWPF : TreeModelBrowserPanelImpl, INavigateOccurenceProvider, ITreePanelActions, IDataRuleProvider
  {
    [NotNull] private readonly IActionBarManager myActionBarManager;
    private readonly IShellLocks myShellLocks;

    /// <summary>
    /// Marked NotNull, but it stays unset until CreateTree runs.
    /// </summary>
    [NotNull] private TreeModelPresentableViewWPF myTreeView;

    private readonly IThemedIconManager myThemedIconManager;
    private readonly IColorThemeManager myThemeManager;

    public TreeModelBrowserPanelWPF([NotNull] TreeModelBrowserDescriptorBase descriptor, [NotNull] IActionBarManager actionBarManager, IShellLocks shellLocks, IColorThemeManager themeManager, IThemedIconManager themedIconManager)
      : base(descriptor)
    {
      myActionBarManager = actionBarManager;
      myShellLocks = shellLocks;
      myThemedIconManager = themedIconManager;
      myThemeManager = themeManager;
    }

    public TreeModelPresentableViewWPF TreeModelView
    {
      get { return myTreeView; }
    }

    protected sealed override void UpdateAllNodesPresentation()
    {
      myTreeView.UpdateAllNodesPresentation();
    }

    protected sealed override void ReplaceModel(TreeModel treeModel)
    {
      myTreeView.Model = treeModel;
    }

    /// <summary>
    /// The presenter and custom presenters are set before the event handlers are attached and
    /// before the CustomizeTreeView hook runs, so overrides see a fully configured view. The
    /// returned host docks to fill its parent.
    /// </summary>
    protected override System.Windows.Forms.Control CreateTree()
    {
      myTreeView = CreateView();
      myTreeView.Presenter = GetPresenter();
      // Nodes of type TreeSection and TreeSeparator are drawn by these presenters instead of the
      // general presenter.
      myTreeView.CustomPresenters.Add(typeof (TreeSection), new LargeSectionNodePresenter(myThemeManager, myThemedIconManager));
      myTreeView.CustomPresenters.Add(typeof (TreeSeparator), new SeparatorNodePresenter(myThemedIconManager));
      myTreeView.FocusedNodeChanged += (o, args) => OnFocusedNodeChanged(args);
      myTreeView.Navigate += NavigateNode;
      myTreeView.ContextMenuRequested += OnContextMenuRequested;

      CustomizeTreeView(myTreeView);

      var elementHost = new JetElementHost(myTreeView)
      {
        Dock = System.Windows.Forms.DockStyle.Fill,
      };

      return elementHost;
    }

    public IEnumerable<IDataRule> GetDataRules()
    {
      return AddRules(new List<IDataRule>());
    }

    /// <summary>
    /// The view adds its own rules first. The panel then chains its two rules under the same name,
    /// which expose this instance through the TREE_ACTIONS and NAVIGATE_OCCURENCE_PROVIDER keys.
    /// </summary>
    private IEnumerable<IDataRule> AddRules(IList<IDataRule> rules)
    {
      return myTreeView.AddDataRules(rules)
                .AddRule("TreeModelBrowserPanelWPF", TreeModelBrowser.TREE_ACTIONS, (ITreePanelActions)this)
                .AddRule("TreeModelBrowserPanelWPF", TreeModelBrowser.NAVIGATE_OCCURENCE_PROVIDER, (INavigateOccurenceProvider)this);
    }

    /// <summary>
    /// Empty extension point. CreateTree calls it once, after the handlers are attached and before
    /// the view is wrapped in the element host.
    /// </summary>
    protected virtual void CustomizeTreeView([NotNull] TreeModelPresentableViewWPF treeModelView)
    {
      
    }

    [NotNull]
    protected virtual TreeModelPresentableViewWPF CreateView()
    {
      return new TreeModelPresentableViewWPF(Descriptor.Model, Descriptor, myShellLocks);
    }

    public void ExpandAll()
    {
      TreeModelView.ExpandAll();
    }

    public void CollapseAll()
    {
      TreeModelView.CollapseAll();
    }

    public void FocusOn(TreeModelNode node)
    {
      TreeModelView.FocusOn(node);
    }

    private void OnContextMenuRequested(TreeModelPresentableViewWPF tree, ContextMenuRequestArgs args)
    {
      // With no action bar manager, the request is ignored silently.
      if (myActionBarManager == null) return;

      // The menu lookup and display run under the shell read lock. A null or empty ContextMenuID
      // shows nothing.
      System.Action action = () =>
        myShellLocks.ExecuteWithReadLock(() =>
                                         {
                                           string contextMenuID = Descriptor.ContextMenuID;
                                           if (string.IsNullOrEmpty(contextMenuID))
                                             return;

                                           myActionBarManager.ShowPopupMenuInAvalonElement(myTreeView, contextMenuID, args.LocationRelativeToSender);
                                         });
      // When GuardActions is set, the action is passed to ExecuteOrQueue and so may run later
      // rather than at once.
      if (!Descriptor.GuardActions)
        action();
      else
        myShellLocks.ReentrancyGuard.ExecuteOrQueue("GuardedExecute", action);
    }

    private void NavigateNode(object sender, ItemActivatedArgs args)
    {
      var node = args.SourceObject as TreeModelNode;
      // Guarded descriptors expect activation to arrive already inside the reentrancy guard.
      if (Descriptor.GuardActions)
        myShellLocks.ReentrancyGuard.AssertGuarded();

      // Focus moves only when Control is the sole modifier, since Ctrl+Shift fails the equality
      // test. The node is null if the activated object is not a TreeModelNode. The descriptor's
      // result decides whether the event counts as handled.
      args.Handled = Navigate(node, args.ModifierKeys == System.Windows.Input.ModifierKeys.Control);
    }

    protected virtual bool Navigate(TreeModelNode node, bool transferFocus)
    {
      return Descriptor.Navigate(node, myTreeView.WindowContextSource, transferFocus, TabOptions.Default);
    }

    #region INavigateOccurenceProvider Members

    public virtual void MoveToNextOccurence()
    {
      throw new System.NotImplementedException("MoveToNextOccurence");
    }

    public virtual void MoveToPreviousOccurence()
    {
      throw new System.NotImplementedException("MoveToPreviousOccurence");
    }

    /// <summary>
    /// Both existence properties return false and are not virtual, so overriding the move methods
    /// does not change what they report.
    /// </summary>
    public bool PreviousExists
    {
      get { return false; }
    }

    public bool NextExists
    {
      get { return false; }
    }

    #endregion

    /// <summary>
    /// Reads the view's current selection, so this depends on CreateTree having run.
    /// </summary>
    protected override TreeModelNode SelectedModel()
    {
      return myTreeView.SelectedModel;
    }
  }
}
