/*
 * Shows a TreeModel in a DevExpress TreeList by keeping a one-to-one map between each
 * TreeModelViewNode row and its TreeModelNode. Root rows are created on every rebuild, and child
 * rows only when a node first expands. The model's Updating and Updated events drive the rebuild:
 * view state is saved, all rows are swept and recreated inside a nested StartUpdate/StopUpdate
 * batch, and then either the saved state or the controller's default nodes are restored. Per-row
 * presentation (expansion sign, filter visibility, cells, icon animation) is refreshed through
 * UpdateNodePresentation, and a table of visible-descendant counts keeps a filtered-out parent
 * shown when something below it matches. Cells are measured and painted by renderers chosen by the
 * cell value's type, or by a custom presenter chosen by the model node's data type, while
 * keyboard, mouse, quick search, drag-and-drop, tooltip and context-menu policy comes from the
 * ITreeViewController.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using DevExpress.LookAndFeel;
using DevExpress.Utils;
using DevExpress.Utils.Drawing;
using DevExpress.Utils.WXPaint;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraTreeList;
using DevExpress.XtraTreeList.Columns;
using DevExpress.XtraTreeList.Handler;
using DevExpress.XtraTreeList.Nodes;
using DevExpress.XtraTreeList.ViewInfo;
using JetBrains.ActionManagement;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.DataContext;
using JetBrains.Application.Env;
using static JetBrains.Application.Env.RunsProducts;
using JetBrains.Application.Settings;
using JetBrains.CommonControls;
using JetBrains.DataFlow;
using JetBrains.Interop.WinApi;
using JetBrains.Threading;
using JetBrains.TreeModels;
using JetBrains.UI.Application;
using JetBrains.UI.CommonControls;
using JetBrains.UI.Components.Theming;
using JetBrains.UI.CrossFramework;
using JetBrains.UI.Icons;
using JetBrains.UI.Icons.Animation;
using JetBrains.UI.PopupWindowManager;
using JetBrains.UI.RichText;
using JetBrains.UI.Tooltips;
using JetBrains.Util;
using JetBrains.Util.Concurrency;
using JetBrains.Util.Interop;
using JetBrains.Util.dataStructures;
using SystemInformation = System.Windows.Forms.SystemInformation;
using Timer = System.Windows.Forms.Timer;

namespace JetBrains.UI.TreeView
{
  /// <summary>
  /// Abstract base: subclasses define the columns and fill cells through InitializeCells and
  /// UpdateNodeCells, while this class owns the view/model mapping, update batching and all input
  /// handling.
  /// </summary>
  [DesignTimeVisible(false), ToolboxItem(false)]
  public abstract class TreeModelView : SafeTreeList, ITooltipProvider, IDataRuleProvider
  {              
    /// <summary>
    /// View nodes whose cells currently show an AnimatedIconId; while this set is non-empty,
    /// myAnimationTimer repaints them every 100 ms and renderers are told that animation is
    /// running.
    /// </summary>
    [NotNull] private readonly JetHashSet<TreeModelViewNode> myAnimations = new JetHashSet<TreeModelViewNode>();

    public const BorderStyles NoBorder = BorderStyles.NoBorder;
    /// <summary>
    /// Created when the first animated row appears and disposed when the last one leaves
    /// myAnimations, so it is null whenever no row animates.
    /// </summary>
    [CanBeNull] private Timer myAnimationTimer;
    /// <summary>
    /// Delays applying the quick search filter; it is created on the first filtered keystroke with
    /// a 300 ms interval and stopped whenever the filter is applied or cleared by another path.
    /// </summary>
    [CanBeNull] private Timer myQuickSearchTimer;

    /// <summary>
    /// Union of the focused row's text bounds, collected while cells paint and drawn as one focus
    /// rectangle after the base paint; it is reset to empty at the start of every paint.
    /// </summary>
    private Rectangle myDrawFocusRectangle;
    /// <summary>
    /// Cell renderers keyed by type and looked up with the runtime type of a cell value, so an
    /// entry registered for an interface such as IPresentableItem serves the types that implement
    /// it.
    /// </summary>
    [NotNull] private readonly TypeHierarchyMap<ICellRenderer> myCellRenderers = new TypeHierarchyMapCached<ICellRenderer>();
    /// <summary>
    /// Custom presenters keyed by the type of a model node's DataValue; when one matches, it
    /// measures and draws the row in place of the per-column renderers.
    /// </summary>
    [NotNull] private readonly TypeHierarchyMap<ICustomModelNodePresenter> myCustomPresenters = new TypeHierarchyMapCached<ICustomModelNodePresenter>();
    /// <summary>
    /// Text currently used to hide non-matching nodes; null means no quick search filtering, which
    /// IsModelNodeVisible checks before asking the controller.
    /// </summary>
    private string myFilterText;
    private bool myFullRowSelect;
    /// <summary>
    /// Lower bound on row height before GapBetweenRows is added; zero leaves the height to the
    /// tallest cell.
    /// </summary>
    private int myMinimumRowHeight;
    /// <summary>
    /// Highlighters attached to each view row; GetRenderParams applies them in order, and they are
    /// invalidated and dropped when their row is swept or they are removed.
    /// </summary>
    [NotNull] private readonly OneToListMap<TreeModelViewNode, ITreeModelViewHighlighter> myHighlighters = new OneToListMap<TreeModelViewNode, ITreeModelViewHighlighter>();
    /// <summary>
    /// Model being shown; its Updating and Updated events are subscribed whenever it is set and
    /// unsubscribed on replacement and on disposal.
    /// </summary>
    [CanBeNull] private TreeModel myModel;
    private bool myNavigateOnClick;
    /// <summary>
    /// Filter state for every model node, rebuilt by BuildModelNodesVisibility and adjusted one
    /// node at a time by UpdateNodeVisibility; it is filled only when the controller supports
    /// visibility or quick search.
    /// </summary>
    [NotNull] private readonly Dictionary<TreeModelNode, TreeModelNodeVisibility> myModelNodeVisibilities = new Dictionary<TreeModelNode, TreeModelNodeVisibility>();

    /// <summary>
    /// Visibility record for one model node: whether the node passes the filter itself, and how
    /// many of its descendants do, so a hidden parent still shows when VisibleDescendants is above
    /// zero.
    /// </summary>
    private class TreeModelNodeVisibility
    {
      public TreeModelNodeVisibility(bool visible)
      {
        Visible = visible;
      }

      public bool Visible { get; set; }
      public int VisibleDescendants { get; set; }
    }

    /// <summary>
    /// Search box docked above the rows; it exists only while the controller supports quick search,
    /// and it starts out hidden.
    /// </summary>
    [CanBeNull] private QuickSearchBox myQuickSearchBox;
    /// <summary>
    /// Single RenderParams instance reused by GetRenderParams; every call resets and returns this
    /// same object, so values a caller sets on it are overwritten by the next call.
    /// </summary>
    [NotNull] private readonly RenderParams myParams = new RenderParams();
    [CanBeNull] private ITreeViewController myController;
    /// <summary>
    /// When set, collapsing a node discards its child rows, so they are rebuilt from the model on
    /// the next expand.
    /// </summary>
    private bool myRemoveOnCollapse;
    /// <summary>
    /// View state captured in SaveState before a model update and consumed by RestoreState after
    /// the rebuild; while it is non-null, new rows are not given the controller's initial
    /// expansion.
    /// </summary>
    [CanBeNull] private TreeModelViewState mySavedState;
    /// <summary>
    /// Nesting depth of StartUpdate/StopUpdate; only the outermost pair suspends and resumes layout
    /// and painting, and Updating is true while the depth is above zero.
    /// </summary>
    private int myUpdateCount;
    /// <summary>
    /// One-to-one mapping between built view rows and model nodes; entries are added in CreateNode
    /// and removed in SweepDeadNode, so a model node without a built row has no entry.
    /// </summary>
    [NotNull] private readonly BidirectionalMap<TreeModelViewNode, TreeModelNode> myViewModelMap = new BidirectionalMap<TreeModelViewNode, TreeModelNode>();
    /// <summary>
    /// Set after OnKeyDown marks a key handled, so the KeyPress that follows is swallowed instead
    /// of reaching quick search.
    /// </summary>
    private bool myKeyHandled;
    /// <summary>
    /// Slack area around a left mouse-down; a drag begins only once the pointer leaves it, and null
    /// means no drag is pending.
    /// </summary>
    private Rectangle? myDragRectangle;
    /// <summary>
    /// Row under the pointer during drag-over, paired with myDragLocation; both feed the drop call
    /// and the drop marker painted in OnPaintDragDrop.
    /// </summary>
    [CanBeNull] private TreeModelViewNode myDragAnchor;
    private RelativeLocation myDragLocation;
    [CanBeNull] private UnguardedCallbackMerger myExecutor;
    /// <summary>
    /// False until the first rebuild completes; before that, a model update has no view state worth
    /// saving.
    /// </summary>
    private bool myViewBuilt;
    [NotNull] private readonly ITooltipManager myTooltipManager;
    [NotNull] private readonly IList<IDataRule> myDataRules;
    [CanBeNull] private TreeModelViewColorScheme myColorScheme;
    [CanBeNull] private readonly WindowsMessageHookManager myWindowsMessageHookManager;
    [NotNull] private readonly IActionManager myActionManager;
    [NotNull] private readonly ISettingsStore mySettingsStore;
    [NotNull] private readonly IThemedIconManager myThemedIconManager;
    [NotNull] private readonly IColorThemeManager myColorThemeManager;

    private static readonly System.Windows.Forms.Padding ourRowMargin = new System.Windows.Forms.Padding(1);

    /// <summary>
    /// Pixels added to every row height computed in CalculateNodeHeight.
    /// </summary>
    private static readonly int GapBetweenRows = 2;

    #region ObsoleteApi

    private readonly ObsoleteLifetimeAndDefinitionAtTheSameTime myDisposables = (ObsoleteLifetimeAndDefinitionAtTheSameTime) Lifetimes.Define(EternalLifetime.Instance, null);

    #endregion

    /// <summary>
    /// Picks the shared look-and-feel once for the type: Windows XP styling when visual themes are
    /// enabled, otherwise the 3D style.
    /// </summary>
    static TreeModelView()
    {
      if (Painter.ThemesEnabled)
      {
        UserLookAndFeel.Default.SetWindowsXPStyle();
        return;
      }

      UserLookAndFeel.Default.SetStyle3D();
    }

    /// <summary>
    /// Fills the cells of a freshly created row from its model node; it is called from
    /// InitializeNode before the row's first UpdateNodePresentation.
    /// </summary>
    protected abstract void InitializeCells([NotNull] TreeModelViewNode viewNode, [NotNull] TreeModelNode modelNode);

    /// <summary>
    /// Resolves shared services from the platform component container, registers the built-in
    /// renderers for presentable items and rich text, configures the TreeList, and publishes a data
    /// rule for placing popups.
    /// </summary>
    protected TreeModelView([NotNull] ITreeViewController controller)
    {
      if (controller == null)
        throw new ArgumentNullException("controller");

      if (PlatformObsoleteStatics.HasInstance)
        myTooltipManager = PlatformObsoleteStatics.Instance.TryGetComponent<ITooltipManager>();
      myThemedIconManager = PlatformObsoleteStatics.Instance.GetComponent<IThemedIconManager>();
      myColorThemeManager = PlatformObsoleteStatics.Instance.GetComponent<IColorThemeManager>();
      myWindowsMessageHookManager = PlatformObsoleteStatics.Instance.GetComponent<WindowsMessageHookManager>();
      myActionManager = PlatformObsoleteStatics.Instance.GetComponent<IActionManager>();
      mySettingsStore = PlatformObsoleteStatics.Instance.GetComponent<ISettingsStore>();

      myController = controller;

      RegisterRenderer(typeof(IPresentableItem), new CellRendererPresentableItem(myThemedIconManager));
      RegisterRenderer(typeof(PresentableItemBlock), new CellRendererPresentableItemBlock(myThemedIconManager));
      RegisterRenderer(typeof(RichText.RichText), new CellRendererRichText());
      RegisterRenderer(typeof(RichTextBlock), new CellRendererRichTextBlock());

      InitializeComponent();

      // Popup context data rule: when the data context carries a screen point over a row, popups
      // anchor to that row; otherwise they anchor to the view as a whole.
      myDataRules = DataRules.AddRule<PopupWindowContextSource>("ContextInTreeModelView", DataConstants.PopupWindowContextSource,
        ctx =>
        {
          var screenPoint = ctx.GetData(JetBrains.Application.DataContext.DataConstants.ScreenPoint);
          if (screenPoint == null)
            return GetWindowContext();

          // The screen point is converted to a WinForms point and then to client coordinates
          // before hit-testing.
          TreeListHitInfo rowInfo = CalcHitInfo(PointToClient(screenPoint.Value.ToWinFormsPoint96()));
          if (rowInfo.Node != null)
            return GetWindowContext((TreeModelViewNode) rowInfo.Node);

          return GetWindowContext();
        });

      // Repaints the whole view whenever the icon theme changes; the subscription ends with the
      // control's WinForms lifetime.
      myThemedIconManager.CurrentIconTheme.Change.Advise_NoAcknowledgement(this.DefineWinFormsLifetime(), () => Invalidate());
    }

    /// <summary>
    /// Subscribes to the model's update events; the first build happens when the handle is created
    /// or when the model next reports an update.
    /// </summary>
    protected TreeModelView([NotNull] TreeModel model, [NotNull] ITreeViewController controller)
      : this(controller)
    {
      myModel = model;
      myModel.Updating += HandleModelUpdating;
      myModel.Updated += HandleModelUpdated;
    }

    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    [CanBeNull]
    public TreeModel Model
    {
      get { return myModel; }
      // Switching models runs a full update cycle: HandleModelUpdating saves the state of the
      // current view, the event handlers move to the new model, and HandleModelUpdated rebuilds
      // the rows, giving an empty tree when value is null.
      set
      {
        if (ReferenceEquals(myModel, value))
        {
          return;
        }

        HandleModelUpdating(this, EventArgs.Empty);

        if (myModel != null)
        {
          myModel.Updating -= HandleModelUpdating;
          myModel.Updated -= HandleModelUpdated;
        }

        myModel = value;

        if (myModel != null)
        {
          myModel.Updating += HandleModelUpdating;
          myModel.Updated += HandleModelUpdated;
        }

        HandleModelUpdated(this, EventArgs.Empty);
      }
    }

    /// <summary>
    /// Assigning a scheme applies its colors at once and again on every Changed event; assigning
    /// null only detaches the handler and leaves the current colors in place.
    /// </summary>
    [CanBeNull]
    public TreeModelViewColorScheme ColorScheme
    {
      get { return myColorScheme; }
      set
      {
        if (ReferenceEquals(myColorScheme, value))
          return;

        if (myColorScheme != null)
        {
          myColorScheme.Changed -= OnColorSchemeChanged;
          myColorScheme = null;
        }

        myColorScheme = value;

        if (myColorScheme != null)
        {
          myColorScheme.Changed += OnColorSchemeChanged;
          ApplyColorScheme();
        }
      }
    }

    private void OnColorSchemeChanged(object sender, EventArgs e)
    {
      ApplyColorScheme();
    }

    [DefaultValue(0)]
    public int MinimumRowHeight
    {
      get { return myMinimumRowHeight; }
      set { myMinimumRowHeight = value; }
    }

    [DefaultValue(false)]
    public bool RemoveOnCollapse
    {
      get { return myRemoveOnCollapse; }
      set { myRemoveOnCollapse = value; }
    }

    public bool NavigateOnClick
    {
      get { return myNavigateOnClick; }
      set { myNavigateOnClick = value; }
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), Browsable(false)]
    [NotNull]
    public TypeHierarchyMap<ICustomModelNodePresenter> CustomPresenters
    {
      get { return myCustomPresenters; }
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), Browsable(false)]
    [CanBeNull]
    public new TreeModelViewNode FocusedNode
    {
      get { return (TreeModelViewNode) base.FocusedNode; }
      // Sets the focus and reduces the selection to that single row inside one
      // BeginUpdate/EndUpdate, so the view repaints once; null clears both.
      set
      {
        BeginUpdate();
        base.FocusedNode = value;
        Selection.Clear();
        TreeListNode node = base.FocusedNode;
        if (node != null)
          Selection.Add(node);
        EndUpdate();
      }
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), Browsable(false)]
    [CanBeNull]
    public TreeModelNode ModelFocusedNode
    {
      // Reads through the view/model mapping; assigning a model node first builds the rows on the
      // path to it if it has no row yet.
      get { return FocusedNode == null ? null : FocusedNode.ToModel(); }
      set
      {
        if (value == null)
          FocusedNode = null;
        else
          FocusedNode = EnsureModelToView(value);
      }
    }

    /// <summary>
    /// Depth used by ExpandAll(node) and the numpad asterisk; the default of 10 expands the node
    /// itself and nine levels below it.
    /// </summary>
    public int DefaultExpandLevels { get; set; } = 10;

    /// <summary>
    /// Focuses the first node the controller names as default and selects all of them, building any
    /// missing rows and scrolling the focused one into view; a null result from the controller
    /// leaves focus and selection unchanged.
    /// </summary>
    public void SelectDefaultNodes()
    {
      IEnumerable<TreeModelNode> nodes = myController.GetDefaultNodes(myModel);

      if (nodes != null)
      {
        ModelFocusedNode = nodes.FirstOrDefault();

        Selection.Clear();
        // Each default node goes through EnsureModelToView, which builds the rows on the path to
        // it when they do not exist yet.
        Selection.Add(nodes.Select(node => EnsureModelToView(node)));
        MakeNodeVisible(FocusedNode);
      }
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), Browsable(false)]
    public ICollection<TreeModelViewNode> ViewSelection
    {
      // Without multi-select the result is a one-element array holding FocusedNode, which is null
      // when nothing is focused; with multi-select it is a copy of the selection, or a shared
      // empty list.
      get
      {
        if (!OptionsSelection.MultiSelect) return new[] {FocusedNode};

        TreeListMultiSelection multiSel = Selection;
        if (multiSel.Count == 0) return EmptyList<TreeModelViewNode>.InstanceList;

        List<TreeModelViewNode> result = new List<TreeModelViewNode>(multiSel.Count);
        foreach (TreeModelViewNode node in Selection)
          result.Add(node);

        return result;
      }
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    [Browsable(false)]
    public ICollection<TreeModelNode> ModelSelection
    {
      // Same shape as ViewSelection, with each selected row mapped to its model node through
      // ToModel.
      get
      {
        if (!OptionsSelection.MultiSelect)
          return new[] {ModelFocusedNode};

        TreeListMultiSelection multiSel = Selection;
        if (multiSel.Count == 0) 
          return EmptyList<TreeModelNode>.InstanceList;

        List<TreeModelNode> list = new List<TreeModelNode>(multiSel.Count);
        foreach (TreeModelViewNode node in Selection)
          list.Add(node.ToModel());

        return list;
      }
    }

    public bool MultiSelect
    {
      get { return OptionsSelection.MultiSelect; }
      set { OptionsSelection.MultiSelect = value; }
    }

    public bool FullRowSelect
    {
      get { return myFullRowSelect; }
      set
      {
        myFullRowSelect = value;
        Invalidate();
      }
    }

    /// <summary>
    /// Non-null only while a quick search filter is active.
    /// </summary>
    public string FilterText
    {
      get { return myFilterText; }
    }

    [CanBeNull]
    public ITreeViewController Controller
    {
      get { return myController; }
      // Replacing the controller creates or removes the quick search box to match its
      // QuickSearchSupported flag.
      set
      {
        if (value == null)
          throw new ArgumentNullException("value");

        myController = value;

        if (myController.QuickSearchSupported && myQuickSearchBox == null)
          CreateQuickSearchBox();
        else if (!myController.QuickSearchSupported && myQuickSearchBox != null)
          RemoveQuickSearchBox();
      }
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), Browsable(false)]
    public new ViewStyleHashtable Styles
    {
      get { return base.Styles; }
    }

    [NotNull]
    IEnumerable<IDataRule> IDataRuleProvider.GetDataRules()
    {
      return myDataRules;
    }

    /// <summary>
    /// Popup context anchored to one row; the context object itself is created for the lifetime the
    /// popup supplies.
    /// </summary>
    public PopupWindowContextSource GetWindowContext(TreeModelViewNode viewNode)
    {
      return new PopupWindowContextSource(lifetime => new TreeModelViewWindowContext(lifetime, this, viewNode, myActionManager, myWindowsMessageHookManager, myThemedIconManager));
    }

    public PopupWindowContextSource GetWindowContext()
    {
      return new PopupWindowContextSource(lifetime => new TreeModelViewWindowContext(lifetime, this, myActionManager, myWindowsMessageHookManager, myThemedIconManager));
    }

    /// <summary>
    /// Returns a tooltip only for a cell hit. Over an image that has tooltip text, that text is
    /// shown; otherwise the renderer's full cell content is shown when the text is clipped by the
    /// view edges or is taller than the visible text area.
    /// </summary>
    ITooltipInfo ITooltipProvider.GetTooltip(Lifetime lifetime, Point point)
    {
      TreeListHitTest hitTest = ViewInfo.GetHitTest(point);
      if (hitTest.HitInfoType == HitInfoType.Cell)
      {
        // Check and get hit cell info
        TreeModelViewNode node = (TreeModelViewNode) hitTest.Node;
        if (node == null)
          return null;

        object cellData = node.GetCellValue((TreeModelViewColumn) hitTest.Column);
        // No renderer, because the cell value is null or its type is unregistered, means no
        // tooltip.
        ICellRenderer cellRenderer = cellData != null ? myCellRenderers[cellData.GetType()] : null;
        if (cellRenderer == null)
          return null;

        // Get cell content bounds
        Rectangle textBounds;
        RenderParams tooltipParams = GetRenderParams(node);
        // Tooltip measurement uses the row's render params, but with the tooltip background as the
        // color hint, or white when no scheme is set.
        tooltipParams.ExpectedBackgroundColorHint = ColorScheme != null ? ColorScheme.TooltipBackground : Color.White;
        tooltipParams.ExpectedBackgroundColorHintMode = ExpectedBackgroundColorHintMode.IsWindowLike;
        object payloadObject;
        // The renderer reports which part of the cell lies under the point and, through
        // textBounds, where the cell's text sits.
        using (IGraphicsContainer graphicsContainer = GraphicsContainer.FromControl(this))
          payloadObject = cellRenderer.HitTest(graphicsContainer.Graphics, point, CustomCellBounds(hitTest.CellInfo), cellData, tooltipParams, out textBounds);

        if (payloadObject == null)
          return null;

        // Image tooltip
        if (payloadObject is PresentableItemImage)
        {
          PresentableItemImage imageInfo = (PresentableItemImage)payloadObject;
          if (imageInfo.ToolTipText != null && imageInfo.ToolTipText.Length > 0)
            return new TooltipInfo(imageInfo.ToolTipText, textBounds);
        }

        // Check tooltip should be shown
        Rectangle toolTipRect;
        using (IGraphicsContainer graphicsContainer = GraphicsContainer.FromControl(this))
          toolTipRect = cellRenderer.GetToolTipRectangle(graphicsContainer.Graphics, CustomCellBounds(hitTest.CellInfo), cellData, tooltipParams);
        // The renderer's tooltip area must contain the pointer; outside it no tooltip is produced.
        if (!toolTipRect.Contains(point))
          return null;

        int windowLeft = 0;
        int windowRight = ClientWidth;
        // The custom tooltip is shown only when content is not fully visible: text past the left
        // edge or past the client width, or a tooltip area taller than the text bounds.
        if (textBounds.Left < windowLeft || textBounds.Right > windowRight || toolTipRect.Height > textBounds.Height)
        {
          // Expand default rect to client area
          if (textBounds.Right < windowRight)
            textBounds.Width += windowRight - textBounds.Right;

          // Create tooltip window and providers
          IWindowlessControl toolTipPainter = cellRenderer.GetToolTipPainter(cellData, tooltipParams);
          TooltipInfo tooltipInfo = new TooltipInfo(toolTipPainter, toolTipRect);

          // The tooltip manager's content margin is negated, so the anchor rectangle is
          // transformed by the opposite of the margin the manager adds around content; without a
          // manager the offset is zero.
          System.Windows.Vector margin = myTooltipManager == null ? new System.Windows.Vector() : ((System.Windows.Vector)myTooltipManager.ContentMargin.ToAvalonSize(DpiResolution.NotSure));
          margin.Negate();
          IAnchoringRect anchor = new TreeModelViewAnchoringRect(lifetime, this, node, (TreeModelViewColumn) hitTest.Column, myThemedIconManager)
            .ClientToScreen(lifetime, myWindowsMessageHookManager)
            .Transform(lifetime, margin);
          // The layouter tries the two listed anchorings in order: near/near inside the anchor
          // first, then far/near.
          tooltipInfo.Layouter = new DockingLayouter(lifetime, anchor, new[] { new Anchoring2D(Anchoring.NearInside, Anchoring.NearInside), new Anchoring2D(Anchoring.FarInside, Anchoring.NearInside) }, 0, true);

          return tooltipInfo;
        }
      }

      return null;
    }

    /// <summary>
    /// The obsolete lifetime is terminated on every call; unsubscribing from the color scheme and
    /// model and disposing the timers happen only on explicit disposal.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      myDisposables.Terminate();
      base.Dispose(disposing);

      if (disposing)
      {
        if (myColorScheme != null)
          myColorScheme.Changed -= OnColorSchemeChanged;

        if (myModel != null)
        {
          myModel.Updating -= HandleModelUpdating;
          myModel.Updated -= HandleModelUpdated;
        }

        if (myAnimationTimer != null)
          myAnimationTimer.Dispose();

        if (myQuickSearchTimer != null)
          myQuickSearchTimer.Dispose();
      }
    }

    /// <summary>
    /// Builds the view when the handle is first created, but not on handle recreation or in the
    /// designer. State is saved if a view already exists, and the rebuild is skipped while the
    /// model is mid-update, leaving it to the model's Updated event.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e)
    {
      try
      {
        if (!RecreatingHandle && !DesignMode && Model != null)
        {
          ExecuteWithGuard("OnHandleCreated", () =>
                                                {
            HandleModelUpdating(this, EventArgs.Empty);
            if (!Model.InUpdate)
              HandleModelUpdated(this, EventArgs.Empty);
                                                });
        }
      }
      catch (Exception ex)
      {
        // Failures are logged so that base.OnHandleCreated still runs.
        Logger.LogException("Exception while build roots", ex);
      }

      base.OnHandleCreated(e);
    }

    public event TreeViewNavigateEventHandler Navigate;

    #region Component Designer generated code

    /// <summary>
    /// Configures the TreeList as a read-only tree with no headers, grid lines or indicator, whose
    /// multi-select, root buttons, drag support and quick search follow the controller. Dropping is
    /// enabled only on an STA thread, which OLE drag-and-drop requires. Initialize runs inside the
    /// BeginInit/EndInit pair, so subclass setup happens before initialization ends.
    /// </summary>
    private void InitializeComponent()
    {
      BeginInit();

      BackColor = SystemColors.Window;
      ForeColor = SystemColors.WindowText;

      if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
        AllowDrop = myController.DragDropSupported;
      
      ApplyDefaultApperiance();

      // view properties
      OptionsSelection.EnableAppearanceFocusedCell = false;
      OptionsSelection.EnableAppearanceFocusedRow = true;
      OptionsSelection.MultiSelect = myController.SupportMultiSelection;
      OptionsSelection.UseIndicatorForSelection = false;

      OptionsBehavior.Editable = false;
      OptionsBehavior.MoveOnEdit = true;
      OptionsBehavior.ExpandNodeOnDrag = true;
      OptionsBehavior.ShowToolTips = false; // we provide customly drawing tooltips
      OptionsBehavior.ResizeNodes = true;
      OptionsBehavior.AutoSelectAllInEditor = true;
      OptionsBehavior.AutoChangeParent = true;
      OptionsBehavior.CloseEditorOnLostFocus = true;
      OptionsBehavior.SmartMouseHover = true;
      OptionsBehavior.AutoNodeHeight = false;
      OptionsBehavior.DragNodes = false;
      OptionsBehavior.AllowExpandOnDblClick = false;
      OptionsBehavior.KeepSelectedOnClick = false;

      OptionsView.AutoWidth = true;
      OptionsView.ShowButtons = true;
      OptionsView.ShowColumns = false;
      OptionsView.ShowIndicator = false;
      OptionsView.ShowIndentAsRowStyle = false;
      OptionsView.ShowHorzLines = false;
      OptionsView.ShowVertLines = false;
      OptionsView.ShowRoot = myController.RootNodesCollapsable;
      OptionsView.ShowFocusedFrame = false;
      OptionsView.EnableAppearanceEvenRow = false;
      OptionsView.EnableAppearanceOddRow = false;

      LookAndFeel.UseWindowsXPTheme = true;

      if (myController.QuickSearchSupported)
        CreateQuickSearchBox();

      Initialize();

      EndInit();
    }

    /// <summary>
    /// Copies the scheme's colors into the TreeList appearances: selected and focused rows share
    /// the active selection colors, and HideSelectionRow gets the inactive ones. With no scheme,
    /// the system colors are restored.
    /// </summary>
    private void ApplyColorScheme()
    {
      if (myColorScheme == null)
      {
        ApplyDefaultApperiance();
        return;
      }

      // empty area
      Appearance.Empty.BackColor = myColorScheme.Background;
      Appearance.Empty.Options.UseBackColor = true;

      // normal row
      Appearance.Row.BackColor = myColorScheme.Background;
      Appearance.Row.ForeColor = myColorScheme.Foreground;
      Appearance.Row.Options.UseBackColor = true;
      Appearance.Row.Options.UseForeColor = true;

      // selected row (not focused)
      Appearance.HideSelectionRow.BackColor = myColorScheme.SelectedInactiveItemBackground;
      Appearance.HideSelectionRow.ForeColor = myColorScheme.SelectedInactiveItemForeground;
      Appearance.HideSelectionRow.Options.UseBackColor = true;
      Appearance.HideSelectionRow.Options.UseForeColor = true;

      // selected row
      Appearance.SelectedRow.BackColor = myColorScheme.SelectedActiveItemBackground;
      Appearance.SelectedRow.ForeColor = myColorScheme.SelectedActiveItemForeground;
      Appearance.SelectedRow.Options.UseBackColor = true;
      Appearance.SelectedRow.Options.UseForeColor = true;

      // focused row
      Appearance.FocusedRow.BackColor = myColorScheme.SelectedActiveItemBackground;
      Appearance.FocusedRow.ForeColor = myColorScheme.SelectedActiveItemForeground;
      Appearance.FocusedRow.Options.UseBackColor = true;
      Appearance.FocusedRow.Options.UseForeColor = true;
    }

    /// <summary>
    /// System-color counterpart of ApplyColorScheme, also used during initialization.
    /// </summary>
    private void ApplyDefaultApperiance()
    {
      // empty area
      Appearance.Empty.BackColor = SystemColors.Window;
      Appearance.Empty.Options.UseBackColor = true;

      // normal row
      Appearance.Row.BackColor = SystemColors.Window;
      Appearance.Row.ForeColor = SystemColors.WindowText;
      Appearance.Row.Options.UseBackColor = true;
      Appearance.Row.Options.UseForeColor = true;

      // selected row (not focused)
      Appearance.HideSelectionRow.BackColor = SystemColors.Control;
      Appearance.HideSelectionRow.ForeColor = SystemColors.ControlText;
      Appearance.HideSelectionRow.Options.UseBackColor = true;
      Appearance.HideSelectionRow.Options.UseForeColor = true;

      // selected row
      Appearance.SelectedRow.BackColor = SystemColors.Highlight;
      Appearance.SelectedRow.ForeColor = SystemColors.HighlightText;
      Appearance.SelectedRow.Options.UseBackColor = true;
      Appearance.SelectedRow.Options.UseForeColor = true;

      // focused row
      Appearance.FocusedRow.BackColor = SystemColors.Highlight;
      Appearance.FocusedRow.ForeColor = SystemColors.HighlightText;
      Appearance.FocusedRow.Options.UseBackColor = true;
      Appearance.FocusedRow.Options.UseForeColor = true;
    }

    #endregion

    /// <summary>
    /// Hook for subclasses, called from InitializeComponent before EndInit.
    /// </summary>
    protected virtual void Initialize()
    {}

    /// <summary>
    /// Raised when the outermost update batch begins, after layout and painting are suspended.
    /// </summary>
    public event EventHandler<EventArgs> UpdateStarted;

    protected virtual void OnUpdateStarted(EventArgs e)
    {
      var handler = UpdateStarted;
      if (handler != null) handler(this, e);
    }

    /// <summary>
    /// Raised when the outermost batch ends, before unbound loading and painting resume.
    /// </summary>
    public event EventHandler<EventArgs> UpdateFinished;

    protected virtual void OnUpdateFinished(EventArgs e)
    {
      var handler = UpdateFinished;
      if (handler != null) handler(this, e);
    }

    public bool Updating
    {
      get { return myUpdateCount > 0; }
    }

    /// <summary>
    /// Opens a batch; nested calls only raise the count. For example, three nested StartUpdate
    /// calls suspend once, and only the third StopUpdate resumes. Every call must be paired with
    /// StopUpdate, which is why callers use try/finally.
    /// </summary>
    private void StartUpdate()
    {
      if (++myUpdateCount > 1)
        return;

      ((Control) this).SuspendLayout();

      BeginUpdate();
      BeginUnboundLoad();
      OnUpdateStarted(EventArgs.Empty);
    }

    /// <summary>
    /// Closes a batch; only when the count returns to zero is UpdateFinished raised and unbound
    /// loading, painting and layout resumed, in the reverse order of StartUpdate.
    /// </summary>
    private void StopUpdate()
    {
      if (--myUpdateCount > 0)
        return;

      OnUpdateFinished(EventArgs.Empty);
      EndUnboundLoad();
      EndUpdate();

      ((Control) this).ResumeLayout();
    }

    protected virtual void OnModelUpdating(object sender, EventArgs e)
    {
      var handler = ModelUpdating;
      if (handler != null) handler(sender, e);
    }

    protected virtual void OnModelUpdated(object sender, EventArgs e)
    {
      var handler = ModelUpdated;
      if (handler != null) handler(sender, e);
    }

    /// <summary>
    /// Saves the current view state, once a view exists, so the rebuild after the update can
    /// restore it, and then forwards the notification to ModelUpdating subscribers.
    /// </summary>
    protected virtual void HandleModelUpdating(object sender, EventArgs e)
    {
      if (myViewBuilt)
        SaveState();

      OnModelUpdating(sender, e);
    }

    /// <summary>
    /// Every model update rebuilds all rows from the roots rather than merging the changes into the
    /// existing rows.
    /// </summary>
    protected virtual void HandleModelUpdated(object sender, EventArgs e)
    {
      RebuildView(sender, e);
    }

    /// <summary>
    /// Rebuilds the roots, then restores the state saved before the update or, when none was saved
    /// as on the first build, selects the controller's default nodes. The whole rebuild is one
    /// batch, so listeners see a single UpdateStarted/UpdateFinished pair even though BuildRoots
    /// opens its own.
    /// </summary>
    private void RebuildView(object sender, EventArgs e)
    {
      StartUpdate();
      try
      {
        BuildRoots();
        if (mySavedState == null)
          SelectDefaultNodes();
        else
          RestoreState();

        // From now on, model updates save and restore view state.
        myViewBuilt = true;

        OnModelUpdated(sender, e);
      }
      finally
      {
        StopUpdate();
      }
    }

    public event EventHandler<EventArgs> ModelUpdated;
    public event EventHandler<EventArgs> ModelUpdating;

    /// <summary>
    /// While a batch is open, cell values are written straight into the data store instead of going
    /// through the base implementation.
    /// </summary>
    protected override void OnSetValue(TreeListNode node, object columnID, object val)
    {
      if (Updating)
        Data.SetValue(node.Id, columnID, val, false);
      else
        base.OnSetValue(node, columnID, val);
    }

    /// <summary>
    /// Discards every existing row and recreates only the root rows; deeper rows appear later
    /// through RaiseBeforeExpand or EnsureModelToView.
    /// </summary>
    private void BuildRoots()
    {
      StartUpdate();
      try
      {
        // Sweeping before Nodes.Clear releases the map entries, animations and highlighters of
        // every old row, collapsed descendants included.
        SweepNodesRecursive(Nodes);
        Selection.Clear();
        Nodes.Clear();

        // Column widths are reset before any row is created, so CalculateColumnsWidths can grow
        // them from a known baseline.
        SetupColumnWidth();

        if (myModel != null)
        {
          // The visibility table must exist before CreateNode, because UpdateNodeExpansionSign
          // reads an entry for each child of every new row.
          BuildModelNodesVisibility();

          IList<TreeModelNode> roots = myModel.Roots;
          foreach (TreeModelNode node in roots)
            CreateNode(node, null);
        }

        // Auto expand single child
        if (Nodes.Count == 1 && myController.AutoExpandSingleChild)
          if (Nodes[0].HasChildren)
            Nodes[0].Expanded = true;
      }
      finally
      {
        StopUpdate();
      }
    }

    /// <summary>
    /// Resets every column to a 300-pixel width with no minimum; the fixed width keeps the list
    /// from auto-sizing columns during unbound loading, and CalculateColumnsWidths then raises
    /// widths as rows are measured.
    /// </summary>
    protected virtual void SetupColumnWidth()
    {
      foreach (TreeListColumn column in Columns)
      {
        column.MinWidth = 0;
        column.Width = 300; // Default width to prevent auto size after BeginUnboundLoad
      }
    }

    /// <summary>
    /// Recomputes the filter state of the whole model, and does nothing when the controller
    /// supports neither custom visibility nor quick search.
    /// </summary>
    private void BuildModelNodesVisibility()
    {
      if (myController.VisibilitySupported == false && myController.QuickSearchSupported == false)
        return;

      myModelNodeVisibilities.Clear();
      BuildModelNodesVisibility(myModel.RootsUnsorted);
    }

    /// <summary>
    /// Walks the unsorted children depth-first, records a TreeModelNodeVisibility for each node,
    /// and returns how many nodes in the given set and beneath it pass the filter. For example, a
    /// visible A beside a hidden B whose only child C is visible gives B.VisibleDescendants = 1 and
    /// a return value of (0 + 1) + (1 + 0) = 2.
    /// </summary>
    private int BuildModelNodesVisibility([NotNull] IEnumerable<TreeModelNode> nodes)
    {
      int visibleDescendants = 0;
      foreach (TreeModelNode node in nodes)
      {
        TreeModelNodeVisibility modelNodeVisibility = new TreeModelNodeVisibility(IsModelNodeVisible(node));
        if (node.HasChildren)
          modelNodeVisibility.VisibleDescendants = BuildModelNodesVisibility(node.ChildrenUnsorted);

        // Each node contributes itself if it passes, plus every passing node beneath it, whatever
        // its own state.
        visibleDescendants += modelNodeVisibility.VisibleDescendants + (modelNodeVisibility.Visible ? 1 : 0);
        myModelNodeVisibilities[node] = modelNodeVisibility;
      }

      return visibleDescendants;
    }

    /// <summary>
    /// A node passes when the controller's custom visibility allows it, if that is supported, and,
    /// while a filter text is set, the quick search matches it; descendants are not considered
    /// here.
    /// </summary>
    [Pure]
    protected virtual bool IsModelNodeVisible([NotNull] TreeModelNode modelNode)
    {
      // custom visibility
      if (myController.VisibilitySupported && !myController.VisibilityState(modelNode))
        return false;

      // quick search
      if (myFilterText != null && myController.QuickSearchSupported)
        if (!myController.QuickSearchMatches(modelNode, myFilterText))
          return false;

      return true;
    }

    /// <summary>
    /// Creates the direct child rows of a node if it has none yet.
    /// </summary>
    public void EnsureChildren([NotNull] TreeModelViewNode viewNode)
    {
      BuildNodeChildren(viewNode);
    }

    /// <summary>
    /// Builds rows for the whole subtree below a node by recursing into every child row, so a deep
    /// model creates all of its rows at once.
    /// </summary>
    public void EnsureDescendants([NotNull] TreeModelViewNode viewNode)
    {
      BuildNodeChildren(viewNode);
      foreach (TreeModelViewNode node in viewNode.Nodes)
        EnsureDescendants(node);
    }

    /// <summary>
    /// Existing child rows are kept as they are; otherwise rows are created for the model node's
    /// Children, and if none result, HasChildren is cleared so the expand button disappears.
    /// </summary>
    private void BuildNodeChildren([NotNull] TreeModelViewNode viewNode)
    {
      if (viewNode.Nodes.Count > 0)
        return;

      StartUpdate();
      try
      {
        TreeModelNode modelNode;
        // A row without a model mapping, for example one already swept, gets no children.
        if (myViewModelMap.TryGetRightByLeft(viewNode, out modelNode))
        {
          foreach (TreeModelNode child in modelNode.Children)
            CreateNode(child, viewNode);
        }

        if (viewNode.Nodes.Count == 0)
          viewNode.HasChildren = false;
      }
      finally
      {
        StopUpdate();
      }
    }

    /// <summary>
    /// Gives a model node a row by first building its container's chain and then the container's
    /// children; the recursion stops at the first node that already has a row. A node with no
    /// container and no row is left unbuilt.
    /// </summary>
    private void BuildNodeChain([NotNull] TreeModelNode target)
    {
      if (myViewModelMap.ContainsRight(target))
        return;

      StartUpdate();
      try
      {
        TreeModelViewNode viewNode = null;
        TreeModelNode containerModelNode = myModel.GetNodeContainer(target);
        if (containerModelNode != null)
        {
          BuildNodeChain(containerModelNode);

          viewNode = ModelToView(containerModelNode);
        }

        if (viewNode == null)
          return;

        BuildNodeChildren(viewNode);
      }
      finally
      {
        StopUpdate();
      }
    }

    /// <summary>
    /// Selection notifications are suppressed during a batch, so rebuilding and restoring state do
    /// not raise one for every intermediate change.
    /// </summary>
    protected override void OnSelectionChanged()
    {
      if (Updating)
        return;

      base.OnSelectionChanged();
    }

    /// <summary>
    /// Focus change notifications are suppressed during a batch for the same reason as selection
    /// notifications.
    /// </summary>
    protected override void RaiseFocusedNodeChanged(TreeListNode oldNode, TreeListNode newNode)
    {
      if (Updating)
        return;

      base.RaiseFocusedNodeChanged(oldNode, newNode);
    }

    /// <summary>
    /// Appends a row under viewParent (null for a root), maps it, sets it collapsed with the right
    /// expansion sign, fills and presents it, and then widens the columns to fit it.
    /// </summary>
    private void CreateNode([NotNull] TreeModelNode modelNode, [CanBeNull] TreeListNode viewParent)
    {
      // A graphics object is held for the whole call so that measuring in GetCellWidth can use
      // ViewInfo.GInfo.Graphics; ReleaseGraphics in finally balances it.
      ViewInfo.GInfo.AddGraphics(null);
      try
      {
        TreeModelViewNode viewNode = (TreeModelViewNode) AppendNode(null, viewParent);
        myViewModelMap.SetMapping(viewNode, modelNode, false);

        viewNode.Expanded = false;
        UpdateNodeExpansionSign(viewNode, modelNode);

        InitializeNode(viewNode, modelNode);
        // Calculate autowidth columns to prevent auto size after BeginUnboundLoad
        CalculateColumnsWidths(viewNode);
      }
      finally
      {
        ViewInfo.GInfo.ReleaseGraphics();
      }
    }

    /// <summary>
    /// Raises each column's minimum and width to fit this row's cell; columns whose cell cannot be
    /// measured (-1) are left as they are. Every column but the last visible one gets 5 extra
    /// pixels, so a cell measuring 120 sets MinWidth to at least 125.
    /// </summary>
    protected void CalculateColumnsWidths([NotNull] TreeModelViewNode viewNode)
    {
      foreach (TreeModelViewColumn column in Columns)
      {
        int cellWidth = GetCellWidth(viewNode, column);
        if (cellWidth != -1)
        {
          if (column.VisibleIndex < (VisibleColumnCount - 1))
            cellWidth += 5;
          column.MinWidth = Math.Max(column.MinWidth, cellWidth);
          column.Width = Math.Max(column.Width, column.MinWidth);
        }
      }
    }

    /// <summary>
    /// When filtering is possible, the expand button shows only if at least one child passes the
    /// filter or has a passing descendant; otherwise it mirrors the model's HasChildren. The
    /// filtered branch relies on the visibility table holding an entry for every child.
    /// </summary>
    private void UpdateNodeExpansionSign([NotNull] TreeModelViewNode viewNode, [NotNull] TreeModelNode modelNode)
    {
      bool hasChildren = modelNode.HasChildren;
      if (hasChildren && (myController.VisibilitySupported || myController.QuickSearchSupported))
        viewNode.HasChildren = modelNode.ChildrenUnsorted.Any(node =>
        {
          TreeModelNodeVisibility nodeVisibility = myModelNodeVisibilities[node];
          return nodeVisibility.Visible || nodeVisibility.VisibleDescendants > 0;
        });
      else
        viewNode.HasChildren = hasChildren;

    }

    /// <summary>
    /// Post-order: descendants are swept before their parent.
    /// </summary>
    private void SweepNodesRecursive(TreeListNodes nodes)
    {
      foreach (TreeModelViewNode node in nodes)
      {
        if (node.Nodes.Count > 0) SweepNodesRecursive(node.Nodes);
        SweepDeadNode(node);
      }
    }

    /// <summary>
    /// Releases everything tied to a row about to be removed: its cell values, its model mapping,
    /// its animation registration and its highlighters. Overrides need to call the base so that
    /// ModelToView stops returning the row.
    /// </summary>
    protected virtual void SweepDeadNode([NotNull] TreeModelViewNode viewNode)
    {
      foreach (TreeModelViewColumn column in Columns)
        viewNode.SetValue(column, null);

      viewNode.Invalidate();
      myViewModelMap.RemoveLeft(viewNode);
      myAnimations.Remove(viewNode);

      var nodeHighlighters = myHighlighters[viewNode];
      foreach (var highlighter in nodeHighlighters)
        ((TreeModelViewHighlighter) highlighter).Invalidate();
      myHighlighters.RemoveKey(viewNode);
    }

    /// <summary>
    /// Root rows become AlwaysExpanded when root buttons are hidden, and RaiseBeforeCollapse then
    /// refuses to collapse them. A new row is expanded if it is AlwaysExpanded or, only when no
    /// saved state is pending, if the controller asks for initial expansion; with saved state,
    /// RestoreState decides.
    /// </summary>
    private void InitializeNode([NotNull] TreeModelViewNode viewNode, [NotNull] TreeModelNode modelNode)
    {
      if (viewNode.ParentNode == null && !OptionsView.ShowRoot)
        viewNode.AlwaysExpanded = true;

      InitializeCells(viewNode, modelNode);
      UpdateNodePresentation(viewNode, modelNode);

      // Expand node if it is necessary
      if (viewNode.AlwaysExpanded || (mySavedState == null && myController.ExpandNodeInitially(modelNode)))
        viewNode.Expanded = true;
    }

    /// <summary>
    /// Scans the row's cells for a renderer image that is an AnimatedIconId and keeps myAnimations
    /// and the shared 100 ms timer in step: the timer starts with the first animated row and is
    /// disposed when the last one stops animating.
    /// </summary>
    private void UpdateNodeAnimation(TreeModelViewNode viewNode)
    {
      bool hasAnimations = false;
      foreach (TreeModelViewColumn column in Columns)
      {
        if (hasAnimations) break;

        object cellData = viewNode.GetCellValue(column);
        if (cellData == null)
          continue;

        ICellRenderer cellRenderer = myCellRenderers[cellData.GetType()];
        if (cellRenderer != null)
          hasAnimations = cellRenderer.GetImages(cellData).Any(image => image is AnimatedIconId);
      }

      bool isAnimated = myAnimations.Contains(viewNode);

      // check no more animations
      if (isAnimated && !hasAnimations)
      {
        myAnimations.Remove(viewNode);
        if (myAnimations.Count == 0)
        {
          myAnimationTimer.Stop();
          myAnimationTimer.Dispose();
          myAnimationTimer = null;
        }
      }
        // check has more animations
      else if (hasAnimations)
      {
        myAnimations.Add(viewNode);
        if (myAnimationTimer == null)
        {
          myAnimationTimer = new Timer {Interval = 100};
          myAnimationTimer.Tick += AnimateImages;
          myAnimationTimer.Start();
        }
      }
    }

    /// <summary>
    /// Each tick repaints every animated row; exceptions are logged so they do not escape the timer
    /// callback.
    /// </summary>
    private void AnimateImages(object sender, EventArgs e)
    {
      try
      {
        foreach (TreeModelViewNode node in myAnimations)
          InvalidateNode(node);
      }
      catch (Exception ex)
      {
        Logger.LogException(ex);
      }
    }

    /// <summary>
    /// Model nodes without a built row are skipped.
    /// </summary>
    protected void UpdateNodePresentation([NotNull] TreeModelNode modelNode)
    {
      TreeModelViewNode viewNode = ModelToView(modelNode);
      if (viewNode == null)
        return;
      UpdateNodePresentation(viewNode, modelNode);
    }

    /// <summary>
    /// Refreshes, in one batch, every row showing a model node that carries the given data value;
    /// nodes without rows are skipped.
    /// </summary>
    protected void UpdateNodePresentation([NotNull] object dataValue)
    {
      if (myModel == null)
        return;
      StartUpdate();
      try
      {
        foreach (TreeModelNode node in myModel.GetNodes(dataValue))
        {
          TreeModelViewNode viewNode = ModelToView(node);
          if (viewNode == null)
            continue;
          UpdateNodePresentation(viewNode, node);
        }
      }
      finally
      {
        StopUpdate();
      }
    }

    protected void UpdateNodePresentation([NotNull] TreeModelViewNode viewNode)
    {
      UpdateNodePresentation(viewNode, viewNode.ToModel());
    }

    /// <summary>
    /// Order matters: the expansion sign and visibility come first, the cells are then rebuilt with
    /// the current expanded/focused/selected state, animation is derived from the new cell values,
    /// and finally the row is repainted and any cached presentation on the data value is reset.
    /// </summary>
    protected void UpdateNodePresentation([NotNull] TreeModelViewNode viewNode, [NotNull] TreeModelNode modelNode)
    {
      StartUpdate();
      try
      {
        UpdateNodeExpansionSign(viewNode, modelNode);
        UpdateNodeVisibility(viewNode, modelNode);
        UpdateNodeCells(viewNode, modelNode, GetPresentationState(viewNode));
        UpdateNodeAnimation(viewNode);
        InvalidateNode(viewNode);

        // Invalidate payload cache if necessary
        ICachedPresentation cachedPresentation = modelNode.DataValue as ICachedPresentation;
        if (cachedPresentation != null)
          cachedPresentation.ResetCache();
      }
      finally
      {
        StopUpdate();
      }
    }

    protected abstract void UpdateNodeCells([NotNull] TreeModelViewNode viewNode, [NotNull] TreeModelNode modelNode, PresentationState state);

    /// <summary>
    /// When a node's filter result changes, every ancestor's VisibleDescendants moves by one and
    /// each built ancestor row is shown or hidden to match; the node's own row then shows if it
    /// passes or has a passing descendant. For example, if a grandchild starts matching under two
    /// hidden ancestors whose counts were zero, both counts become 1 and both rows reappear.
    /// </summary>
    private void UpdateNodeVisibility([NotNull] TreeModelViewNode viewNode, [NotNull] TreeModelNode modelNode)
    {
      if (myController.VisibilitySupported == false && myController.QuickSearchSupported == false)
        return;

      TreeModelNodeVisibility modelNodeVisibility = myModelNodeVisibilities[modelNode];
      bool nodeCurrentVisibility = IsModelNodeVisible(modelNode);
      if (nodeCurrentVisibility != modelNodeVisibility.Visible)
      {
        for (TreeModelNode ancestorModelNode = Model.GetNodeContainer(modelNode); ancestorModelNode != null; ancestorModelNode = Model.GetNodeContainer(ancestorModelNode))
        {
          TreeModelNodeVisibility ancestorNodeVisibility = myModelNodeVisibilities[ancestorModelNode];
          if (nodeCurrentVisibility)
            ancestorNodeVisibility.VisibleDescendants++;
          else
            ancestorNodeVisibility.VisibleDescendants--;
          TreeModelViewNode ancestorViewNode = ModelToView(ancestorModelNode);
          if (ancestorViewNode != null)
            ancestorViewNode.Visible = ancestorNodeVisibility.Visible || (ancestorNodeVisibility.VisibleDescendants > 0);
        }
        
        modelNodeVisibility.Visible = nodeCurrentVisibility;
      }

      viewNode.Visible = modelNodeVisibility.Visible || (modelNodeVisibility.VisibleDescendants > 0);
    }

    /// <summary>
    /// Snapshot of the row's expanded, focused and selected flags, passed to UpdateNodeCells.
    /// </summary>
    [NotNull, Pure]
    public virtual PresentationState GetPresentationState(TreeModelViewNode viewNode)
    {
      return new PresentationState
               {
                 Expanded = viewNode.Expanded,
                 Focused = viewNode.Focused,
                 Selected = viewNode.Selected
               };
    }

    /// <summary>
    /// Recomputes the visibility table from scratch and refreshes every built row; the keys are
    /// copied first, so the loop does not enumerate the map while rows are updated.
    /// </summary>
    public void UpdateAllNodesPresentation()
    {
      StartUpdate();
      try
      {
        BuildModelNodesVisibility();
        foreach (TreeModelViewNode viewNode in new List<TreeModelViewNode>(myViewModelMap.LeftKeys))
          UpdateNodePresentation(viewNode);
      }
      finally
      {
        StopUpdate();
      }
    }

    /// <summary>
    /// The sequence is copied before iterating, so a lazy sequence is evaluated once before any row
    /// changes.
    /// </summary>
    public void UpdateNodesPresentation(IEnumerable<TreeModelNode> nodes)
    {
      StartUpdate();
      try
      {
        foreach (TreeModelNode node in new List<TreeModelNode>(nodes))
          UpdateNodePresentation(node);
      }
      finally
      {
        StopUpdate();
      }
    }

    protected override TreeListHandler CreateHandler()
    {
      return new TreeModelViewHandler(this);
    }

    /// <summary>
    /// Factory for the state object used by SaveState; subclasses override it to save extra state.
    /// </summary>
    [NotNull]
    public virtual TreeModelViewState CreateViewState()
    {
      return new TreeModelViewState(this);
    }

    /// <summary>
    /// A saved state that is still pending means the previous rebuild never reached RestoreState;
    /// this is logged, and the old state is replaced by a fresh snapshot.
    /// </summary>
    protected virtual void SaveState()
    {
      if (mySavedState != null && PlatformObsoleteStatics.HasInstance)
      {
        // That is devenv protection
        // That indicates unhandled exception that stops rebuilding of the view
        ProductConfigurations productConfigurations = PlatformObsoleteStatics.Instance.GetComponent<ProductConfigurations>();
        if (productConfigurations.IsInternalMode())
          Logger.LogError("TreeModelView.SaveState was called without restoring previous state. It is often an indication of unhandled exception in Model.Update process.");
        else
          Logger.LogMessage("TreeModelView.SaveState was called without restoring previous state");
      }
      mySavedState = CreateViewState();
      mySavedState.Save();
    }

    /// <summary>
    /// Restores and then clears the snapshot, so the next update starts clean.
    /// </summary>
    protected virtual void RestoreState()
    {
      if (mySavedState != null)
        mySavedState.Restore();
      mySavedState = null;
    }

    /// <summary>
    /// Returns the row under a client point, or null over empty space.
    /// </summary>
    public TreeModelViewNode PointToNode(Point point)
    {
      TreeListHitTest hitTest = ViewInfo.GetHitTest(point);
      return (TreeModelViewNode) hitTest.Node;
    }

    /// <summary>
    /// Resets the shared params to the control's font and foreground with no override or effect,
    /// then lets each highlighter of the row modify them in the order they were added, so later
    /// highlighters can overwrite values set by earlier ones.
    /// </summary>
    [NotNull]
    protected virtual RenderParams GetRenderParams(TreeModelViewNode viewNode)
    {
      myParams.Font = Font;
      myParams.FontStyle = FontStyle.Regular;
      myParams.NeutralForegroundColor = ForeColor;
      myParams.OverrideForegroundColor = Color.Empty;
      myParams.Effect = TextStyle.EffectStyle.NoEffect;
      myParams.EffectColor = Color.Empty;

      var nodeHighlighters = myHighlighters[viewNode];
      // update params after all highlighters
      foreach (var highlighter in nodeHighlighters)
        ((TreeModelViewHighlighter) highlighter).UpdateParams(myParams);

      return myParams;
    }

    protected override TreeListColumnCollection CreateColumns()
    {
      return new TreeModelViewColumnCollection(this);
    }

    protected override DevExpress.XtraTreeList.Nodes.TreeListNode CreateNode(int nodeID, TreeListNodes owner)
    {
      return new TreeModelViewNode(nodeID, owner);
    }

    /// <summary>
    /// Measures a cell with the row's custom presenter or with the renderer for its value, then
    /// adds the state image width and the indentation: level times TreeLevelWidth, plus one more
    /// level when root buttons show. For example, a 100-pixel cell at level 2 with a 16-pixel state
    /// image and a TreeLevelWidth of 18 gives 100 + 17 + 36 + 18 = 171. Returns -1 when no renderer
    /// applies.
    /// </summary>
    protected virtual int GetCellWidth(TreeModelViewNode viewNode, TreeModelViewColumn column)
    {
      using (IGraphicsContainer graphicsContainer = GraphicsContainer.FromGraphicsOrControl(ViewInfo.GInfo.Graphics, this))
      {
        // calculate cell width for specified column
        object cellData = viewNode.GetCellValue(column);
        TreeModelNode modelNode = viewNode.ToModel();

        // Is handled by custom presenter?
        ICustomModelNodePresenter customModelNodePresenter = myCustomPresenters[modelNode.DataValue.GetType()];
        RenderParams measureParams = GetRenderParams(viewNode);
        int measuredWidth;
        if (customModelNodePresenter != null)
        {
          Size size = customModelNodePresenter.Measure(graphicsContainer.Graphics, modelNode, viewNode, measureParams);
          measuredWidth = size.Width;
        }
        else
        {
          ICellRenderer cellRenderer = cellData != null ? myCellRenderers[cellData.GetType()] : null;
          if (cellRenderer == null)
            return -1;

          measuredWidth = cellRenderer.Measure(graphicsContainer.Graphics, cellData, measureParams).Width;
        }

        // state images
        measuredWidth += GetStateImageWidth(viewNode);

        // offset by viewNode level and tree level width
        measuredWidth += viewNode.Level*TreeLevelWidth;
        if (OptionsView.ShowRoot)
          measuredWidth += TreeLevelWidth;

        return measuredWidth;
      }
    }

    [Pure]
    protected virtual int GetStateImageWidth(TreeModelViewNode node)
    {
      // One pixel is added to the state image width; the result is zero without a state image
      // list.
      return StateImageList == null ? 0 : StateImageList.ImageSize.Width + 1;
    }

    /// <summary>
    /// A positive width turns the indicator column on; zero or less hides it.
    /// </summary>
    protected int IndicatorMargin
    {
      get { return IndicatorWidth; }
      set
      {
        bool isShownIndicator = value > 0;

        OptionsView.ShowIndicator = isShownIndicator;
        IndicatorWidth = value;
      }
    }

    public bool ShowRootLines
    {
      get { return OptionsView.ShowRoot; }
      set { OptionsView.ShowRoot = value; }
    }

    public TreeModelViewNode FirstNode
    {
      get { return (TreeModelViewNode) Nodes.FirstNode; }
    }

    /// <summary>
    /// Row height is the custom presenter's height, or else the tallest renderer measurement among
    /// the row's cells, raised to MinimumRowHeight, plus GapBetweenRows. For example, cells of 16
    /// and 18 pixels with a minimum of 20 give 20 + 2 = 22.
    /// </summary>
    protected internal virtual int CalculateNodeHeight([NotNull] Graphics g, [NotNull]TreeModelViewNode viewNode)
    {
      if (viewNode == null) throw new ArgumentNullException("viewNode");

      using (IGraphicsContainer graphicsContainer = GraphicsContainer.FromGraphicsOrControl(g, this))
      {
        TreeModelNode modelNode = viewNode.ToModel();

        // Is handled by custom presenter?
        ICustomModelNodePresenter customModelNodePresenter = myCustomPresenters[modelNode.DataValue.GetType()];
        RenderParams measureParams = GetRenderParams(viewNode);
        int maxCellHeight;
        if (customModelNodePresenter != null)
        {
          Size size = customModelNodePresenter.Measure(graphicsContainer.Graphics, modelNode, viewNode, measureParams);
          maxCellHeight = size.Height;
        }
        else
        {
          // get maximum cell height
          maxCellHeight = 0;
          foreach (TreeModelViewColumn column in Columns)
          {
            object cellData = viewNode.GetCellValue(column);
            ICellRenderer cellRenderer = cellData != null ? myCellRenderers[cellData.GetType()] : null;
            if (cellRenderer == null)
              continue;

            int measureHeight = cellRenderer.Measure(graphicsContainer.Graphics, cellData, measureParams).Height;
            maxCellHeight = Math.Max(maxCellHeight, measureHeight);
          }
        }

        // determine row height
        return Math.Max(maxCellHeight, myMinimumRowHeight) + GapBetweenRows;
      }
    }

    /// <summary>
    /// Replaces the TreeList's own row height with CalculateNodeHeight, measured with the view's
    /// current graphics.
    /// </summary>
    protected override void RaiseCalcNodeHeight(TreeListNode node, ref int nodeHeight)
    {
      nodeHeight = CalculateNodeHeight(ViewInfo.GInfo.Graphics, (TreeModelViewNode)node);
    }

    /// <summary>
    /// AlwaysExpanded rows refuse to collapse; exceptions are logged and swallowed, leaving
    /// canCollapse as it was.
    /// </summary>
    protected override void RaiseBeforeCollapse(TreeListNode node, ref bool canCollapse)
    {
      try
      {
        TreeModelViewNode viewNode = (TreeModelViewNode)node;

        if (viewNode.AlwaysExpanded)
        {
          canCollapse = false;
          return;
        }

        base.RaiseBeforeCollapse(node, ref canCollapse);
      }
      catch (Exception ex)
      {
        JetBrains.Util.Logger.LogException(ex);
      }
    }

    /// <summary>
    /// Child rows are built on demand just before expansion; if the model gives none, expansion is
    /// cancelled, and BuildNodeChildren has already cleared HasChildren.
    /// </summary>
    protected override void RaiseBeforeExpand(TreeListNode node, ref bool canExpand)
    {
      try
      {
        base.RaiseBeforeExpand(node, ref canExpand);

        TreeModelViewNode viewNode = (TreeModelViewNode)node;
        EnsureChildren(viewNode);
 
        if (viewNode.Nodes.Count == 0)
          canExpand = false;
      }
      catch (Exception ex)
      {
        JetBrains.Util.Logger.LogException(ex);
      }
    }

    /// <summary>
    /// Wrapping the base ExpandAll in a batch lets the child rows created by each expansion appear
    /// without intermediate repaints.
    /// </summary>
    public override void ExpandAll()
    {
      StartUpdate();
      try
      {
        base.ExpandAll();
      }
      finally
      {
        StopUpdate();
      }
    }

    /// <summary>
    /// After expansion, a lone child that has children of its own is expanded too; because that
    /// re-enters this method, a chain of single children opens all the way down. The row is then
    /// re-presented under the guard, since UpdateNodeCells receives the expanded state.
    /// </summary>
    protected override void RaiseAfterExpand(TreeListNode node)
    {
      try
      {
        base.RaiseAfterExpand(node);

        // auto expand single child
        if (myController.AutoExpandSingleChild == true)
          if (node.Nodes.Count == 1 && node.Nodes[0].HasChildren)
            node.Nodes[0].Expanded = true;

        TreeModelViewNode viewNode = (TreeModelViewNode) node;
        ExecuteWithGuard("RaiseAfterExpand", () =>
                                               {
          if (viewNode.Valid)
            UpdateNodePresentation(viewNode);
                                               });
      }
      catch (Exception ex)
      {
        JetBrains.Util.Logger.LogException(ex);
      }
    }

    /// <summary>
    /// With RemoveOnCollapse set, the collapsed row's children are swept and removed;
    /// BuildNodeChildren recreates them on the next expand because the row then has no child rows.
    /// </summary>
    protected override void RaiseAfterCollapse(TreeListNode node)
    {
      try
      {
        base.RaiseAfterCollapse(node);

        // remove children to optimize memory and performance
        TreeModelViewNode viewNode = (TreeModelViewNode) node;
        if (myRemoveOnCollapse)
          RemoveNodeChildren(viewNode);

        ExecuteWithGuard("RaiseAfterCollapse", () =>
                                                 {
          if (viewNode.Valid)
            UpdateNodePresentation(viewNode);
                                         });
      }
      catch (Exception ex)
      {
        JetBrains.Util.Logger.LogException(ex);
      }
    }

    /// <summary>
    /// Removes all child rows after releasing their mappings, then recomputes the expand button
    /// from the model so the row can still be expanded again.
    /// </summary>
    protected void RemoveNodeChildren(TreeModelViewNode viewNode)
    {
      SweepNodesRecursive(viewNode.Nodes);
      viewNode.Nodes.Clear();
      UpdateNodeExpansionSign(viewNode, viewNode.ToModel());
    }

    /// <summary>
    /// With a quick search box, Backspace is never a TreeList input key, and while the box is
    /// visible neither are Escape, Up and Down, so all of them reach ProcessDialogKey for quick
    /// search handling.
    /// </summary>
    protected override bool IsInputKey(Keys key)
    {
      if (myQuickSearchBox != null)
      {
        // Forbid the tree list to consume backspace key
        // which is also used to handle quick search.
        if (key == Keys.Back)
          return false;

        if (myQuickSearchBox.Visible)
        {
          switch (key)
          {
            case Keys.Escape:
            case Keys.Up:
            case Keys.Down:
              // force IsInputKey to return false for these keys so that ProcessDialogKey is called
              return false;
          }
        }
      }

      return base.IsInputKey(key);
    }

    /// <summary>
    /// Ctrl+Tab and Ctrl+Shift+Tab cancel an open editor and return false without calling the base.
    /// With quick search, Backspace always counts as handled, Escape clears the box, Up and Down
    /// jump between matches unless the filter is on (then they move normally through the filtered
    /// rows), and Ctrl+A selects all visible rows when no editor is open.
    /// </summary>
    protected override bool ProcessDialogKey(Keys keyData)
    {
      if (keyData == (Keys.Tab | Keys.Control) || keyData == (Keys.Tab | Keys.Shift | Keys.Control))
      {
        if (ActiveEditor != null)
          CancelCurrentEdit();        
        return false;
      }

      if (myQuickSearchBox != null)
      {
        if (keyData == Keys.Back)
        {
          if(myQuickSearchBox.Visible)
            myQuickSearchBox.ProcessBackspace();
          return true;
        }

        if (myQuickSearchBox.Visible)
        {
          switch (keyData)
          {
            case Keys.Right:
              break;
            case Keys.Escape:
              myQuickSearchBox.Clear();
              return true;
            case Keys.Up:
              if (!myQuickSearchBox.FilterChecked)
              {
                GoToPrevMatch(false, false);
                return true;
              }
              break;
            case Keys.Down:
              if (!myQuickSearchBox.FilterChecked)
              {
                GoToNextMatch(false, false);
                return true;
              }
              break;
          }
        }

        if (ActiveEditor == null && keyData == (Keys.A | Keys.Control))
          return SelectVisibleNodes();
      }

      return base.ProcessDialogKey(keyData);
    }

    /// <summary>
    /// Gives Left and Right tree behavior: Left collapses an expanded node or moves to its parent,
    /// and Right expands a collapsed node or moves to its first child. Enter, Delete, numpad
    /// asterisk, paste and Insert go to overridable handlers, copy runs the TextControl.Copy
    /// action, and only unhandled keys reach the base.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
      try
      {
        myKeyHandled = false;

        // Arrow handling applies only when no modifier key is held.
        if (e.Modifiers == Keys.None)
        {
          TreeModelViewNode node = FocusedNode;
          if (e.KeyCode == Keys.Left && node != null)
          {
            if (node.Expanded && node.HasChildren)
            {
              // Collapsing and expanding go through the guard because they can create rows and
              // re-present nodes.
              ExecuteWithGuard("OnKeyDown", () => node.Expanded = false);
              e.Handled = true;
            }
            else if (node.ParentNode != null)
            {
              FocusedNode = (TreeModelViewNode) node.ParentNode;
              e.Handled = true;
            }
          }

          if (e.KeyCode == Keys.Right && node != null && node.HasChildren)
          {
            if (!node.Expanded)
              ExecuteWithGuard("OnKeyDown", () => node.Expanded = true);
            else
              FocusedNode = (TreeModelViewNode) node.FirstNode;
            e.Handled = true;
          }
        }

        if (e.KeyCode == Keys.Return)
          e.Handled = HandleEnter(e.Modifiers);

        if (e.KeyCode == Keys.Delete)
          e.Handled = HandleDelete(e.Modifiers);

        if (e.KeyCode == Keys.Multiply)
          e.Handled = HandleExpandSubtree(e.Modifiers);

        if (e.KeyData == (Keys.Insert | Keys.Shift) || 
          e.KeyData == (Keys.V | Keys.Control))
        {
          e.Handled = HandlePaste();
        }

        if (e.KeyData == (Keys.Insert | Keys.Control) ||
          e.KeyData == (Keys.C | Keys.Control))
        {
          // Ctrl+C and Ctrl+Insert run the copy action through the guard and always count as
          // handled.
          ExecuteWithGuard("Copy", () => ActionManagerEx.ExecuteActionIfAvailable(myActionManager, "TextControl.Copy"));
          e.Handled = true;
        }

        // Insert reaches HandleInsert only when the earlier branches left it unhandled.
        if (!e.Handled && e.KeyCode == Keys.Insert)
          e.Handled = HandleInsert(e.Modifiers);

        if (!e.Handled)
          base.OnKeyDown(e);

        // A handled key, and numpad plus or minus in every case, marks the following KeyPress to
        // be swallowed, so the character does not reach quick search.
        myKeyHandled = e.Handled;
        if (e.KeyCode == Keys.Add || e.KeyCode == Keys.Subtract)
          myKeyHandled = true;
      }
      catch (Exception ex)
      {
        JetBrains.Util.Logger.LogException(ex);
      }
    }

    /// <summary>
    /// Focuses the first visible row that CanFocusNode accepts from the current focus and makes it
    /// the only selection; returns null when no row qualifies.
    /// </summary>
    public override TreeListNode MoveFirst()
    {
      for (int i = 0; i < RowCount; i++)
      {
        TreeListNode focusCandidate = GetNodeByVisibleIndex(i);
        if (CanFocusNode(FocusedNode, focusCandidate))
        {
          FocusedRowIndex = i;
          Selection.Clear();
          Selection.Add(FocusedNode);

          return FocusedNode;
        }
      }

      return null;
    }

    /// <summary>
    /// Same as MoveFirst, scanning upwards from the last visible row.
    /// </summary>
    public override TreeListNode MoveLastVisible()
    {
      for (int i = RowCount - 1; i >= 0; i--)
      {
        TreeListNode focusCandidate = GetNodeByVisibleIndex(i);
        if (CanFocusNode(FocusedNode, focusCandidate))
        {
          FocusedRowIndex = i;
          Selection.Clear();
          Selection.Add(FocusedNode);

          return FocusedNode;
        }
      }

      return null;
    }

    /// <summary>
    /// Replaces the selection with every visible row reachable through expanded ancestors, in tree
    /// order, and always reports the key as handled.
    /// </summary>
    private bool SelectVisibleNodes()
    {
      Selection.Clear();

      List<TreeModelViewNode> list = new List<TreeModelViewNode>();
      PopulateSelectAllNodes(Nodes, list);

      Selection.Add(list);

      return true;
    }

    /// <summary>
    /// A hidden row is skipped along with its whole subtree, and children are visited only under
    /// expanded rows.
    /// </summary>
    private static void PopulateSelectAllNodes(TreeListNodes nodes, ICollection<TreeModelViewNode> list)
    {
      foreach (TreeModelViewNode node in nodes)
      {
        if (node.Visible)
        {
          list.Add(node);
          if (node.Expanded)
            PopulateSelectAllNodes(node.Nodes, list);
        }
      }
    }

    /// <summary>
    /// WM_PASTE goes to HandlePaste and WM_CONTEXTMENU to HandleContextMenu without reaching the
    /// base; any exception from message handling is logged rather than propagated.
    /// </summary>
    protected override void WndProc(ref Message m)
    {
      try
      {
        const int WM_PASTE = 0x0302;
        const int WM_CONTEXTMENU = 0x007B;

        if (m.Msg == WM_PASTE)
        {
          HandlePaste();
          return;
        }

        if (m.Msg == WM_CONTEXTMENU)
        {
          HandleContextMenu(m);
          return;
        }

        base.WndProc(ref m);
      }
      catch (Exception ex)
      {
        Logger.LogException(ex);
      }
    }

    private void HandleContextMenu(Message m)
    {
      // The lParam contains the mouse position if it was sent from the command or mouse-click,
      // and it is -1 if WM_CONTEXTMENU was sent from a keyboard-triggered context menu
      // (for example, in response to a SHIFT+F10)
      Point location;
      bool invokedWithKeyboard = false;
      if ((int)(long)m.LParam == -1)
      {
        invokedWithKeyboard = true;
        // invoked logically in the middle of view area
        location = new Point(Width / 2, Height / 2);
      }
      else
      {
        // relative to screen top left corner, but all the rest in this method expects it to be relative to
        // to the view area location
        location = PointToClient(new Point(Win32Declarations.SignedLOWORD(m.LParam), Win32Declarations.SignedHIWORD(m.LParam)));
      }

      // A point outside the client area is ignored; otherwise the view takes focus and raises
      // ContextMenuRequested, whose second argument is true only for a mouse-originated menu.
      if (!ClientRectangle.Contains(location))
        return;

      Focus();

      if (ContextMenuRequested != null)
        ContextMenuRequested(this, new ContextMenuEventArgs(location, !invokedWithKeyboard));
    }

    /// <summary>
    /// Clipboard text is typed into the quick search box; without text or without a search box, the
    /// paste is reported unhandled.
    /// </summary>
    protected virtual bool HandlePaste()
    {
      string text = System.Windows.Forms.Clipboard.GetData(DataFormats.Text) as string;
      if (text != null && myQuickSearchBox != null)
      {
        myQuickSearchBox.ProcessPaste(text);
        return true;
      }
      return false;
    }

    /// <summary>
    /// The base click handling runs only when HandleClick leaves the click unhandled.
    /// </summary>
    protected override void OnClick(EventArgs e)
    {
      try
      {
        if (!HandleClick(ModifierKeys))
          base.OnClick(e);
      }
      catch (Exception ex)
      {
        JetBrains.Util.Logger.LogException(ex);
      }
    }

    /// <summary>
    /// A double-click on a cell first raises the double-click handlers; if none of them handles it,
    /// the row under the pointer toggles its expansion.
    /// </summary>
    protected override void OnMouseDoubleClick(MouseEventArgs args)
    {
      try
      {
        base.OnMouseDoubleClick(args);
        TreeListHitInfo hitInfo = CalcHitInfo(args.Location);
        // Handle only clicks over node's cells and ignore indicator cells
        if (hitInfo.HitInfoType == HitInfoType.Cell && !HandleDoubleClick(ModifierKeys))
          ExecuteWithGuard("OnMouseDoubleClick", () => hitInfo.Node.Expanded = !hitInfo.Node.Expanded);
      }
      catch (Exception ex)
      {
        JetBrains.Util.Logger.LogException(ex);
      }
    }

    /// <summary>
    /// Numpad asterisk expands the focused subtree DefaultExpandLevels deep, or with Shift
    /// collapses the whole subtree; a focused row without children leaves the key unhandled.
    /// </summary>
    protected virtual bool HandleExpandSubtree(Keys modifiers)
    {
      TreeModelViewNode node = FocusedNode;
      if (node != null && node.HasChildren)
      {
        ExecuteWithGuard("HandleExpandSubtree", () =>
                                                  {
          if ((modifiers & Keys.Shift) == 0)
            ExpandAll(node);
          else
            CollapseAll(node);
                                                  });

        return true;
      }

      return false;
    }

    public ICellRenderer GetRenderer(object data)
    {
      if (data == null)
        return null;

      return myCellRenderers[data.GetType()];
    }

    /// <summary>
    /// Invalidates the highlighter, detaches it from its row and repaints the row; the argument
    /// must be one returned by AddHighlighter.
    /// </summary>
    public void RemoveHighlighter(ITreeModelViewHighlighter highlighter)
    {
      TreeModelViewHighlighter nodeHighlighter = (TreeModelViewHighlighter) highlighter;
      nodeHighlighter.Invalidate();
      myHighlighters.RemoveValue(nodeHighlighter.ViewNode, nodeHighlighter);
      InvalidateNode(nodeHighlighter.ViewNode);
    }

    /// <summary>
    /// Attaches a color and effect override to a row; it affects GetRenderParams for that row until
    /// it is removed or the row is swept.
    /// </summary>
    public ITreeModelViewHighlighter AddHighlighter(TreeModelViewNode viewNode, Color foreColor, TextStyle.EffectStyle effect, Color effectColor)
    {
      TreeModelViewHighlighter highlighter = new TreeModelViewHighlighter(viewNode, foreColor, effect, effectColor);
      myHighlighters.AddValue(highlighter.ViewNode, highlighter);
      InvalidateNode(highlighter.ViewNode);

      return highlighter;
    }

    /// <summary>
    /// Maps a cell value type to its renderer; lookups use the runtime type of each cell value.
    /// </summary>
    public void RegisterRenderer(Type type, ICellRenderer renderer)
    {
      myCellRenderers.Add(type, renderer);
    }

    public void ExpandAll(TreeModelViewNode node)
    {
      ExpandRecursive(node, DefaultExpandLevels);
    }

    public void ExpandAll(TreeModelViewNode node, int levels)
    {
      ExpandRecursive(node, levels);
    }

    /// <summary>
    /// levels counts the node itself: 1 expands only the node and 0 does nothing. Expanding a node
    /// builds its child rows through RaiseBeforeExpand, so the children exist by the time they are
    /// visited.
    /// </summary>
    protected virtual void ExpandRecursive(TreeModelViewNode node, int levels)
    {
      if (levels == 0)
        return;
      node.Expanded = true;
      if (node.HasChildren && node.Nodes.Count > 0)
      {
        foreach (TreeModelViewNode childNode in node.Nodes)
          ExpandRecursive(childNode, levels - 1);
      }
    }

    /// <summary>
    /// Collapses bottom-up, descendants first and the node last; children that were never built are
    /// skipped.
    /// </summary>
    public void CollapseAll(TreeModelViewNode node)
    {
      if (node.HasChildren && node.Nodes.Count > 0)
        foreach (TreeModelViewNode childNode in node.Nodes)
          CollapseAll(childNode);
      node.Expanded = false;
    }

    protected virtual bool HandleDelete(Keys modifiers)
    {
      return false;
    }

    protected virtual bool HandleInsert(Keys modifiers)
    {
      return false;
    }

    /// <summary>
    /// Enter first offers the focused row to Navigate subscribers, with TransferFocus set when Ctrl
    /// is held; if nobody handles it, a row with children toggles its expansion.
    /// </summary>
    protected virtual bool HandleEnter(Keys modifiers)
    {
      TreeModelViewNode viewNode = FocusedNode;
      if (viewNode == null) return false;

      // allow handling event exclusively
      TreeModelViewNavigateEventArgs e = new TreeModelViewNavigateEventArgs(viewNode, (modifiers & Keys.Control) != 0);
      OnNavigate(e);
      if (e.Handled) return true;

      // toggle expand node
      if (viewNode.HasChildren)
      {
        ExecuteWithGuard("HandleEnter", () => viewNode.Expanded = !viewNode.Expanded);
        return true;
      }

      return false;
    }

    protected virtual void OnNavigate(TreeModelViewNavigateEventArgs e)
    {
      if (Navigate != null)
        Navigate(this, e);
    }

    /// <summary>
    /// Carries the row an event concerns.
    /// </summary>
    public class TreeModelViewNodeEventArgs : EventArgs
    {
      [NotNull] private readonly TreeModelViewNode myViewNode;

      public TreeModelViewNodeEventArgs([NotNull] TreeModelViewNode viewNode)
      {
        myViewNode = viewNode;
      }

      [NotNull]
      public TreeModelViewNode ViewNode
      {
        get { return myViewNode; }
      }
    }

    public event EventHandler FocusedNodeDoubleClicked;         
    public event EventHandler FocusedNodeClicked;

    /// <summary>
    /// Raises FocusedNodeDoubleClicked, then a navigation with TransferFocus set; the result
    /// reports whether a Navigate subscriber handled it.
    /// </summary>
    protected virtual bool HandleDoubleClick(Keys modifiers)
    {
      if (FocusedNodeDoubleClicked != null)
        FocusedNodeDoubleClicked(this, new EventArgs());

      TreeModelViewNavigateEventArgs e = new TreeModelViewNavigateEventArgs(FocusedNode, true);
      OnNavigate(e);

      return e.Handled;
    }

    /// <summary>
    /// Raises FocusedNodeClicked; a single click navigates only when NavigateOnClick is on, and
    /// then without focus transfer.
    /// </summary>
    protected virtual bool HandleClick(Keys modifiers)
    {
      if (FocusedNodeClicked != null)
        FocusedNodeClicked(this, new EventArgs());

      if (myNavigateOnClick)
      {
        TreeModelViewNavigateEventArgs e = new TreeModelViewNavigateEventArgs(FocusedNode, false);
        OnNavigate(e);

        return e.Handled;
      }

      return false;
    }

    /// <summary>
    /// Navigation request: TransferFocus is true for Ctrl+Enter and double-clicks and false for
    /// plain Enter and single clicks, and Handled lets a subscriber claim the event.
    /// </summary>
    public class TreeModelViewNavigateEventArgs : TreeModelViewNodeEventArgs
    {
      private readonly bool myTransferFocus;

      public TreeModelViewNavigateEventArgs([NotNull] TreeModelViewNode viewNode, bool transferFocus)
        : base(viewNode)
      {
        myTransferFocus = transferFocus;
      }

      public bool TransferFocus
      {
        get { return myTransferFocus; }
      }

      public bool Handled { get; set; }
    }

    public delegate void TreeViewNodeEventHandler(object sender, TreeModelViewNodeEventArgs e);

    public delegate void TreeViewNavigateEventHandler(object sender, TreeModelViewNavigateEventArgs e);

    /// <summary>
    /// Single factory behind all IterateForward and IterateBackwards overloads; a null predicate or
    /// start node is passed to the iterator unchanged.
    /// </summary>
    [NotNull]
    protected virtual TreeModelViewNodeIterator CreateIterator(Predicate<TreeModelViewNode> predicate, TreeModelViewNodeIterator.IterationDirection direction, [CanBeNull] TreeModelViewNode startNode)
    {
      return new TreeModelViewNodeIterator(this, predicate, direction, startNode);
    }

    public IEnumerable<TreeModelViewNode> IterateForward()
    {
      return CreateIterator(null, TreeModelViewNodeIterator.IterationDirection.Forward, null);
    }

    public IEnumerable<TreeModelViewNode> IterateForward(TreeModelViewNode startNode)
    {
      return CreateIterator(null, TreeModelViewNodeIterator.IterationDirection.Forward, startNode);
    }

    public IEnumerable<TreeModelViewNode> IterateForward(Predicate<TreeModelViewNode> predicate)
    {
      return CreateIterator(predicate, TreeModelViewNodeIterator.IterationDirection.Forward, null);
    }

    public IEnumerable<TreeModelViewNode> IterateForward(Predicate<TreeModelViewNode> predicate, TreeModelViewNode startNode)
    {
      return CreateIterator(predicate, TreeModelViewNodeIterator.IterationDirection.Forward, startNode);
    }

    public IEnumerable<TreeModelViewNode> IterateBackwards()
    {
      return CreateIterator(null, TreeModelViewNodeIterator.IterationDirection.Backwards, null);
    }

    public IEnumerable<TreeModelViewNode> IterateBackwards(Predicate<TreeModelViewNode> predicate)
    {
      return CreateIterator(predicate, TreeModelViewNodeIterator.IterationDirection.Backwards, null);
    }

    public IEnumerable<TreeModelViewNode> IterateBackwards(Predicate<TreeModelViewNode> predicate, TreeModelViewNode startNode)
    {
      return CreateIterator(predicate, TreeModelViewNodeIterator.IterationDirection.Backwards, startNode);
    }

    public IEnumerable<TreeModelViewNode> IterateBackwards(TreeModelViewNode startNode)
    {
      return CreateIterator(null, TreeModelViewNodeIterator.IterationDirection.Backwards, startNode);
    }

    /// <summary>
    /// When no mapping exists, reports a failure through Logger.Fail, with different text for a row
    /// that is no longer valid and a row never mapped, and returns null.
    /// </summary>
    [CanBeNull]
    internal TreeModelNode ViewToModel([NotNull] TreeModelViewNode viewNode)
    {
      if (viewNode == null)
        throw new ArgumentNullException("viewNode");

      TreeModelNode modelNode;
      if (!myViewModelMap.TryGetRightByLeft(viewNode, out modelNode))
      {
        Logger.Fail(viewNode.Valid ?
          "View/model mapping not established for node: {0}" :
          "View node is no longer valid: {0}", viewNode);

        return null;
      }

      return modelNode;
    }

    /// <summary>
    /// Returns null when the model node has no built row, either because its ancestors were never
    /// expanded or because the row was swept.
    /// </summary>
    [CanBeNull]
    public TreeModelViewNode ModelToView([NotNull] TreeModelNode modelNode)
    {
      if (modelNode == null)
        throw new ArgumentNullException("modelNode");

      TreeModelViewNode viewNode;
      myViewModelMap.TryGetLeftByRight(modelNode, out viewNode);
      return viewNode;
    }

    /// <summary>
    /// Builds the rows along the container chain when the node has none yet; the result can still
    /// be null if the chain cannot reach it.
    /// </summary>
    public TreeModelViewNode EnsureModelToView(TreeModelNode modelNode)
    {
      TreeModelViewNode viewNode = ModelToView(modelNode);
      if (viewNode == null)
      {
        BuildNodeChain(modelNode);
        viewNode = ModelToView(modelNode);
      }
      return viewNode;
    }

    #region QuickSearch & DragDrop

    /// <summary>
    /// Shrinks the TreeList's drawing window by the quick search box height while the box is
    /// visible, so rows start below it; TreeModelViewInfo.CalcViewRects uses this.
    /// </summary>
    private Rectangle CalculateWindow()
    {
      // walkaround for quick search bar paint
      if (myQuickSearchBox != null && myQuickSearchBox.Visible)
      {
        Rectangle clientRect = ClientRectangle;
        return Rectangle.FromLTRB(clientRect.Left, clientRect.Top + myQuickSearchBox.Height, clientRect.Right, clientRect.Bottom);
      }

      return ClientRectangle;
    }

    /// <summary>
    /// Stops the filter timer, detaches and disposes the box, and drops any active filter text.
    /// </summary>
    private void RemoveQuickSearchBox()
    {
      if (myQuickSearchTimer != null)
      {
        myQuickSearchTimer.Dispose();
        myQuickSearchTimer = null;
      }
      Controls.Remove(myQuickSearchBox);
      myQuickSearchBox.VisibleChanged -= OnQuickSearchVisibleChanged;
      myQuickSearchBox.SearchTextChanged -= OnQuickSearchTextChanged;
      myQuickSearchBox.FilterStateChanged -= OnFilterStateChanged;
      myQuickSearchBox.Dispose();
      myFilterText = null;
      myQuickSearchBox = null;
    }

    /// <summary>
    /// The box starts hidden and docked to the top; its visibility, text and filter-toggle events
    /// drive the quick search handlers below.
    /// </summary>
    private void CreateQuickSearchBox()
    {
      myQuickSearchBox = new QuickSearchBox(mySettingsStore, myThemedIconManager, myColorThemeManager)
                         {
                           Dock = DockStyle.Top,
                           Visible = false,
                         };
      myQuickSearchBox.VisibleChanged += OnQuickSearchVisibleChanged;
      myQuickSearchBox.SearchTextChanged += OnQuickSearchTextChanged;
      myQuickSearchBox.FilterStateChanged += OnFilterStateChanged;
      Controls.Add(myQuickSearchBox);
    }

    /// <summary>
    /// Turning the filter on filters by the current search text at once, and turning it off clears
    /// it; any pending delayed filter is stopped first so it cannot override this.
    /// </summary>
    private void OnFilterStateChanged(object sender, EventArgs e)
    {
      if (myQuickSearchTimer != null)
        myQuickSearchTimer.Stop();

      myFilterText = myQuickSearchBox.FilterChecked ? myQuickSearchBox.SearchText : null;
      ExecuteWithGuard("OnFilterStateChanged", UpdateAllNodesPresentation);
    }

    /// <summary>
    /// Empty text clears an active filter at once. Otherwise focus jumps to the first match at or
    /// after the focused row, wrapping to the top; when filtering is on, the filter is applied when
    /// the 300 ms timer ticks, using the search text at that moment, so several quick keystrokes
    /// lead to fewer full refreshes.
    /// </summary>
    private void OnQuickSearchTextChanged(object sender, EventArgs e)
    {
      ExecuteWithGuard("OnQuickSearchTextChanged", () =>
                                                     {
          string searchText = myQuickSearchBox.SearchText;

          if (string.IsNullOrEmpty(searchText))
          {
            if (myQuickSearchBox.FilterChecked)
            {
              if (myQuickSearchTimer != null)
                myQuickSearchTimer.Stop();
              myFilterText = null;
              UpdateAllNodesPresentation();
            }
            return;
          }

          GoToNextMatch(true, true);

          if (!myQuickSearchBox.FilterChecked)
            return;

          if (myQuickSearchTimer == null)
          {
            myQuickSearchTimer = new Timer {Interval = 300};
            // The timer acts once: it stops itself before applying the filter.
            myQuickSearchTimer.Tick += (_, __) =>
            {
              try
              {
                myQuickSearchTimer.Stop();
                myFilterText = myQuickSearchBox.SearchText;
                ExecuteWithGuard("OnQuickSearchTextChanged.TimerTick", OnQuickSearchNodesVisibilityUpdate);
              }
              catch (Exception ex)
              {
                Logger.LogException(ex);
              }
            };
          }
          myQuickSearchTimer.Start();

      });
    }

    /// <summary>
    /// After refiltering, the view scrolls back to the first row.
    /// </summary>
    private void OnQuickSearchNodesVisibilityUpdate()
    {
      UpdateAllNodesPresentation();
      TopVisibleNodeIndex = 0;
    }

    /// <summary>
    /// The iterator starting at FocusedNode can return the focused row first, and allowCurrent
    /// decides whether that counts. Without a match ahead, allowLoop restarts from the first row.
    /// For example, with matches at rows 2 and 7 and focus on 7, Down keeps focus on 7, while
    /// typing with focus on a non-matching row 8 wraps to row 2.
    /// </summary>
    private void GoToNextMatch(bool allowCurrent, bool allowLoop)
    {
      TreeModelViewNode match = null;
      var enumerator = IterateForward(QuickSearchPredicate, FocusedNode).GetEnumerator();

      if (enumerator.MoveNext())
        match = enumerator.Current;

      if (match == FocusedNode && !allowCurrent)
      {
        match = null;
        if (enumerator.MoveNext())
          match = enumerator.Current;
      }

      if (match == null)
      {
        if (allowLoop)
        {
          enumerator = IterateForward(QuickSearchPredicate).GetEnumerator();
          if (enumerator.MoveNext())
            match = enumerator.Current;
        }
      }

      if (match != null)
        FocusedNode = match;
    }

    /// <summary>
    /// Mirror of GoToNextMatch walking upwards; with looping it restarts a backward iteration that
    /// has no start node.
    /// </summary>
    private void GoToPrevMatch(bool allowCurrent, bool allowLoop)
    {
      TreeModelViewNode match = null;
      var enumerator = IterateBackwards(QuickSearchPredicate, FocusedNode).GetEnumerator();

      if (enumerator.MoveNext())
        match = enumerator.Current;

      if (match == FocusedNode && !allowCurrent)
      {
        match = null;
        if (enumerator.MoveNext())
          match = enumerator.Current;
      }

      if (match == null)
      {
        if (allowLoop)
        {
          enumerator = IterateBackwards(QuickSearchPredicate).GetEnumerator();
          if (enumerator.MoveNext())
            match = enumerator.Current;
        }
      }

      if (match != null)
        FocusedNode = match;
    }

    /// <summary>
    /// Matches against the text in the box, which can differ from myFilterText while the filter
    /// timer is pending.
    /// </summary>
    private bool QuickSearchPredicate(TreeModelViewNode viewNode)
    {
      return myController.QuickSearchMatches(viewNode.ToModel(), myQuickSearchBox.SearchText);
    }

    /// <summary>
    /// Showing or hiding the box while a filter is active drops the filter and refreshes all rows;
    /// otherwise only the layout is recalculated, which moves the rows below the box or back over
    /// its area.
    /// </summary>
    private void OnQuickSearchVisibleChanged(object sender, EventArgs e)
    {
      if (myFilterText != null)
      {
        myFilterText = null;
        ExecuteWithGuard("OnQuickSearchVisibleChanged", UpdateAllNodesPresentation);
      }
      else
      {
        LayoutChanged();
      }
    }

    /// <summary>
    /// Letters, digits and punctuation go to the quick search box and are consumed; other
    /// characters go to the base.
    /// </summary>
    protected override void OnKeyPress(KeyPressEventArgs e)
    {
      if (myKeyHandled)
      {
        e.Handled = true;
        myKeyHandled = false;
        return;
      }

      if (myQuickSearchBox != null)
      {
        if (char.IsLetterOrDigit(e.KeyChar) || char.IsPunctuation(e.KeyChar))
        {
          ExecuteWithGuard("OnKeyPress", () => myQuickSearchBox.Process(e.KeyChar));
          e.Handled = true;
          return;
        }
      }

      base.OnKeyPress(e);
    }

    /// <summary>
    /// The right button captures the mouse so OnMouseUp can raise the context menu. With drag
    /// support, a left press records a drag-size rectangle centred on the pointer; for example, a
    /// 4x4 size at (100, 50) gives (98, 48, 4, 4). KeepSelectedOnClick is on only for the base
    /// press, so pressing on an already selected row keeps the current selection for dragging.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e)
    {
      if (e.Button == MouseButtons.Right)
      {
        Capture = true;
      }
      else if (myController.DragDropSupported && e.Button == MouseButtons.Left)
      {
        Capture = true;
        Size sz = SystemInformation.DragSize;
        myDragRectangle = new Rectangle(e.Location.X - sz.Width/2, e.Location.Y - sz.Height/2, sz.Width, sz.Height);
        OptionsBehavior.KeepSelectedOnClick = true;
        base.OnMouseDown(e);
        OptionsBehavior.KeepSelectedOnClick = false;
        return;
      }
      base.OnMouseDown(e);
    }

    /// <summary>
    /// A right release inside the client area raises ContextMenuRequested; a left release ends a
    /// drag that never started.
    /// </summary>
    protected override void OnMouseUp(MouseEventArgs e)
    {
      if (e.Button == MouseButtons.Right && Capture)
      {
        Capture = false;
        if (ClientRectangle.Contains(e.Location))
        {
          if (ContextMenuRequested != null)
            ContextMenuRequested(this, new ContextMenuEventArgs(e.Location, true));
        }
      }
      else if (e.Button == MouseButtons.Left && myDragRectangle != null)
      {
        Capture = false;
        myDragRectangle = null;
      }
      base.OnMouseUp(e);
    }

    /// <summary>
    /// A drag starts once the pointer leaves the slack rectangle with the left button held. Over
    /// empty space the pending drag is dropped; over an unselected row that row becomes the only
    /// selection. The controller then fills the data object and chooses the allowed effects, and
    /// DragDropEffects.None cancels the drag.
    /// </summary>
    protected override void OnMouseMove(MouseEventArgs e)
    {
      if (myDragRectangle != null && e.Button == MouseButtons.Left && !myDragRectangle.Value.Contains(e.Location))
      {
        TreeListHitInfo hitInfo = CalcHitInfo(e.Location);
        if (hitInfo.Node == null)
        {
          Capture = false;
          myDragRectangle = null;
          return;
        }

        if (!hitInfo.Node.Selected)
          FocusedNode = (TreeModelViewNode) hitInfo.Node;

        DataObject data = new DataObject();
        var dragNodes = new List<TreeModelViewNode>(Selection.Cast<TreeModelViewNode>());

        Capture = false;
        myDragRectangle = null;
        DragDropEffects effects = myController.DragStarting(dragNodes, data);
        if (effects != DragDropEffects.None)
          DoDragDrop(data, effects);
      }
      else
        base.OnMouseMove(e);
    }

    /// <summary>
    /// Clears the drop marker when the pointer leaves.
    /// </summary>
    protected override void OnDragLeave(EventArgs e)
    {
      myDragAnchor = null;
      Invalidate();
    }

    /// <summary>
    /// Within 16 pixels of the top or bottom edge, each drag-over event scrolls one row; the drop
    /// marker is repainted every time.
    /// </summary>
    protected override void OnDragOver(DragEventArgs drgevent)
    {
      drgevent.Effect = CalculateDragZone(drgevent);
      int mouseY = PointToClient(new Point(drgevent.X, drgevent.Y)).Y;
      if (mouseY < ClientRectangle.Top + 16)
        DragScrollUp();
      else if (mouseY > ClientHeight - 16)
        DragScrollDown();
      Invalidate();
    }

    /// <summary>
    /// Splits the row under the pointer into before (top quarter), into (middle half) and after
    /// (bottom quarter) bands, merges away bands whose effect the controller reports as None, and
    /// stores the row and band for painting and dropping. For a 20-pixel row the bands are 0-5,
    /// 5-15 and 15-20; with no into effect but both others allowed, they become 0-10 and 10-20.
    /// </summary>
    private DragDropEffects CalculateDragZone(DragEventArgs drgevent)
    {
      TreeListHitInfo hitInfo = CalcHitInfo(PointToClient(new Point(drgevent.X, drgevent.Y)));
      myDragAnchor = (TreeModelViewNode) hitInfo.Node;

      // calculate drag anchor location and effect
      Rectangle rect = hitInfo.Bounds;
      DragResponse rsp = myController.Dragging(myDragAnchor, drgevent);

      Rectangle beforeRect = Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Top + rect.Height / 4);
      Rectangle intoRect = Rectangle.FromLTRB(rect.Left, rect.Top + rect.Height / 4, rect.Right, rect.Bottom - rect.Height / 4);
      Rectangle afterRect = Rectangle.FromLTRB(rect.Left, rect.Bottom - rect.Height / 4, rect.Right, rect.Bottom);
      // A disallowed before band is absorbed into the into band, and a disallowed after band
      // likewise.
      if (rsp.BeforeEffects == DragDropEffects.None)
      {
        intoRect = Rectangle.FromLTRB(intoRect.Left, beforeRect.Top, intoRect.Right, intoRect.Bottom);
        beforeRect = Rectangle.Empty;
      }
      if (rsp.AfterEffects == DragDropEffects.None)
      {
        intoRect = Rectangle.FromLTRB(intoRect.Left, intoRect.Top, intoRect.Right, afterRect.Bottom);
        afterRect = Rectangle.Empty;
      }
      // Without an into effect, its space is shared out: a single remaining band takes the whole
      // row, two bands split the middle, and with neither left nothing is droppable.
      if (rsp.IntoEffects == DragDropEffects.None)
      {
        if (!beforeRect.IsEmpty || !afterRect.IsEmpty)
        {
          if (beforeRect.IsEmpty)
            afterRect = rect;
          else if (afterRect.IsEmpty)
            beforeRect = rect;
          else
          {
            int intoHeight = intoRect.Height / 2;
            int afterHeight = intoRect.Height - intoRect.Height / 2;
            beforeRect = Rectangle.FromLTRB(beforeRect.Left, beforeRect.Top, beforeRect.Right, beforeRect.Bottom + intoHeight);
            afterRect = Rectangle.FromLTRB(afterRect.Left, afterRect.Top - afterHeight, afterRect.Right, afterRect.Bottom);
          }
        }
        intoRect = Rectangle.Empty;
      }
      // A point in no band yields no location and no effect.
      myDragLocation = RelativeLocation.None;
      DragDropEffects dragEffect = DragDropEffects.None;
      if (beforeRect.Contains(hitInfo.MousePoint))
      {
        myDragLocation = RelativeLocation.Before;
        dragEffect = rsp.BeforeEffects;
      }
      else if (afterRect.Contains(hitInfo.MousePoint))
      {
        myDragLocation = RelativeLocation.After;
        dragEffect = rsp.AfterEffects;
      }
      else if (intoRect.Contains(hitInfo.MousePoint))
      {
        myDragLocation = RelativeLocation.Into;
        dragEffect = rsp.IntoEffects;
      }
      return dragEffect;
    }

    private void DragScrollUp()
    {
      if (TopVisibleNodeIndex > 0)
        TopVisibleNodeIndex = TopVisibleNodeIndex - 1;
    }

    /// <summary>
    /// Never scrolls the top row past the last visible node.
    /// </summary>
    private void DragScrollDown()
    {
      if (TopVisibleNodeIndex < VisibleNodesCount - 1)
        TopVisibleNodeIndex = TopVisibleNodeIndex + 1;
    }

    /// <summary>
    /// The zone is recomputed at the drop point, so the controller receives the anchor and location
    /// under the final pointer position; the marker is cleared afterwards.
    /// </summary>
    protected override void OnDragDrop(DragEventArgs drgevent)
    {
      if (!myController.DragDropSupported)
        return;

      CalculateDragZone(drgevent);
      
      ExecuteWithGuard("OnDragDrop", () =>
                                       {
                                         myController.DragDrop(myDragAnchor, myDragLocation, drgevent);
                                         Invalidate();
                                       });
      myDragAnchor = null;
    }

    public event EventHandler<ContextMenuEventArgs> ContextMenuRequested;

    #endregion

    /// <summary>
    /// Skipped entirely during an update batch. Cell painting fills myDrawFocusRectangle, so it is
    /// reset first, and the focus and drop markers are drawn after the base paint, on top of the
    /// rows.
    /// </summary>
    protected override void OnPaint(PaintEventArgs args)
    {
      try
      {
        if (!Updating)
        {
          myDrawFocusRectangle = Rectangle.Empty;
          base.OnPaint(args);

          OnPaintFocusRectangle(args);
          OnPaintDragDrop(args);
        }
      }
      catch (Exception ex)
      {
        Logger.LogException(ex);
      }
    }

    protected virtual void OnPaintFocusRectangle(PaintEventArgs args)
    {
      if (myDrawFocusRectangle == Rectangle.Empty)
        return;

      ControlPaint.DrawFocusRectangle(args.Graphics, myDrawFocusRectangle);
    }

    /// <summary>
    /// An into drop outlines the union of the row's cell text bounds; a before or after drop draws
    /// a two-pixel line at the row's top or bottom edge, starting after the indent. Nothing is
    /// drawn when the anchor row is not on screen.
    /// </summary>
    protected virtual void OnPaintDragDrop(PaintEventArgs args)
    {
      if (myDragAnchor == null || myDragLocation == RelativeLocation.None)
        return;

      RowInfo dragRowInfo = ViewInfo.RowsInfo[myDragAnchor];
      if (dragRowInfo == null)
        return;

      TreeModelViewNode dragNode = (TreeModelViewNode)dragRowInfo.Node;
      if (myDragLocation == RelativeLocation.Into)
      {
        // selection rect
        using (Pen pen = new Pen(SystemColors.Highlight, 1.0f))
        {
          RenderParams dragParams = GetRenderParams(dragNode);
          Rectangle unionRect = Rectangle.Empty;
          foreach (CellInfo ci in dragRowInfo.Cells)
          {
            object cellData = dragNode.GetCellValue((TreeModelViewColumn) ci.Column);
            ICellRenderer dragRenderer = cellData != null ? myCellRenderers[cellData.GetType()] : null;
            Rectangle cellBound = CustomCellBounds(ci);
            Rectangle textBounds = dragRenderer != null ? dragRenderer.GetTextBounds(args.Graphics, cellBound, cellData, dragParams) : cellBound;
            unionRect = unionRect.IsEmpty ? textBounds : Rectangle.Union(unionRect, textBounds);
          }

          args.Graphics.DrawRectangle(pen, unionRect);
        }
      }
      else
      {
        // insert line
        int yPos = myDragLocation == RelativeLocation.Before
          ? dragRowInfo.Bounds.Top - 1
          : dragRowInfo.Bounds.Bottom - 1;
        using (var pen = new Pen(SystemColors.Highlight, 1.0f))
        {
          int x1 = dragRowInfo.IndentInfo.Bounds.Right;
          int x2 = dragRowInfo.Bounds.Right;
          args.Graphics.DrawLine(pen, x1, yPos, x2, yPos);
          args.Graphics.DrawLine(pen, x1, yPos + 1, x2, yPos + 1);
        }
      }
    }

    /// <summary>
    /// Calculates the inplace textbounds of a node cell.
    /// </summary>
    [NotNull]
    public virtual Rectangle GetNodeTextBounds(TreeModelViewNode node, TreeModelViewColumn column)
    {
      // Without a renderer for the cell value, the result is an empty rectangle.
      object value = node.GetCellValue(column);
      ICellRenderer renderer = value != null ? myCellRenderers[value.GetType()] : null;

      if (renderer != null)
      {
        RenderParams nodeParams = GetRenderParams(node);
        // A CellInfo is built on the fly from the column and row layout, so the row needs current
        // layout info.
        CellInfo cellInfo = ViewInfo.CreateCellInfo(ViewInfo.ColumnsInfo[column], ViewInfo.RowsInfo[node]);
        cellInfo.EditorViewInfo = CreateColumnEditViewInfo(column);
        using (IGraphicsContainer graphicsContainer = GraphicsContainer.FromGraphicsOrControl(ViewInfo.GInfo.Graphics, this))
          return renderer.GetTextBounds(graphicsContainer.Graphics, CustomCellBounds(cellInfo), value, nodeParams);
      }

      return Rectangle.Empty;
    }

    /// <summary>
    /// Paints each cell itself: chooses focused or unfocused selection colors, greys the text when
    /// disabled, lets a custom presenter draw in the first visible column, and otherwise fills the
    /// background, paints the selection band behind the text and renders the cell.
    /// </summary>
    protected override void RaiseCustomDrawNodeCell(CustomDrawNodeCellEventArgs e)
    {
      // get node from CustomDrawNodeCellEventArgs
      TreeModelViewNode viewNode = (TreeModelViewNode) e.Node;
      TreeModelNode modelNode = viewNode.ToModel();

      // The selected-row appearance applies only while the control has focus; otherwise the
      // inactive HideSelectionRow colors are used.
      AppearanceObject appearance = HasFocus ? Appearance.SelectedRow : Appearance.HideSelectionRow;
      RenderParams nodeParams = GetRenderParams(viewNode);
      Rectangle cellBounds = CustomCellBounds(ViewInfo.RowsInfo[viewNode][e.Column]);

      // foreground color
      if (!Enabled)
      {
        nodeParams.OverrideForegroundColor = SystemColors.GrayText;
      }
      else
      {
        if (viewNode.Selected && appearance.Options.UseForeColor)
          nodeParams.OverrideForegroundColor = appearance.ForeColor;
      }
      // Renderers get the background they will be painted on as a hint: the selection color for
      // selected rows, the plain row color otherwise.
      nodeParams.ExpectedBackgroundColorHint = viewNode.Selected ? appearance.BackColor : Appearance.Row.BackColor;  
      nodeParams.ExpectedBackgroundColorHintMode = ExpectedBackgroundColorHintMode.IsWindowLike;

      ICustomModelNodePresenter customPresenter = myCustomPresenters[modelNode.DataValue.GetType()];

      Graphics graphics = e.Graphics;
      // A custom presenter draws only in the first visible column; the row's other columns fall
      // through to the normal renderer path.
      if (customPresenter != null && e.Column.VisibleIndex == 0)
      {
        // support multiple selection
        if (viewNode.Selected)
          customPresenter.DrawSelection(graphics, cellBounds, modelNode, viewNode, appearance.GetBackColor(), nodeParams);

        customPresenter.Draw(graphics, cellBounds, modelNode, viewNode, nodeParams);

        e.Handled = true;
        return;
      }

      // paint renderer
      object cellData = viewNode.GetCellValue((TreeModelViewColumn) e.Column);
      ICellRenderer cellRenderer = cellData != null ? myCellRenderers[cellData.GetType()] : null;
      if (cellRenderer == null)
      {
        // Cells with no renderer are left to the TreeList's default drawing.
        base.RaiseCustomDrawNodeCell(e);
        return;
      }

      Rectangle textBounds = cellRenderer.GetTextBounds(graphics, cellBounds, cellData, nodeParams);
      // The selection band spans the full cell height across the text's horizontal extent.
      textBounds = Rects.FromLtrbNonnegative(textBounds.Left, cellBounds.Top, textBounds.Right, cellBounds.Bottom);

      // Bands of adjacent columns are joined: every column but the last extends to its right edge,
      // and every column but the first starts at its left edge. In a three-column row, only the
      // middle cell's band covers the whole cell.
      if (e.Column.VisibleIndex < (VisibleColumnCount - 1))
        textBounds = Rectangle.FromLTRB(textBounds.Left, textBounds.Top, cellBounds.Right, textBounds.Bottom);
      if (e.Column.VisibleIndex > 0)
        textBounds = Rectangle.FromLTRB(cellBounds.Left, textBounds.Top, textBounds.Right, textBounds.Bottom);

      // draw empty background
      Appearance.Empty.FillRectangle(e.Cache, cellBounds);

      // draw text background
      if (viewNode.Selected)
        appearance.FillRectangle(e.Cache, textBounds);

      // The focus rectangle is collected only for controllers with multi-selection; it grows
      // across the focused row's cells and is clipped to the area being painted.
      if (viewNode.Focused && ContainsFocus && myController.SupportMultiSelection)
      {
        if (myDrawFocusRectangle.IsEmpty)
          myDrawFocusRectangle = textBounds;
        else
        {
          myDrawFocusRectangle = Rectangle.FromLTRB(
            Math.Min(textBounds.Left, myDrawFocusRectangle.Left),
            Math.Min(textBounds.Top, myDrawFocusRectangle.Top),
            Math.Max(textBounds.Right, myDrawFocusRectangle.Right),
            Math.Max(textBounds.Bottom, myDrawFocusRectangle.Bottom));
        }
        myDrawFocusRectangle.Intersect(Rectangle.Truncate(e.Graphics.ClipBounds));
      }

      // The last argument tells the renderer whether any row is animating.
      cellRenderer.Render(graphics, cellBounds, cellData, nodeParams, !myAnimations.IsEmpty());
      e.Handled = true;
    }

    /// <summary>
    /// Executes the specified <paramref name="action" /> within a <see cref="ReentrancyGuard" />.
    /// </summary>
    public void ExecuteWithGuard([Localizable(false)] string id, System.Action action)
    {
      // Without GuardActions the action runs directly. Otherwise it is offered to the shared
      // reentrancy guard under the id prefixed with "TMV.", and if TryExecute returns false the
      // action runs immediately on the current call instead.
      if (!Controller.GuardActions)
      {
        action();
        return;
      }

      ReentrancyGuard guard = PlatformObsoleteStatics.Instance.GetComponent<IThreading>().ReentrancyGuard;
      if (!guard.TryExecute("TMV." + id, action))
        action();
    }

    /// <summary>
    /// Hook for subclasses to move or shrink the area that renderers and custom presenters
    /// hit-test, measure text in and paint; every bounds-taking renderer call in this class goes
    /// through it.
    /// </summary>
    [Pure]
    protected virtual Rectangle CustomCellBounds(CellInfo cellInfo)
    {
      return cellInfo.Bounds;
    }

    protected override TreeListViewInfo CreateViewInfo()
    {
      return new TreeModelViewInfo(this);
    }

    /// <summary>
    /// Appends a column at the end of the visible order.
    /// </summary>
    public TreeModelViewColumn AddColumn()
    {
      TreeModelViewColumn column = (TreeModelViewColumn) Columns.Add();
      column.VisibleIndex = VisibleColumnCount;
      return column;
    }

    /// <summary>
    /// View info that reserves room for the quick search box and adjusts indent colors per row.
    /// </summary>
    protected class TreeModelViewInfo : TreeListViewInfo
    {
      public TreeModelViewInfo(TreeList treeList)
        : base(treeList)
      {
      }

      [NotNull]
      private TreeModelView TreeModelView
      {
        get { return (TreeModelView)TreeList; }
      }

      /// <summary>
      /// Lays out the window from CalculateWindow, the client area inside it, a column panel at the
      /// client top and a footer at its bottom.
      /// </summary>
      protected override void CalcViewRects()
      {
        CalcColumnTotalWidth();
        ViewRects.Window = TreeModelView.CalculateWindow();
        ViewRects.Client = CalcClientRect(ViewRects.Window);

        ViewRects.ColumnPanel = ViewRects.Client;
        ViewRects.ColumnPanel.Height = ColumnPanelHeight;
        ViewRects.Footer = ViewRects.Client;
        ViewRects.Footer.Y = ViewRects.Client.Bottom - FooterPanelHeight;
        ViewRects.Footer.Height = FooterPanelHeight;
        ViewRects.ClipRectangle = CalcClipRect(ViewRects.Client);
      }

      /// <summary>
      /// Updates Appearance settings for a tree node
      /// </summary>
      /// <param name="ri">Row to be updated</param>
      public override void UpdateRowPaintAppearance(RowInfo ri)
      {
        base.UpdateRowPaintAppearance(ri);

        TreeModelView tmr = (TreeModelView) TreeList;
        bool useFullRowSelect = tmr.FullRowSelect;
        // For rows not painted as full-row selections, the indent area takes the row's background
        // when indent-as-row-style is enabled.
        if (useFullRowSelect == false || ri.Selected == false)
        {
          if (TreeList.OptionsView.ShowIndentAsRowStyle)
          {
            ri.IndentInfo.Appearance.BackColor = ri.Appearance.BackColor;
            ri.IndentInfo.Appearance.Options.UseBackColor = true;
          }
        }
      }
    }
  }
}
