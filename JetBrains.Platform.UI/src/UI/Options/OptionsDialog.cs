/*
 * A modal WinForms options dialog that shows a tree of option pages and lets the user edit them
 * inside a nested settings transaction. That transaction is committed only when OK succeeds.
 * CurrentPageProperty is the hub of the class. Setting it from the tree, breadcrumb buttons,
 * next/previous, child-page links or a page's window frame first runs a check that the page
 * belongs to the view store. It then rebuilds the content area and, in internal mode, also updates
 * the dialog title, the breadcrumb toolbar and the history. Page switches, OK and lifetime
 * termination coming from UI events go through myTransactionMerger. Everything created here is
 * tied to myLifetime, which ends when the form is disposed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.DataContext;
using static JetBrains.Application.Env.ProductConfigurationsEx;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Store.Implementation;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.Util.Concurrency;
using JetBrains.ActionManagement;
using JetBrains.CommonControls;
using JetBrains.CommonControls.Validation;
using JetBrains.TreeModels;
using JetBrains.UI.Application;
using JetBrains.UI.Components.Theming;
using JetBrains.UI.Controls;
using JetBrains.UI.CommonControls.Fonts;
using JetBrains.UI.Icons;
using JetBrains.UI.RichText;
using JetBrains.UI.Resources;
using JetBrains.UI.TreeView;
using JetBrains.UI.WindowManagement;

namespace JetBrains.UI.Options
{
  /// <summary>
  /// Implements IOptionsDialog for callers and pages. It exposes the current page, lookup of a page
  /// by id, a WindowFrame per page, and two settings views: the raw nested transaction and a smart
  /// context.
  /// </summary>
  [PublicAPI]
  public class OptionsDialog : Form, IOptionsDialog
  {
    /// <summary>
    /// Used by OnHelpButtonClicked when the current page's attribute has a null or empty help
    /// keyword.
    /// </summary>
    static readonly string DefaultHelpKeyword = "Options";
    /// <summary>
    /// Tree pane widths below this value count as hidden. A saved width of 7 is restored as 0, and
    /// dragging the splitter to 7 snaps it to 0; 10 or more is kept as is.
    /// </summary>
    static readonly int SplitterDistanceThreshold = 10;

    /// <summary>
    /// True only when the dialog runs in internal mode. It gates the navigation toolbars, the
    /// history, the "In this section" child list and the path-style dialog title.
    /// </summary>
    private readonly bool OptionNavigation;
    /// <summary>
    /// Nested lifetime under myLifetime that holds the tree-selection subscription made while the
    /// tree is visible. It is terminated when the tree is hidden.
    /// </summary>
    private readonly LifetimeDefinition myDisposablesTreeViewVisible;
    [NotNull] readonly JetDispatcher
      Dispatcher = JetDispatcher.CurrentDispatcher;
    [NotNull] private readonly History myHistory;
    /// <summary>
    /// Cache of one WindowFrame per page, filled lazily by GetOptionsPageWindowFrame and keyed by
    /// page instance.
    /// </summary>
    [NotNull] private readonly Dictionary<IOptionsPage, WindowFrame> myMapPageWindowFrames = new Dictionary<IOptionsPage, WindowFrame>();
    [NotNull] private readonly OptionPageViewStore myOptionPageViewStore;
    [NotNull] private readonly MenuStrip myMenuChildPages = new MenuStrip();
    [NotNull] private readonly Panel myPanelContent = new Panel();
    [NotNull] private readonly Lifetime myLifetime;
    [NotNull] private readonly LifetimeDefinition myLifetimeDefinition;
    /// <summary>
    /// Serializes UI-originated actions (page switches, OK, disposal) under the reentrancy guard of
    /// the IThreading passed in, with the DropPendingLeftovers behavior. Each call site passes its
    /// own action name.
    /// </summary>
    [NotNull] private readonly UnguardedCallbackMerger myTransactionMerger;
    [NotNull] private readonly SplitContainer mySplitTree = new SplitContainer();
    [NotNull] private readonly ToolStripButton myToolStripButtonBack = new ToolStripButton();
    [NotNull] private readonly ToolStripButton myToolStripButtonForward = new ToolStripButton();
    [NotNull] private readonly ToolStripButton myToolStripButtonNext = new ToolStripButton();
    [NotNull] private readonly ToolStripButton myToolStripButtonPrevious = new ToolStripButton();
    [NotNull] private readonly ToolStripButton myToolStripButtonTree = new ToolStripButton();
    [NotNull] private readonly ToolStripContainer myToolStripContainer = new ToolStripContainer();
    [NotNull] private readonly ToolStripLabel myToolStripLabelChildrenTitle = new ToolStripLabel();
    [NotNull] private readonly ToolStrip myToolbarGlobal = new ToolStrip();
    [NotNull] private readonly ToolStrip myToolbarNavigation = new ToolStrip();
    [NotNull] private readonly TreeModelPresentableView myTreeView = new TreeModelPresentableView(new TreeViewController());
    [NotNull] private readonly IThreading myInvocator;
    [NotNull] private readonly IApplicationDescriptor myProduct;
    [NotNull] private readonly FontsManager myFontsManager;
    [NotNull] private readonly HelpSystem myHelpSystem;
    /// <summary>
    /// Holds the page view currently shown. It starts at the root page's view and is guarded by the
    /// invocator. Its BeforeChange and Change handlers are attached at the end of the constructor.
    /// </summary>
    [NotNull] public readonly Property<IOptionsPage>
      CurrentPageProperty;
    [NotNull] private readonly RichTextLabel myLabelNoContent = new RichTextLabel();
    [NotNull] private readonly RichTextLabel myLabelOptionsPageTitle = new RichTextLabel();
    [NotNull] private readonly InternalMode myIsInInternalMode;
    private readonly IMainWindow myMainWindow;
    [NotNull] private readonly OptionPagesTree myPagesTree;
    [NotNull] private readonly OptionsDialogSettings myOptionsDialogSettings;
    /// <summary>
    /// Wrapper around mySettingsStoreTransaction, exposed to pages through
    /// SettingsStoreTransaction.
    /// </summary>
    [NotNull] private readonly OptionsSettingsStore mySettingsStoreTransactionWrapped;
    [NotNull] private readonly ISettingsStoreInTransaction mySettingsStoreTransaction;
    /// <summary>
    /// Combines the live-bound edit transaction with a second, untouched transaction. Exposed
    /// through SettingsStoreSmartContext.
    /// </summary>
    [NotNull] private readonly OptionsSettingsSmartContext mySettingsStoreSmartContext;

    /// <summary>
    /// The order of steps matters here. The lifetime comes first because every later object is
    /// scoped to it. The transactions and view store come next because CurrentPageProperty's
    /// initial value is a view from the store. InitControls then picks the starting page, and only
    /// after that are the CurrentPageProperty change handlers attached.
    /// </summary>
    public OptionsDialog(
      [NotNull] LifetimeDefinition lifetimeDefinition,
      [NotNull] DataContexts datacontexts,
      [NotNull] IThreading invocator,
      [NotNull] IApplicationDescriptor product,
      [NotNull] FontsManager fontsman,
      [NotNull] HelpSystem helpsystem,
      [NotNull] IMainWindow mainwin,
      [NotNull] OptionsPageViewFactoryManager optionsPageViewFactoryManager,
      [NotNull] OptionPagesTree pagestree,
      [NotNull] InternalMode isInternalMode,
      [NotNull] OptionsDialogSettings optionsDialogSettings,
      [NotNull] FormValidators formValidators,
      [NotNull] ISettingsStore settingsStore,
      [NotNull] IColorThemeManager themeManager,
      [NotNull] IThemedIconManager themedIconManager)
    {
      // Checked eagerly because the initial CurrentPageProperty value and InitControls both read
      // pagestree.RootElement.
      if (pagestree == null)
        throw new ArgumentNullException("pagestree");
      myLifetimeDefinition = lifetimeDefinition;
      myLifetime = lifetimeDefinition.Lifetime;
      myDisposablesTreeViewVisible = myLifetime.Define();
      // Stores the mode and derives OptionNavigation from it in one expression.
      OptionNavigation = (myIsInInternalMode = isInternalMode) == InternalMode.InternalMode;

      myInvocator = invocator;
      myProduct = product;
      myFontsManager = fontsman;
      myHelpSystem = helpsystem;
      myMainWindow = mainwin;
      myPagesTree = pagestree;
      myOptionsDialogSettings = optionsDialogSettings;
      myTransactionMerger = new UnguardedCallbackMerger(myLifetime, invocator.ReentrancyGuard,
        UnguardedCallbackMerger.BehaviorFlags.DropPendingLeftovers);
      myHistory = new History(myLifetime);

      // Edits made through the dialog land in this nested transaction. They reach settingsStore
      // only through CommitTransaction on the OK path.
      this.mySettingsStoreTransaction = settingsStore.CreateNestedTransaction(myLifetime, "Aaaaaa! Help me name my transaction!!");
      mySettingsStoreTransactionWrapped = new OptionsSettingsStore(mySettingsStoreTransaction);
      // Application-wide live context over the edit transaction, used as the first half of the
      // smart context.
      var boundStore = ((ISettingsStore) this.mySettingsStoreTransaction).BindToContextLive(myLifetime, ContextRange.ApplicationWide);

      // Second nested transaction that nothing in this class writes to. Its bound context is the
      // second half of the smart context.
      var cleanSettingsStore = settingsStore.CreateNestedTransaction(myLifetime, "OptionsDialogClean");
      var boundCleanStore = ((ISettingsStore) cleanSettingsStore).BindToContextLive(myLifetime, ContextRange.ApplicationWide);
      mySettingsStoreSmartContext = new OptionsSettingsSmartContext(boundStore, boundCleanStore);

      // Objects handed to the view store together with the factory manager and data contexts when
      // it creates page views.
      var lifetimeList = new List<object> {this, mySettingsStoreSmartContext, mySettingsStoreTransaction, boundStore};
      myOptionPageViewStore = new OptionPageViewStore(myLifetime, this, optionsPageViewFactoryManager,
        datacontexts, invocator, lifetimeList);
      // The initial value comes from the view store, so the store must exist before this line.
      // EnsureGuarded ties the property to the invocator's guard for the dialog's lifetime.
      CurrentPageProperty = new Property<IOptionsPage>(myLifetime, new PropertyId<IOptionsPage>("CurrentPage"),
        myOptionPageViewStore.GetPageView(pagestree.RootElement)).EnsureGuarded(myLifetime, invocator);

      InitControls(mainwin, pagestree, isInternalMode, formValidators, themeManager, themedIconManager);

      // Rejects any non-null page that the view store does not contain, before the value changes.
      CurrentPageProperty.BeforeChange.Advise(myLifetime, OnCurrentPage_IsValid);
      // The content area is rebuilt on every change, whether or not navigation is enabled.
      CurrentPageProperty.Change.Advise(myLifetime, args => OnCurrentPage_View(args, pagestree));
      if (OptionNavigation)
      {
        // In internal mode, each non-null new page id is pushed onto the history. Back therefore
        // moves the history index, and the next page change appends after that index.
        CurrentPageProperty.Change.Advise_NewNotNull(myLifetime,args => myHistory.GoTo(args.New.Id));
        CurrentPageProperty.Change.Advise(myLifetime, args => OnCurrentPage_Navigation(args, pagestree));
      }
    }

    private static void OnToolStripButtonForwardClicked(object sender, EventArgs e)
    {
    }

    /// <summary>
    /// Builds the whole layout while layout is suspended. It then selects the starting page,
    /// restores the tree width from settings and registers the form with the validators. The page
    /// and width steps run after the controls exist because they touch the splitter, tree and
    /// content panel.
    /// </summary>
    private void InitControls(
      [NotNull] IMainWindow mainwin,
      [NotNull] OptionPagesTree pagestree,
      [NotNull] InternalMode isInternalMode,
      [NotNull] FormValidators formValidators,
      [NotNull] IColorThemeManager themeManager,
      [NotNull] IThemedIconManager themedIconManager)
    {
      using (new LayoutSuspender(this))
      {
        ShowIcon = true;
        Icon = myProduct.ProductIcon;
        Text = myProduct.ProductName + " – Options";
        KeyPreview = true;
        Size = new Size(700, 700);
        ShowInTaskbar = false;
        Font = (Font) myFontsManager.DialogFont.Value;
        MinimizeBox = false;
        MaximizeBox = false;
        HelpButton = true;
        MinimumSize = new Size(820, 600);
        StartPosition = FormStartPosition.CenterParent;

        myToolStripContainer.Dock = DockStyle.Fill;
        Controls.Add(myToolStripContainer);
        // WinForms docks controls in reverse order of addition. The bottom-docked buttons panel,
        // added second, claims its strip first, and the fill-docked splitter takes what remains.
        myToolStripContainer.ContentPanel.Controls.Add(InitControls_BodySplitter(pagestree, isInternalMode, themeManager, themedIconManager));
        myToolStripContainer.ContentPanel.Controls.Add(InitControls_ButtonsPanel());
        if (OptionNavigation)
        {
          InitControls_Navigation(themedIconManager);
          // Added to the top tool strip panel only in navigation mode. Otherwise the toolbars are
          // never shown, although the Alt+arrow keys in OnKeyDown still run.
          myToolStripContainer.TopToolStripPanel.Controls.Add(myToolbarNavigation);
          myToolStripContainer.TopToolStripPanel.Controls.Add(myToolbarGlobal);
        }
      }

      // The root is set first so CurrentPage holds a valid view even if reading the saved page or
      // the lookup below throws. That exception is only logged.
      CurrentPage = myOptionPageViewStore.GetPageView(myPagesTree.RootElement);
      try
      {
        var selectedPageId = myOptionsDialogSettings.SelectedPageId;
        if (!myPagesTree.IsValidID(selectedPageId))
        {
          // This hard-coded feature allows reopening the dialog on the first page open ever
          // Otherwise we can remove the valid check and we'll reopen at the root no mater what
          selectedPageId = myPagesTree.RootElement.Id;
        }

        // An unknown saved id has already been replaced by the root id above, so only a valid or
        // root id reaches GetElementByID.
        CurrentPage = myOptionPageViewStore.GetPageView(myPagesTree.GetElementByID(selectedPageId));
      }
      catch (Exception exception)
      {
        Logger.LogException(exception);
      }

      // A saved width of 150 restores as 150, and a saved width of 5 restores as 0, which hides
      // the tree. The tree button's checked state then mirrors whether the pane is open.
      mySplitTree.SplitterDistance = myOptionsDialogSettings.OptionsTreeWidth >= SplitterDistanceThreshold
                                       ? myOptionsDialogSettings.OptionsTreeWidth
                                       : 0;
      myToolStripButtonTree.Checked = mySplitTree.SplitterDistance > 0;

      formValidators.GetOrCreate(this);
    }

    /// <summary>
    /// With Panel1 fixed, resizing the dialog grows only the page area. Panel1MinSize of 0 lets the
    /// tree shrink to zero width, which is how it is hidden. The 200 set here is the default until
    /// InitControls applies the saved width.
    /// </summary>
    [NotNull]
    private Control InitControls_BodySplitter(
      [NotNull] OptionPagesTree pagestree,
      [NotNull] InternalMode isInternalMode,
      [NotNull] IColorThemeManager thememanager,
      [NotNull] IThemedIconManager themedIconManager)
    {
      using (new LayoutSuspender(mySplitTree))
      using (new LayoutSuspender(mySplitTree.Panel1))
      using (new LayoutSuspender(mySplitTree.Panel2))
      {
        mySplitTree.Dock = DockStyle.Fill;
        mySplitTree.FixedPanel = FixedPanel.Panel1;
        mySplitTree.SplitterDistance = 200;
        mySplitTree.Panel1MinSize = 0;
        mySplitTree.Panel2MinSize = 100;
        mySplitTree.Orientation = Orientation.Vertical;
        mySplitTree.MinimumSize = new Size(0, 0);
        // Snaps small widths to 0 and keeps the tree button in sync.
        mySplitTree.SplitterMoved += OnSplitTreeSplitterMoved;
        mySplitTree.TabStop = false;
        mySplitTree.Panel1.Controls.Add(InitControls_OptionsTree(pagestree, isInternalMode, thememanager, themedIconManager));
        mySplitTree.Panel2.Controls.Add(InitControls_PreviewArea());
        return mySplitTree;
      }
    }

    [NotNull]
    private BorderedPanel InitControls_ButtonsPanel()
    {
      // Two columns: OK lands in the 100% column, anchored right, and Cancel in the auto-size
      // column. Together they sit at the right edge. The Fill dock in the initializer is replaced
      // by Bottom just below.
      BorderedPanel result = new BorderedPanel
      {
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        FillColor = new VsSpecialColorTable().ToolStripGradientBegin,
        BorderColor = SystemColors.ControlDark,
        BorderWidth = new Padding(0, 1, 0, 0),
        Dock = DockStyle.Fill,
        TabIndex = 3,
        RowCount = 1,
        ColumnCount = 2,
        Padding = new Padding(5)
      };
      result.Dock = DockStyle.Bottom;
      result.ColumnStyles.Insert(0, new ColumnStyle(SizeType.Percent, 100));
      result.ColumnStyles.Insert(1, new ColumnStyle(SizeType.AutoSize));
      result.RowStyles.Insert(0, new RowStyle(SizeType.AutoSize));
      {
        Button button;

        result.Controls.Add(button = new Button());
        button.Text = "OK";
        button.Anchor = AnchorStyles.Right;
        button.Size = new Size(75, 23);
        button.TabIndex = 4;
        button.DialogResult = DialogResult.OK;
        button.Margin = new Padding(5);
        // The button sets the form's DialogResult to OK before Click handlers run.
        // OnButtonOkClicked resets it to None at its start, so the dialog closes only if
        // validation, every OnOk and the commit all succeed. It runs through the merger, so it
        // executes under the guard that its attribute asks for.
        button.Click += delegate
                        {
                          myTransactionMerger.ExecuteOrQueueOrMerge(myLifetime,"OK", OnButtonOkClicked);
                        };
        // Enter triggers OK and Escape triggers Cancel through these two assignments.
        AcceptButton = button;

        result.Controls.Add(button = new Button());
        button.Text = "Cancel";
        button.Anchor = AnchorStyles.Right;
        button.Size = new Size(75, 23);
        button.TabIndex = 5;
        button.DialogResult = DialogResult.Cancel;
        button.Margin = new Padding(5);
        // Cancel only closes the form. The nested transaction is not committed anywhere on this
        // path.
        button.Click += delegate { Close(); };
        CancelButton = button;
      }
      return result;
    }

    /// <summary>
    /// Fills the global toolbar with Back, Forward, tree toggle, Previous and Next. The tooltips
    /// show the same Alt+arrow shortcuts that OnKeyDown handles. Back's Enabled state follows
    /// History.IsBackEnabled one way, from source to button. The breadcrumb toolbar itself is
    /// filled later by OnCurrentPage_Navigation_Toolbar.
    /// </summary>
    private void InitControls_Navigation([NotNull] IThemedIconManager uiIconsComponent)
    {
      myToolbarGlobal.Items.Add(myToolStripButtonBack);
      myToolbarGlobal.Items.Add(myToolStripButtonForward);
      myToolbarGlobal.Items.Add(new ToolStripSeparator());
      myToolbarGlobal.Items.Add(myToolStripButtonTree);
      myToolbarGlobal.Items.Add(new ToolStripSeparator());
      myToolbarGlobal.Items.Add(myToolStripButtonPrevious);
      myToolbarGlobal.Items.Add(myToolStripButtonNext);
      myToolbarGlobal.RenderMode = ToolStripRenderMode.ManagerRenderMode;
      myToolbarNavigation.RenderMode = ToolStripRenderMode.ManagerRenderMode;
      // The breadcrumb's context menu copies the current page's full path to the clipboard.
      // Clipboard failures are logged rather than raised to the menu click.
      myToolbarNavigation.ContextMenu = new ContextMenu(new[] {new MenuItem("&Copy Address", delegate
                                                                                             {
                                                                                               try
                                                                                               {
                                                                                                 System.Windows.Forms.Clipboard
                                                                                                   .Clear();
                                                                                                 System.Windows.Forms.Clipboard
                                                                                                   .SetText(myPagesTree.GetElementByID(CurrentPage.Id).GetFullPath());
                                                                                               }
                                                                                               catch (Exception
                                                                                                 e)
                                                                                               {
                                                                                                 Logger
                                                                                                   .LogException(e);
                                                                                               }
                                                                                             })});
      myToolStripButtonBack.Image = uiIconsComponent.GetIcon<CommonThemedIcons.Left>().CurrentGdipBitmapNotSure();
      myToolStripButtonBack.ToolTipText = String.Format("Back ({0})",
                                                        new SingleShortcut(new KeyboardShortcut(Keys.Alt | Keys.Left)).GetBindingsString());
      myToolStripButtonBack.Click += OnToolStripButtonBackClicked;
      myLifetime.Add(new PropertyBinding<bool, bool>(myHistory.IsBackEnabled,
        WinFormsProperty.Create(myToolStripButtonBack, btn => btn.Enabled, true), DataFlowDirection.FromSource));
      myToolStripButtonForward.Image = uiIconsComponent.GetIcon<CommonThemedIcons.Right>().CurrentGdipBitmapNotSure();
      myToolStripButtonForward.Enabled = false;
      myToolStripButtonForward.ToolTipText = String.Format("Forward ({0})",
                                                           new SingleShortcut(new KeyboardShortcut(Keys.Alt | Keys.Right)).GetBindingsString());
      myToolStripButtonForward.Click += OnToolStripButtonForwardClicked;
      myToolStripButtonPrevious.Image = uiIconsComponent.GetIcon<CommonThemedIcons.Up>().CurrentGdipBitmapNotSure();
      myToolStripButtonPrevious.ToolTipText = String.Format("Previous ({0})",
                                                            new SingleShortcut(new KeyboardShortcut(Keys.Alt | Keys.Up)).GetBindingsString());
      myToolStripButtonPrevious.Click += OnToolStripButtonPreviousClicked;
      myToolStripButtonNext.Image = uiIconsComponent.GetIcon<CommonThemedIcons.Down>().CurrentGdipBitmapNotSure();
      myToolStripButtonNext.ToolTipText = String.Format("Next ({0})",
                                                        new SingleShortcut(new KeyboardShortcut(Keys.Alt | Keys.Down)).GetBindingsString());
      myToolStripButtonNext.Click += OnToolStripButtonNextClicked;
      myToolStripButtonTree.Image = uiIconsComponent.GetIcon<CommonThemedIcons.DropDown>().CurrentGdipBitmapNotSure();
      myToolStripButtonTree.ToolTipText = "Show/hide the options tree";
      myToolStripButtonTree.Click += OnToolStripButtonTreeClicked;
    }

    /// <summary>
    /// The demand model's child function maps a page descriptor to its children. Any other data
    /// value, such as the model's own root, falls back to the root page's children, so the tree's
    /// top level is the root's children. Sections get the custom presenter through
    /// CustomPresenters, while page descriptors are presented through its OnPresent.
    /// </summary>
    private TreeModelPresentableView InitControls_OptionsTree(
      OptionPagesTree pagestree,
      InternalMode isInternalMode,
      IColorThemeManager themeManager,
      IThemedIconManager themedIconManager)
    {
      myTreeView.BeginInit();
      myTreeView.Dock = DockStyle.Fill;
      myTreeView.EndInit();
      myTreeView.MinimumSize = new Size(0, 0);
      myTreeView.Controller = new TreeViewController();
      myTreeView.Model = new TreeDemandModel2(
          datavalue => (datavalue as OptionsPageDescriptor ?? myPagesTree.RootElement).Children, 16);
      myTreeView.Presenter = new StructuredPresenter<TreeModelNode, IPresentableItem>();
      var customPresenter = new OptionsDialogTreePresenter(pagestree, isInternalMode, themeManager, themedIconManager);
      myTreeView.CustomPresenters.Add(typeof(OptionsSectionDescriptor),
        customPresenter);
      myTreeView.Presenter.Present<OptionsPageDescriptor>(customPresenter.OnPresent);
      // Selection tracking is wired only when the tree becomes visible; see
      // OnTreeViewVisibleChanged.
      myTreeView.VisibleChanged += OnTreeViewVisibleChanged;
      myTreeView.Name = "OptionsTree";
      return myTreeView;
    }

    /// <summary>
    /// A single-column table with three rows: the page title (row 0, auto size), the child-page
    /// menu (row 1, auto size, hidden until a page has children) and the content panel (row 2,
    /// taking the remaining 100%). The no-content label is prepared here but added to the content
    /// panel only when a page shows nothing.
    /// </summary>
    [NotNull]
    private Control InitControls_PreviewArea()
    {
      var result = new TableLayoutPanel();
      using (new LayoutSuspender(result))
      {
        result.AutoSize = true;
        result.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        result.Dock = DockStyle.Fill;
        result.RowCount = 3;
        result.ColumnCount = 1;
        result.ColumnStyles.Insert(0, new ColumnStyle(SizeType.AutoSize));
        result.RowStyles.Insert(0, new RowStyle(SizeType.AutoSize));
        result.RowStyles.Insert(1, new RowStyle(SizeType.AutoSize));
        result.RowStyles.Insert(2, new RowStyle(SizeType.Percent, 100));
        result.Padding = new Padding(5);
        {
          myLabelNoContent.Padding = new Padding(50);
          myLabelNoContent.Dock = DockStyle.Fill;
          myLabelNoContent.RichTextBlock = new RichTextBlock(new RichText.RichText("There are no items to show in this view."
                                                                          , new TextStyle(FontStyle.Italic))
                                                             , new RichTextBlockParameters(0, ContentAlignment.MiddleCenter));
        }
        {
          myLabelOptionsPageTitle.Dock = DockStyle.Fill;
          {
            myLabelOptionsPageTitle.AutoSize = true;
            myLabelOptionsPageTitle.BackColor = SystemColors.ControlDark;
            myLabelOptionsPageTitle.Padding = new Padding(10, 3, 10, 3);
          }
          result.Controls.Add(myLabelOptionsPageTitle, 0, 0);
        }
        {
          myPanelContent.Dock = DockStyle.Fill;
          myPanelContent.Margin = new Padding(0);
          myPanelContent.AutoScroll = false;
          result.Controls.Add(myPanelContent, 0, 2);
        }
        {
          myMenuChildPages.Dock = DockStyle.Left;
          myMenuChildPages.Margin = new Padding(20, 5, 20, 10);
          myMenuChildPages.LayoutStyle = ToolStripLayoutStyle.Table;
          myMenuChildPages.RenderMode = ToolStripRenderMode.System;
          myMenuChildPages.Visible = false;
          result.Controls.Add(myMenuChildPages, 0, 1);
        }
        {
          // This label is not added here. OnCurrentPage_View_InThisSection inserts it above the
          // child links once at least one link exists.
          myToolStripLabelChildrenTitle.Text = "In this section:";
          myToolStripLabelChildrenTitle.Font = new Font((Font) myFontsManager.DialogFont.Value, FontStyle.Bold);
        }
        result.Name = "OptionsPreviewArea";
      }
      return result;
    }

    /// <summary>
    /// Runs in this order: validate the current page, then call OnOk on every view in the store,
    /// then commit. The first view returning false becomes the current page, and the method stops
    /// without committing. An exception from a single OnOk is logged and the loop continues as if
    /// that view had passed. Any other exception is logged and returns with DialogResult still
    /// None, so the dialog stays open.
    /// </summary>
    [Guard(Rgc.Guarded)]
    private void OnButtonOkClicked()
    {
      try
      {
        DialogResult = DialogResult.None;

        // A failed validation of the visible page returns with DialogResult None, leaving the
        // dialog open on that page.
        if (!CurrentPage.ValidatePage())
          return;

        // Call the OnOk event for each page, to allow validation and serialization
        // Every view is given a chance to process OK, since they might want to manipulate settings/values and this gives them a chance to stop the
        // OK if it fails
        foreach (var page in myOptionPageViewStore.Views)
        {
          try
          {
            if (!page.OnOk())
            {
              // The OnOk failed, select the view that failed
              CurrentPage = myOptionPageViewStore.GetPageView(myPagesTree.GetElementByID(page.Id));
              return;
            }
          }
          catch (Exception exception)
          {
            Logger.LogException(exception);
          }
        }

        // Reached only after every view either returned true or threw. This is the single place
        // where edits reach the outer settings store.
        OnButtonOkClicked_CommitSettingsTransaction();
      }
      catch (Exception exception)
      {
        Logger.LogException(exception);
        return;
      }

      DialogResult = DialogResult.OK;
      // Close is handed to the merger's ExpectUnguardedCallback rather than called from inside
      // this guarded method.
      myTransactionMerger.ExpectUnguardedCallback(() => Close());
    }

    private void OnButtonOkClicked_CommitSettingsTransaction()
    {
      mySettingsStoreTransaction.CommitTransaction();
    }

    /// <summary>
    /// Setting null is allowed. Only a page view unknown to the view store throws, which stops the
    /// change.
    /// </summary>
    private void OnCurrentPage_IsValid(BeforePropertyChangedEventArgs<IOptionsPage> args)
    {
      if (args.HasNew && args.New != null && !myOptionPageViewStore.Contains(args.New))
      {
        throw new InvalidOperationException(String.Format("Trying to set the current page that does not belong to this dialog."));
      }
    }

    /// <summary>
    /// A null new page falls back to the root descriptor. The title is updated at once, while the
    /// breadcrumb and next/previous state are queued on the dispatcher, so they see the dialog
    /// after the current change completes.
    /// </summary>
    private void OnCurrentPage_Navigation(PropertyChangedEventArgs<IOptionsPage> args, OptionPagesTree pagestree)
    {
      var descriptorInvalid = pagestree.RootElement;
      var descriptor = descriptorInvalid;
      if (args.HasNew && args.New != null)
      {
        descriptor = pagestree.GetElementByID(args.New.Id);
      }

      OnCurrentPage_Navigation_DialogTitleText(descriptor);
      JetDispatcher.CurrentDispatcher.BeginInvoke("NavigationToolbar", () => OnCurrentPage_Navigation_Toolbar(descriptor));
      JetDispatcher.CurrentDispatcher.BeginInvoke("NavigationNextPrev", () => OnCurrentPage_Navigation_NextPrev(descriptor));
    }

    private void OnCurrentPage_Navigation_DialogTitleText(OptionsPageDescriptor descriptor)
    {
      // For example, the product name followed by " – " and the page's full path from GetFullPath.
      Text = myProduct.ProductName + " – " + descriptor.GetFullPath();
    }

    /// <summary>
    /// Runs from a queued dispatcher call, so the form may already be disposed by then; the
    /// IsDisposed check covers that.
    /// </summary>
    private void OnCurrentPage_Navigation_NextPrev(OptionsPageDescriptor descriptor)
    {
      if (IsDisposed)
        return;

      var previous = descriptor.TryGetPrevious();
      myToolStripButtonPrevious.Enabled = previous != null;
      // The tooltip names the neighbouring page, or says none exists when the button is disabled.
      myToolStripButtonPrevious.ToolTipText = previous != null
                                                ? "Previous Page – " + previous.Attribute.Name
                                                : "No previous page available";
      var next = descriptor.TryGetNext();
      myToolStripButtonNext.Enabled = next != null;
      myToolStripButtonNext.ToolTipText = next != null
                                            ? "Next Page – " + next.Attribute.Name
                                            : "No next page available";
    }

    /// <summary>
    /// Rebuilds the breadcrumb by walking from the page up through Parent. Because i stays 0, each
    /// ancestor is inserted in front of the previous one. For a current page B under A under the
    /// root, B is inserted, then A before it, then the root, giving root, A, B. Pages with children
    /// become split buttons whose drop-down is filled on first opening, and leaves become plain
    /// buttons. Each Tag holds the page id read by OnNavigationButtonClicked.
    /// </summary>
    private void OnCurrentPage_Navigation_Toolbar(OptionsPageDescriptor descriptor)
    {
      if (IsDisposed)
        return;

      {
        myToolbarNavigation.Items.Clear();

        var i = 0;
        OptionsPageDescriptor current;
        for (current = descriptor; current != null; current = current.Parent)
        {
          ToolStripItem navItem;
          if (current.Children.Count != 0)
          {
            var splitButton = new ToolStripSplitButton();
            splitButton.DropDownOpening += OnNavigationButtonDropDownOpening;
            splitButton.ButtonClick += OnNavigationButtonClicked;
            navItem = splitButton;
          }
          else
          {
            navItem = new ToolStripButton();
            navItem.Click += OnNavigationButtonClicked;
          }

          navItem.Text = current.Attribute.Name;
          navItem.Tag = current.Id;
          navItem.Image = current.GetIcon1();
          myToolbarNavigation.Items.Insert(i, navItem);
        }
      }
    }

    /// <summary>
    /// Subscribed only while the tree is visible. It moves tree focus to the new page's single
    /// node. A null page focuses the first node. The root is excluded from the error because the
    /// tree shows the root's children as its top level, so the root has no node of its own.
    /// </summary>
    private void OnCurrentPage_TreeSelection(PropertyChangedEventArgs<IOptionsPage> args, OptionPagesTree pagesTree)
    {
      if (!args.HasNew)
        return;

      if (args.New == null)
      {
        myTreeView.FocusedNode = myTreeView.FirstNode;
        return;
      }
      IList<TreeModelNode> nodes = myTreeView.Model.GetNodes(pagesTree.GetElementByID(args.New.Id));
      if (nodes.Count == 1)
        myTreeView.ModelFocusedNode = nodes[0];
      else
      {
        if (args.New.Id != pagesTree.RootElement.Id)
          Logger.LogError("The tree is expected to contain exactly one page, but there are {0:N0}.", nodes.Count);
      }
    }

    /// <summary>
    /// Clears the content panel and the child links on every change, including a change to null. It
    /// then rebuilds under a layout suspender. The cue banner step must run last because it checks
    /// whether both the child menu and the content panel ended up empty.
    /// </summary>
    private void OnCurrentPage_View(PropertyChangedEventArgs<IOptionsPage> args, OptionPagesTree pagestree)
    {
      myPanelContent.Controls.Clear();
      myMenuChildPages.Items.Clear();

      if (args.HasNew && args.New != null)
      {
        using (new LayoutSuspender(mySplitTree.Panel2))
        {
          OptionsPageDescriptor descriptor = pagestree.GetElementByID(args.New.Id);
          OnCurrentPage_View_PageTitle(descriptor);
          if(OptionNavigation)
            OnCurrentPage_View_InThisSection(descriptor);
          OnCurrentPage_View_PageControl(args);
          OnCurrentPage_View_NoItemsCueBanner();
        }
      }
    }

    /// <summary>
    /// Adds one underlined link per child page, each tagged with the child's id. The header label
    /// is inserted at index 0, and the menu is shown only when at least one link was added; with no
    /// children, the menu is hidden.
    /// </summary>
    private void OnCurrentPage_View_InThisSection(OptionsPageDescriptor descriptor)
    {
      foreach (var child in descriptor.Children)
      {
        var childPage = new ToolStripMenuItem
                        {
                          Text = child.Attribute.Name,
                          Font = new Font((Font) myFontsManager.DialogFont.Value, FontStyle.Underline),
                          Image = child.GetIcon1(),
                          Margin = new Padding(20, 2, 2, 2),
                          Tag = child.Id,
                        };
        childPage.Click += OnNavigationButtonClicked;
        myMenuChildPages.Items.Add(childPage);
      }

      if (myMenuChildPages.Items.Count > 0)
      {
        myMenuChildPages.Items.Insert(0, myToolStripLabelChildrenTitle);
        myMenuChildPages.Visible = true;
        return;
      }
      myMenuChildPages.Visible = false;
    }

    private void OnCurrentPage_View_NoItemsCueBanner()
    {
      // For example, a leaf page whose Control is null leaves both empty, so the "no items" label
      // fills the content area.
      if (myMenuChildPages.Items.Count == 0 && myPanelContent.Controls.Count == 0)
        myPanelContent.Controls.Add(myLabelNoContent);
    }

    private void OnCurrentPage_View_PageControl(PropertyChangedEventArgs<IOptionsPage> args)
    {
      // Control may be null; the panel then stays empty and the cue banner appears.
      var pageResult = (Control) args.New.Control;
      if (pageResult != null)
      {
        pageResult.Dock = DockStyle.Fill;
        myPanelContent.Controls.Add(pageResult);
      }
    }

    /// <summary>
    /// Builds a color from four values drawn from a Random seeded with the XOR of the two strings'
    /// hash codes. Each pass shifts the result left 8 bits and ORs in a value from 0 to 255, so the
    /// first draw becomes alpha, then red, green and blue. Random repeats its sequence for the same
    /// seed, so within a process the same pair gives the same color.
    /// </summary>
    public static Color GetEditionColor(string seed, string edition)
    {
      var random = new Random(edition.GetHashCode() ^ seed.GetHashCode());
      uint argb = 0U;
      for (var i = 0; i < 4; i++)
      {
        argb <<= 8;
        argb |= (uint) random.Next(256);
      }
      return Color.FromArgb((int) argb);
    }

    /// <summary>
    /// Shows the page name in bold. In internal mode it also appends an "internal" marker, one
    /// colored bar per supported edition followed by the editions in brackets, and the help
    /// keyword. Editions X and Y, for example, produce " ¦¦[X, Y]", with each bar colored by
    /// GetEditionColor.
    /// </summary>
    private void OnCurrentPage_View_PageTitle(OptionsPageDescriptor descriptor)
    {
      var richText = new RichText.RichText(descriptor.Attribute.Name, new TextStyle(FontStyle.Bold, SystemColors.ControlLightLight));
      if (myIsInInternalMode == InternalMode.InternalMode)
      {
        if (descriptor.Attribute.Internal)
        {
          richText.Append(" •", new TextStyle(FontStyle.Bold, Color.Lime));
          richText.Append("(", new TextStyle(FontStyle.Regular, SystemColors.ControlLight));
          richText.Append("internal", new TextStyle(FontStyle.Italic, SystemColors.ControlLight));
          richText.Append(")", new TextStyle(FontStyle.Regular, SystemColors.ControlLight));
        }
        {
          var supportedEditions = descriptor.Attribute.SupportedEditions;
          if (supportedEditions != null)
          {
            richText.Append(" ", TextStyle.Default);
            foreach (var editions in supportedEditions)
              richText.Append("¦", new TextStyle(FontStyle.Bold, GetEditionColor("ReSharper", editions)));
            richText.Append("[", new TextStyle(FontStyle.Regular, SystemColors.ControlLight));
            {
              // Joins the edition names with ", " and adds a separator only before the second and
              // later names.
              var stringBuilder = new StringBuilder();
              foreach (var editions in supportedEditions)
              {
                if (stringBuilder.Length > 0)
                  stringBuilder.Append(", ");
                stringBuilder.Append(editions);
              }
              richText.Append(stringBuilder.ToString(), new TextStyle(FontStyle.Italic, SystemColors.ControlLight));
            }
            richText.Append("]", new TextStyle(FontStyle.Regular, SystemColors.ControlLight));
          }
        }
        {
          var helpKeyword = descriptor.Attribute.HelpKeyword;
          if (helpKeyword != null)
            richText.Append(String.Format(" [f1:{0}]", helpKeyword), new TextStyle(FontStyle.Regular,
              SystemColors.ControlLight));
        }
      }
      myLabelOptionsPageTitle.RichText = richText;
    }

    /// <summary>
    /// Shared by breadcrumb buttons, split-button drop-down items and child-page links.
    /// ToolStripItem is not a Control, so both casts are tried, and the page id is read from Tag. A
    /// sender without a string Tag is ignored. The page switch runs through the merger under the
    /// "GotoPage" name.
    /// </summary>
    private void OnNavigationButtonClicked(object sender, EventArgs e)
    {
      try
      {
        string id = null;
        var control = sender as Control;
        if (control != null)
          id = control.Tag as string;
        var toolStripItem = sender as ToolStripItem;
        if (toolStripItem != null)
          id = toolStripItem.Tag as string;
        if (id == null)
          return;

        myTransactionMerger
          .ExecuteOrQueueOrMerge(myLifetime,
            "GotoPage",
            () => { 
              CurrentPage = myOptionPageViewStore.GetPageView(myPagesTree.GetElementByID(id));
            });
      }
      catch (Exception exception)
      {
        Logger.LogException(exception);
      }
    }

    /// <summary>
    /// Fills a breadcrumb split button's drop-down only on its first opening, since a non-empty
    /// list returns early. It walks up from the current page to find which child of this button's
    /// page lies on the current path, and marks that entry checked and bold. For the path root, A,
    /// B, C with the button for A, the marked child is B.
    /// </summary>
    private void OnNavigationButtonDropDownOpening(object sender, EventArgs e)
    {
      try
      {
        var btn = sender as ToolStripSplitButton;
        if (btn == null)
          return;
        if (btn.DropDownItems.Count != 0)
          return;
        var id = btn.Tag as string;
        if (id == null)
          return;
        OptionsPageDescriptor descriptor = myPagesTree.GetElementByID(id);
        OptionsPageDescriptor childOnCurrentPath = null;
        OptionsPageDescriptor ancestor;
        for (ancestor = myPagesTree.GetElementByID(CurrentPage.Id); ancestor != null; ancestor = ancestor.Parent)
        {
          if (ancestor.Parent == descriptor)
          {
            childOnCurrentPath = ancestor;
            break;
          }
        }
        foreach (var current in descriptor.Children)
        {
          var menuItem = new ToolStripMenuItem
                           {
                             Text = current.Attribute.Name,
                             Tag = current.Id,
                             Image = current.GetIcon1()
                           };
          if (current == childOnCurrentPath)
          {
            menuItem.Checked = true;
            menuItem.Font = new Font(menuItem.Font, FontStyle.Bold);
          }
          menuItem.Click += OnNavigationButtonClicked;
          btn.DropDownItems.Add(menuItem);
        }
      }
      catch (Exception exception)
      {
        Logger.LogException(exception);
      }
    }

    /// <summary>
    /// Snaps widths between 1 and 9 to 0. For example, dragging to 6 gives 0 and unchecks the tree
    /// button, while 10 stays open.
    /// </summary>
    private void OnSplitTreeSplitterMoved(object sender, SplitterEventArgs e)
    {
      try
      {
        if (mySplitTree.SplitterDistance > 0 && mySplitTree.SplitterDistance < SplitterDistanceThreshold)
          mySplitTree.SplitterDistance = 0;
        myToolStripButtonTree.Checked = mySplitTree.SplitterDistance > 0;
      }
      catch (Exception exception)
      {
        Logger.LogException(exception);
      }
    }

    private void OnToolStripButtonBackClicked(object sender, EventArgs e)
    {
      try
      {
        myHistory.GoBack();
      }
      catch (Exception exception)
      {
        Logger.LogException(exception);
      }
    }

    /// <summary>
    /// Moves to the page after the current one as given by TryGetNext. It does nothing when there
    /// is no next page, and the switch goes through the merger.
    /// </summary>
    private void OnToolStripButtonNextClicked(object sender, EventArgs e)
    {
      try
      {
        var descriptorNext = myPagesTree.GetElementByID(CurrentPage.Id).TryGetNext();
        if (descriptorNext == null)
          return;
        myTransactionMerger
          .ExecuteOrQueueOrMerge(myLifetime,
            "GotoPage",
            () => { 
              CurrentPage = myOptionPageViewStore.GetPageView(descriptorNext);
            });
      }
      catch (Exception exception)
      {
        Logger.LogException(exception);
      }
    }

    /// <summary>
    /// Mirrors Next using TryGetPrevious.
    /// </summary>
    private void OnToolStripButtonPreviousClicked(object sender, EventArgs e)
    {
      try
      {
        var descriptorPrev = myPagesTree.GetElementByID(CurrentPage.Id).TryGetPrevious();
        if (descriptorPrev == null)
          return;
        myTransactionMerger
          .ExecuteOrQueueOrMerge(myLifetime,
            "GotoPage",
            () => { 
              CurrentPage = myOptionPageViewStore.GetPageView(descriptorPrev);
            });
      }
      catch (Exception exception)
      {
        Logger.LogException(exception);
      }
    }

    /// <summary>
    /// Toggles the tree pane. A width of 0 becomes 200, and a width of 180 becomes 0. Any width
    /// under 10 counts as closed, so it reopens at 200.
    /// </summary>
    private void OnToolStripButtonTreeClicked(object sender, EventArgs e)
    {
      try
      {
        mySplitTree.SplitterDistance = mySplitTree.SplitterDistance < SplitterDistanceThreshold ? 200 : 0;
      }
      catch (Exception exception)
      {
        Logger.LogException(exception);
      }
    }

    /// <summary>
    /// Focus changes can arrive from any context, so the handler only queues work on the merger.
    /// The actual lookup runs guarded inside the merged callback. A null result, when nothing is
    /// focused or the node is not a page such as a section, leaves the current page unchanged.
    /// </summary>
    [Guard(Rgc.Any)]
    private void OnTreeViewSelectionChanged(object sender, EventArgs e)
    {
      try
      {
        myTransactionMerger
          .ExecuteOrQueueOrMerge(myLifetime,
            "GotoPageOnTreeSel",
            () =>
            {
              CurrentPage = OnTreeViewSelectionChanged_GetPageToSelect() ?? CurrentPage;
            });
      }
      catch (Exception exception)
      {
        Logger.LogException(exception);
      }
    }

    [Guard(Rgc.Guarded)]
    private IOptionsPage OnTreeViewSelectionChanged_GetPageToSelect()
    {
      var focusedNode = myTreeView.FocusedNode;
      if (focusedNode == null)
        return null;
      // Section nodes carry a descriptor that is not an OptionsPageDescriptor, so the cast yields
      // null for them.
      var pageToSelect = focusedNode.ToModel().DataValue as OptionsPageDescriptor;
      if (pageToSelect == null)
        return null;
      return myOptionPageViewStore.GetPageView(pageToSelect);
    }

    /// <summary>
    /// When the tree is shown, it refreshes the model and wires focus-to-page and page-to-focus
    /// tracking. The page-to-focus subscription lives in the nested lifetime, which is terminated
    /// when the tree is hidden.
    /// </summary>
    private void OnTreeViewVisibleChanged(object sender, EventArgs e)
    {
      try
      {
        if (myTreeView.Visible)
        {
          myTreeView.Model.Update();
          myTreeView.FocusedNodeChanged += OnTreeViewSelectionChanged;
          CurrentPageProperty.Change.Advise(myDisposablesTreeViewVisible.Lifetime,
            args => OnCurrentPage_TreeSelection(args, myPagesTree));
        }
        else
          myDisposablesTreeViewVisible.Terminate();
      }
      catch (Exception exception)
      {
        Logger.LogException(exception);
      }
    }

    /// <summary>
    /// Lifetime termination is queued through the merger instead of running inline. Ending
    /// myLifetime tears down the transactions, properties, subscriptions and window frames
    /// registered on it.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing)
        myTransactionMerger
          .ExecuteOrQueueOrMerge(myLifetime,
            "TerminateOptionsDialogLifetime",
            () => { 
              myLifetimeDefinition.Terminate();
            });

      base.Dispose(disposing);
    }

    protected override void OnClosing(CancelEventArgs e)
    {
      try
      {
        // Exceptions from Closing handlers are logged so they cannot break the closing sequence.
        base.OnClosing(e);
      }
      catch (Exception exception)
      {
        Logger.LogException(exception);
      }
    }

    protected override void OnClosed(EventArgs e)
    {
      // Disposes the form once it has closed. That reaches the Dispose override above and ends the
      // dialog's lifetime.
      if (!IsDisposed)
        base.Dispose();
    }

    protected override void OnHelpButtonClicked(CancelEventArgs e)
    {
      // Show help for the current page, or the default help keyword if the page doesn't explicitly have one
      var currentPage = myPagesTree.GetElementByID(CurrentPage.Id);
      var helpKeyword = currentPage.Attribute.HelpKeyword;
      if (string.IsNullOrEmpty(helpKeyword))
        helpKeyword = DefaultHelpKeyword;
      // The help is shown as product help under the chosen keyword.
      myHelpSystem.ShowHelp(helpKeyword, HelpSystem.HelpKind.Product);
    }

    /// <summary>
    /// KeyPreview is set in InitControls, so the form sees these keys before the focused control.
    /// Alt with Up, Down, Left or Right maps to Previous, Next, Back and Forward. The base handler
    /// is still called afterwards.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
      try
      {
        switch (e.KeyData)
        {
          case Keys.Alt | Keys.Up:
            OnToolStripButtonPreviousClicked(this, EventArgs.Empty);
            e.Handled = true;
            break;
          case Keys.Alt | Keys.Down:
            OnToolStripButtonNextClicked(this, EventArgs.Empty);
            e.Handled = true;
            break;
          case Keys.Alt | Keys.Left:
            OnToolStripButtonBackClicked(this, EventArgs.Empty);
            e.Handled = true;
            break;
          case Keys.Alt | Keys.Right:
            OnToolStripButtonForwardClicked(this, EventArgs.Empty);
            e.Handled = true;
            break;
        }
        base.OnKeyDown(e);
      }
      catch (Exception exception)
      {
        Logger.LogException(exception);
      }
    }

    /// <summary>
    /// Returns one cached WindowFrame per page, created on first request and disposed with the
    /// dialog. It is attached to this form only if the page has a control. A switch request from
    /// the frame makes that page current through the merger. The frame's IsVisibleOnScreen follows
    /// whether the page is the current one.
    /// </summary>
    public WindowFrame GetOptionsPageWindowFrame([NotNull] IOptionsPage page)
    {
      if (page == null)
      {
        throw new ArgumentNullException("page");
      }
      // ReSharper disable ImplicitlyCapturedClosure
      return myMapPageWindowFrames.GetOrCreateValue(page, delegate()
      {
        var windowFrame = new WindowFrame();
        if (page.Control != null)
        {
          windowFrame.AttachToHwndStatic(this);
        }
        myLifetime.AddDispose(windowFrame);
        windowFrame.SwitchToFrameRequested.Advise(
          windowFrame.Disposables,
          delegate
          {
            myTransactionMerger
              .ExecuteOrQueueOrMerge(myLifetime, 
                "SetCurrentPage",
                () => { 
                  CurrentPageProperty
                    .SetValue(page);
                });
          });
        CurrentPageProperty.Select(myLifetime, "IsCurPage", delegate(IOptionsPage pageCur)
        {
          return pageCur == page;
        })
          .FlowIntoGuarded_NoReplay(windowFrame.Disposables, windowFrame.IsVisibleOnScreen, myInvocator.ReentrancyGuard);

        return windowFrame;
      });
      // ReSharper restore ImplicitlyCapturedClosure
    }

    /// <summary>
    /// A null id throws. Otherwise the id is resolved to a descriptor and then to its view from the
    /// store.
    /// </summary>
    public IOptionsPage GetPage([CanBeNull] string id)
    {
      if (id == null)
      {
        throw new ArgumentNullException("id");
      }
      return myOptionPageViewStore.GetPageView(myPagesTree.GetElementByID(id));
    }

    /// <summary>
    /// Setting goes through CurrentPageProperty, so the membership check and all change handlers
    /// run. A view that does not belong to this dialog throws.
    /// </summary>
    [NotNull]
    public IOptionsPage CurrentPage
    {
      get
      {
        return CurrentPageProperty.GetValue();
      }
      set
      {
        CurrentPageProperty.SetValue(value);
      }
    }

    public OptionsSettingsStore SettingsStoreTransaction
    {
      get { return mySettingsStoreTransactionWrapped; }
    }

    public OptionsSettingsSmartContext SettingsStoreSmartContext
    {
      get { return mySettingsStoreSmartContext; }
    }

    /// <summary>
    /// Tree behavior for the options tree: root nodes cannot be collapsed, every node starts
    /// expanded, and GuardActions is off.
    /// </summary>
    private class TreeViewController : JetBrains.UI.TreeView.TreeViewController
    {
      public TreeViewController()
      {
        RootNodesCollapsable = false;
      }

      public override bool ExpandNodeInitially(TreeModelNode modelNode)
      {
        return true;
      }

      public override bool GuardActions
      {
        get { return false; }
      }
    }

    /// <summary>
    /// Linear page-id history with a cursor. Index is the only driving value. IsBackEnabled,
    /// IsForwardEnabled and CurrentPageId are derived from it through FlowInto, and only GoBack and
    /// GoTo change it.
    /// </summary>
    public class History
    {
      /// <summary>
      /// Caps the list. When GoTo leaves 65 entries, the oldest one is removed.
      /// </summary>
      public static readonly int MaximumHistoryDepth = 64;
        [NotNull] private readonly List<string> myPageHistoryList = new List<string>();
        [NotNull] public readonly Property<bool> IsBackEnabled;
        [NotNull] public readonly Property<string> CurrentPageId;
        [NotNull] public readonly Property<bool> IsForwardEnabled;
        [NotNull] public readonly Property<int> Index;

        public History(Lifetime lifetime)
        {
          // -1 marks an empty history, so the first GoTo inserts at 0 and sets Index to 0.
          Index = new Property<int>(lifetime, "Index") { Value = -1 };
          IsForwardEnabled = new Property<bool>(lifetime, "ForwardEnabled") { Value = false };
          CurrentPageId = new Property<string>(lifetime, "Current Page ID") { Value = "" };
          IsBackEnabled = new Property<bool>(lifetime, "BackEnabled") { Value = false };
          Index.FlowInto(lifetime, IsBackEnabled, delegate(int value)
          {
            // Back is available once there is an entry before the cursor, that is, Index 1 or
            // more.
            return value > 0;
          });
          Index.FlowInto(lifetime, IsForwardEnabled, delegate(int value)
          {
            // Forward is available when entries exist past the cursor. The value is recomputed
            // only when Index changes.
            return value < myPageHistoryList.Count - 1;
          });
          Index.FlowInto(lifetime, CurrentPageId, delegate(int value)
          {
              // An index outside the list maps to an empty id.
              return value >= 0 && value < myPageHistoryList.Count ? myPageHistoryList[value] : "";
          });
        }

        /// <summary>
        /// Does nothing at the oldest entry. Otherwise the lowered Index updates the derived
        /// properties.
        /// </summary>
        public void GoBack()
        {
            if (Index.Value > 0)
            {
                Index.Value--;
            }
        }

        /// <summary>
        /// Records a visit to a page. Everything after the cursor is dropped, the new id is
        /// appended, the list is trimmed to MaximumHistoryDepth from the front, and the cursor
        /// moves to the end.
        /// </summary>
        public void GoTo(string id)
        {
          var insertAt = Index.Value + 1;
          if (insertAt < 0 && insertAt > myPageHistoryList.Count)
          {
              Logger.LogError("The history index is invalid against the list, {0} does not fall within [0…{1}]. The history has been reset.", insertAt, myPageHistoryList.Count);
              myPageHistoryList.Clear();
              insertAt = 0;
          }
          // Insert at the slot after the current index, then drop everything beyond it, so going
          // to a new page discards the forward entries. With [A,B,C] at index 0, going to D gives
          // insertAt 1, then [A,D,B,C], then [A,D].
          myPageHistoryList.Insert(insertAt, id);
          myPageHistoryList.RemoveRange(insertAt + 1, myPageHistoryList.Count - (insertAt + 1));
          // For example, with 64 entries and the cursor on the last one, inserting gives 65
          // entries. The first one is removed, leaving 64, and Index becomes 63.
          if (myPageHistoryList.Count - MaximumHistoryDepth > 0)
          {
              myPageHistoryList.RemoveRange(0, myPageHistoryList.Count - MaximumHistoryDepth);
          }
          // The cursor moves to the newest entry, which updates the Back, Forward and current-id
          // properties.
          Index.Value = myPageHistoryList.Count - 1;
        }
    }
  }
}
