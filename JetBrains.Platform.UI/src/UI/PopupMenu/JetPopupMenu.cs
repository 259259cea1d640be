/*
 * JetPopupMenu drives a popup menu whose items are arbitrary caller-supplied keys. Callers fill
 * ItemKeys, describe each key through DescribeItem and react to ItemClicked, ItemExpanded and
 * ItemDeleted. Each show nests a show lifetime inside the constructor's lifetime and, inside that,
 * a view lifetime. Within these it bridges keys into menu items, builds a document, a view and a
 * popup window controller, and opens submenus recursively on the same view hierarchy.
 * myMenuDocument, myMenuView and myPopupWindow are set only while a menu is shown. When an
 * IThreading is given, calls must come from its dispatcher thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.Application.Settings;
using JetBrains.CommonControls;
using JetBrains.DataFlow;
using JetBrains.DataFlow.StandardPreconditions;
using JetBrains.Threading;
using JetBrains.UI.Application;
using JetBrains.UI.PopupMenu.Impl;
using JetBrains.UI.PopupWindowManager;
using JetBrains.UI.Theming;
using JetBrains.UI.Tooltips;
using JetBrains.UI.resources;
using JetBrains.Util;
using JetBrains.Util.Special;

namespace JetBrains.UI.PopupMenu
{
  public class JetPopupMenu
  {
    internal static readonly bool OptionTrace = false;

    /// <summary>
    /// Sums the outer border, the title margin and the caption padding, then converts the result to
    /// a Point, giving the caption's offset from the menu's corner.
    /// </summary>
    public static Point CaptionLocation { get { return (Point)(JetPopupMenuView.Dim.SimpleBorder + JetPopupMenuTitleView.Dim.Margin + JetPopupMenuTitleView.Dim.CaptionPadding); } }

    /// <summary>
    /// These three fields are assigned in ShowCore and reset to null when the show or view lifetime
    /// ends, so a non-null view means the menu is currently shown.
    /// </summary>
    protected JetPopupMenuDoc myMenuDocument;
    protected JetPopupMenuView myMenuView;
    protected IPopupWindow myPopupWindow;

    [NotNull] private readonly IProperty<IWindowlessControl> myCaption = new Property<IWindowlessControl>("Caption");
    [NotNull] private readonly ISignal<ItemExpandedEventArgs> myItemExpanded = new Signal<ItemExpandedEventArgs>("ItemExpanded");
    [NotNull] private readonly IListEvents<object> myItemKeys = new ListEvents<object>("ItemKeys");
    /// <summary>
    /// Token that SelectedItemKey is locked with during a show; only code holding it, here the
    /// FlowIntoReadonly binding, can still write the selected key.
    /// </summary>
    private readonly ReadonlyToken myReadonlyCookie = new ReadonlyToken("JetPopupMenu");

    [CanBeNull] private readonly ISettingsStore mySettingsStore;
    [NotNull] protected readonly IListEvents<IToolBarItemInfo> myToolbarButtons = new ListEvents<IToolBarItemInfo>("ToolbarButtons");
    [CanBeNull] private readonly ITooltipManager myTooltipManager;
    [CanBeNull] private readonly IThreading myInvocator;
    [CanBeNull] private readonly IWin32Window myOwnerWindow;
    /// <summary>
    /// Outer lifetime; every show lifetime and the early no-items tooltip are nested in it.
    /// </summary>
    [NotNull] private readonly Lifetime myLifetimeLimitOnly;
    private readonly IIsApplicationActiveState myIsApplicationActiveState;

    [CanBeNull] public readonly WindowsMessageHookManager WindowsMessageHookManager;

    [CanBeNull] private readonly PopupWindowManager.PopupWindowManager myPopupWindowManager;

    [NotNull] public readonly Signal<DescribeItemEventArgs> DescribeItem = new Signal<DescribeItemEventArgs>("DescribeItem");

    [NotNull] public readonly Signal<object> ItemClicked = new Signal<object>("ItemClicked");

    [NotNull] public readonly Signal<ApproveItemEventArgs> ItemDeleted = new Signal<ApproveItemEventArgs>("ItemDeleted");

    public readonly Property<KeyboardAccelerationFlags> KeyboardAcceleration =
      new Property<KeyboardAccelerationFlags>("KeyboardAcceleration", KeyboardAccelerationFlags.Mnemonics).EnsureEnum();

    public readonly IProperty<object> SelectedItemKey = new Property<object>("SelectedItemKey");

    [NotNull] private readonly ITheming myTheming;

    protected bool myCloseOnExecute = true;

    [NotNull] protected IWindowlessControl myNoItemsBanner = WindowlessControl.Create(StringTable.JetPopupMenuNoItemsBanner);

    /// <summary>
    /// Only lifetime, application-active state and theming are required. A null tooltip manager
    /// disables all show cutoffs, and a null invocator disables the thread check.
    /// </summary>
    public JetPopupMenu ([NotNull] Lifetime lifetime, [NotNull] IIsApplicationActiveState isApplicationActiveState,
                         [CanBeNull] ISettingsStore settingsStore,
                         [CanBeNull] ITooltipManager tooltipman, [NotNull] ITheming theming, [CanBeNull] IThreading invocator,
                         [CanBeNull] IWin32Window ownerwin, [CanBeNull] WindowsMessageHookManager windowsMessageHookManager,
                         [CanBeNull] PopupWindowManager.PopupWindowManager popupWindowManager)
    {
      if (isApplicationActiveState == null) throw new ArgumentNullException("isApplicationActiveState");
      if (theming == null) throw new ArgumentNullException("theming");
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      myLifetimeLimitOnly = lifetime;

      myInvocator = invocator;
      mySettingsStore = settingsStore;
      myTooltipManager = tooltipman;
      myOwnerWindow = ownerwin;
      myIsApplicationActiveState = isApplicationActiveState;
      WindowsMessageHookManager = windowsMessageHookManager;
      myPopupWindowManager = popupWindowManager;
      myTheming = theming;
    }

    public IProperty<IWindowlessControl> Caption
    {
      get { return myCaption; }
    }

    public readonly IProperty<bool> myCaptureMouseInitially = new Property<bool>("CaptureMouseInitially");

    public IProperty<bool> CaptureMouseInitially
    {
      get { return myCaptureMouseInitially; }
    }

    public bool CloseOnExecute
    {
      get { return myCloseOnExecute; }
      set { myCloseOnExecute = value; }
    }

    [CanBeNull]
    public JetPopupMenuDoc Document
    {
      get { return myMenuDocument; }
    }

    public ISignal<ItemExpandedEventArgs> ItemExpanded
    {
      get { return myItemExpanded; }
    }

    public IListEvents<object> ItemKeys
    {
      get { return myItemKeys; }
    }

    [NotNull]
    public IWindowlessControl NoItemsBanner
    {
      get { return myNoItemsBanner; }
      set
      {
        if (value == null) throw new ArgumentNullException("value");
        myNoItemsBanner = value;
      }
    }

    [CanBeNull]
    public IPopupWindowContext PopupWindowContext { get; set; }

    [CanBeNull]
    public PopupWindowContextSource PopupWindowContextSource { get; set; }

    public IListEvents<IToolBarItemInfo> ToolbarButtons
    {
      get
      {
        CheckThread();
        return myToolbarButtons;
      }
    }

    public bool Visible
    {
      get
      {
        CheckThread();
        return myMenuView != null && myMenuView.Visible;
      }
      set
      {
        CheckThread();
        // Returns early when the value is unchanged, so setting true on a visible menu does not
        // reach the "already visible" exception in ShowCore; hiding goes through the popup window,
        // whose view lifetime then clears the fields.
        if (value == Visible) return;
        if (value)
          Show();
        else
          myPopupWindow.HideWindow();
      }
    }

    public void CaptureIfMouseDown ()
    {
      // True when the left or right button is held at call time, letting a menu opened by a mouse
      // press take mouse capture right away.
      CaptureMouseInitially.Value = Control.MouseButtons.HasFlag(MouseButtons.Left) || Control.MouseButtons.HasFlag(MouseButtons.Right);
    }

    /// <summary>
    /// The handlers are advised on the eternal lifetime, so they outlive any single show, and each
    /// call adds another set of them alongside the appended keys.
    /// </summary>
    public void SetItems (params SimpleMenuItem[] menuitems)
    {
      var lifetimeEternal = EternalLifetime.Instance;

      ItemKeys.AddRange(menuitems);
      DescribeItem.Advise(lifetimeEternal, args => GeneralUtil.WithNotNull(args.Key as SimpleMenuItem, item => item.Describe(args.Descriptor)));
      ItemClicked.Advise(lifetimeEternal, key => GeneralUtil.WithNotNull(key as SimpleMenuItem, item => item.Executed.Fire()));
      ItemExpanded.Advise(lifetimeEternal, args => GeneralUtil.WithNotNull(args.Key as SimpleMenuItem, item => item.Expanded.Fire(args)));
    }

    public void Show (LifetimeDefinition lifetimeDefitionOptional = null)
    {
      // Default mode: when there are no keys, a tooltip banner is shown instead of a menu.
      ShowCore(ShowWhen.NoItemsBannerIfNoItems, lifetimeDefitionOptional);
    }

    public void Show (ShowWhen when, LifetimeDefinition lifetimeDefitionOptional = null)
    {
      ShowCore(when, lifetimeDefitionOptional);
    }

    /// <summary>
    /// Flags can be combined; the value 0, used for submenus, disables every cutoff.
    /// </summary>
    [Flags]
    public enum ShowWhen
    {
      NoItemsBannerIfNoItems = 1,
      NoItemsBannerIfNoEnabledItems = 2,
      AutoExecuteIfSingleItem = 4,
      AutoExecuteIfSingleEnabledItem = 8
    }

    private void ShowCore (ShowWhen when, LifetimeDefinition lifetimeDefitionOptional = null,
                           [CanBeNull] JetPopupMenuViewHierarchy hierarchy = null)
    {
      CheckThread();
      // Only one show per instance at a time.
      if (myMenuView != null) throw new InvalidOperationException(StringTable.MenuAlreadyVisible);

      // Everything advised on lifeShow below is removed when defShow terminates.
      myLifetimeLimitOnly.Define("JetPopupMenu::Show", (defShow, lifeShow) =>
      {
        // Ties the caller's definition and defShow together, which lets ShowModal wait until the
        // menu closes.
        if (lifetimeDefitionOptional != null)
          Lifetimes.Synchronize(lifetimeDefitionOptional, defShow);

        // While shown, adding or removing a null key throws.
        ItemKeys.BeforeAddRemove.Advise(lifeShow, args =>
        {
          if (args.Value == null)
            throw new ValidationException(StringTable.MenuItemKeyMustBeNonNull);
        });
        // From here on, outside code can only read SelectedItemKey.
        SelectedItemKey.EnsureReadonly(myReadonlyCookie);

        // Checked before any key is described, so an empty key list never builds a document or
        // view.
        if (ShowCore_CutoffEarly(when, ItemKeys))
        {
          defShow.Terminate();
          return;
        }

        // Set when an executed item should close the menu. The view is torn down first, but
        // defShow is terminated only after ItemClicked handlers have run, so during those handlers
        // lifeShow is alive and myMenuDocument still set.
        bool isPendingAutoCloseOnExecute = false;
        // Terminating defShow also ends the view, and the view's end (for example the user closing
        // it) ends defShow unless an execute is pending. In that case the execute handler ends
        // defShow itself.
        var defShowView = lifeShow.Define("JetPopupMenu.View"); // New scope for the menu's lifetime, wipe out after it is closed
        defShow.Lifetime.AddAction(() =>
        {
          defShowView.Terminate();
          myMenuDocument = null;
        });
        defShowView.Lifetime.AddAction(() =>
        {
          myMenuView = null;
          myPopupWindow = null;
          if (!isPendingAutoCloseOnExecute)
            defShow.Terminate();
        });

        // Source of the menu items; it also reports execute, delete and expand requests coming
        // back from the view.
        var items = new MenuItemsFilter(lifeShow, "JetPopupMenuItems");
        items.IncomingExecute.Advise(lifeShow, item =>
        {
          if (CloseOnExecute)
          {
            isPendingAutoCloseOnExecute = true;
            defShowView.Terminate();
          }
          ItemClicked.Fire(item.Key);
          if (isPendingAutoCloseOnExecute)
            defShow.Terminate();
        });
        items.IncomingDelete.Advise(lifeShow, OnMenuItemDeleted);
        // Each key becomes a JetPopupMenuItem whose descriptor is filled by DescribeItem
        // subscribers, so style and text come from the caller, not from the key.
        ItemKeys.BridgeInto(lifeShow, items.OutputItems, key =>
        {
          var args = new DescribeItemEventArgs(this, key, new MenuItemDescriptor(key));
          DescribeItem.Fire(args);
          return new JetPopupMenuItem(key, args.Descriptor);
        });

        // Runs after description, because enabled state is known only from the descriptors.
        if (ShowCore_CutoffLate(when, items.OutputItems))
        {
          defShow.Terminate();
          return;
        }

        myMenuDocument = new JetPopupMenuDoc(lifeShow, mySettingsStore);
        // The items filter is inserted at index 0, ahead of the quick-search filter added just
        // before it.
        var quickSearch = myMenuDocument.QuickSearch.CreateFilter();
        myMenuDocument.ItemsContainer.Filters.Add(quickSearch);
        myMenuDocument.ItemsContainer.Filters.Insert(0, items);

        // The document's selection is mirrored into SelectedItemKey as the item's key, or null
        // when nothing is selected.
        myMenuDocument.SelectedItem.FlowIntoReadonly(lifeShow, SelectedItemKey, arg => arg == null ? null : arg.Key, myReadonlyCookie);
        ToolbarButtons.FlowInto(lifeShow, myMenuDocument.ToolbarButtons);
        // Mnemonics are watched only if the flag equals Mnemonics at show time; later changes
        // still flow into the document but do not start watching.
        if (KeyboardAcceleration.Value == KeyboardAccelerationFlags.Mnemonics)
          myMenuDocument.Mnemonics.Watch(lifeShow, items.OutputItems);
        KeyboardAcceleration.FlowInto(lifeShow, myMenuDocument.KeyboardAcceleration);

        // the View
        myMenuView = new JetPopupMenuView(defShowView, myMenuDocument, myTooltipManager, mySettingsStore,
                                          myOwnerWindow, WindowsMessageHookManager, myTheming);
        Caption.FlowInto(lifeShow, myMenuView.Caption);
        CaptureMouseInitially.FlowInto(lifeShow, myMenuView.CaptureMouseInitially);

        // Resolved once per show and reused by every submenu of this menu.
        var popupWindowContext = GetOrCreatePopupWindowContext(lifeShow);
        // The top-level menu creates the hierarchy, and submenus register their views as children
        // of the one passed in.
        if (hierarchy == null)
          hierarchy = new JetPopupMenuViewHierarchy(defShowView, myMenuView);
        else
          hierarchy.AddChildMenu(defShowView, myMenuView);

        // submenu
        items.IncomingExpand.Advise(lifeShow, itemExpanded =>
        {
          // Each expansion gets its own lifetime under lifeShow. The child menu uses this view as
          // its owner window and is docked to the expanded item's rectangle, with seven candidate
          // anchorings: far-outside ones first, then near-outside ones, then a fully centered one
          // last.
          lifeShow.Define("JetPopupMenu::Show/Submenu", (defExpanded, lifeExpanded) =>
          {
            var actionmenu = new JetPopupMenu(lifeExpanded, myIsApplicationActiveState, mySettingsStore, myTooltipManager, myTheming, myInvocator,
                                              myMenuView, WindowsMessageHookManager, myPopupWindowManager);
            actionmenu.CaptureIfMouseDown();
            actionmenu.PopupWindowContext = popupWindowContext.OverrideLayouter(lifeExpanded, lifeExpandedLayouter =>
              new DockingLayouter(lifeExpandedLayouter, myMenuView.Mainpart.CreateItemAnchoringRect(lifeExpandedLayouter, itemExpanded, WindowsMessageHookManager),
                                  new[]
                                  {
                                    new Anchoring2D(Anchoring.FarOutside, Anchoring.NearInside),
                                    new Anchoring2D(Anchoring.FarOutside, Anchoring.FarInside),
                                    new Anchoring2D(Anchoring.NearOutside, Anchoring.NearInside),
                                    new Anchoring2D(Anchoring.NearOutside, Anchoring.FarInside),
                                    new Anchoring2D(Anchoring.FarOutside, Anchoring.Center),
                                    new Anchoring2D(Anchoring.NearOutside, Anchoring.Center),
                                    new Anchoring2D(Anchoring.Center, Anchoring.Center)
                                  }));
            // Fired before the submenu is shown so subscribers can fill actionmenu's ItemKeys and
            // handlers.
            ItemExpanded.Fire(new ItemExpandedEventArgs(lifeExpanded, this, itemExpanded.Key, actionmenu));
            // Shown with no ShowWhen flags, so an empty submenu is not replaced by a banner.
            // Passing defExpanded means closing the submenu ends its expansion lifetime.
            actionmenu.ShowCore(0, defExpanded, hierarchy);
          });
        });

        // the Window
        myPopupWindow = new PopupFormController(defShowView, myMenuView, popupWindowContext,
                                                HideFlags.Escape | HideFlags.SelectionChanged | HideFlags.FocusLoss,
                                                true,
                                                new PopupWindowMutex(),
                                                myIsApplicationActiveState,
                                                WindowsMessageHookManager != null ? WindowsMessageHookManager.WindowsMessageHook : null,
                                                myPopupWindowManager)
        {
          HideMethod = FormHideMethod.Closing
        };

        // The controller hides on Escape, selection change or focus loss. If callbacks during
        // ShowWindow closed the view, its lifetime action has already nulled myPopupWindow, and
        // the following check terminates the view scope explicitly.
        myPopupWindow.ShowWindow();

        // public callbacks could have caused the menu to cancel right away
        if (myPopupWindow == null) defShowView.Terminate();
      });
    }

    public void ShowIfMultiple (LifetimeDefinition lifetimeDefitionOptional = null)
    {
      // A single enabled item is executed through ItemClicked without opening a menu.
      ShowCore(ShowWhen.NoItemsBannerIfNoItems | ShowWhen.AutoExecuteIfSingleItem, lifetimeDefitionOptional);
    }

    public void ShowModal (ShowWhen when, LifetimeDefinition lifetimeDefitionOptional = null)
    {
      // Runs inside a fresh eternal-rooted lifetime and pumps the dispatcher with no timeout until
      // that lifetime ends. The menu closing ends it because ShowCore is given this definition.
      EternalLifetime.Instance.Define("JetPopupMenu::ShowModal", (definition, lifetime) =>
      {
        if (lifetimeDefitionOptional != null)
          Lifetimes.Synchronize(definition, lifetimeDefitionOptional);

        ShowCore(when, definition);
        JetDispatcher.Run(() => !lifetime.IsTerminated, TimeSpan.MaxValue, true);
      });
    }

    /// <summary> Ensures that Visible may be called on the current thread. </summary>
    protected void CheckThread ()
    {
      // Without an invocator, any thread is accepted.
      if (myInvocator != null && Thread.CurrentThread != myInvocator.Dispatcher.Thread)
        throw new ThreadStateException(StringTable.JetPopupMenuMainThread);
    }

    /// <summary>
    /// Subscribers decide through Approved; if none approves, the key stays. Removing the key from
    /// ItemKeys removes the bridged item from the open menu.
    /// </summary>
    private void OnMenuItemDeleted ([NotNull] JetPopupMenuItem item)
    {
      if (item == null) throw new ArgumentNullException("item");
      var key = item.Key;
      if (key == null) throw new InvalidOperationException(StringTable.MenuItemKeyMustBeNonNull);

      var args = new ApproveItemEventArgs(this, key);
      ItemDeleted.Fire(args);
      if (args.Approved)
        ItemKeys.Remove(key);
    }

    /// <summary> If the method returns true, the menu will not be shown, as is nothing at all. </summary>
    private bool ShowCore_CutoffEarly (ShowWhen when, ICollection<object> keys)
    {
      // Without a tooltip manager no banner can be shown, so there is no cutoff and the menu opens
      // even when empty.
      var tooltipman = myTooltipManager;
      if (tooltipman == null) return false;

      // the keys count
      if (keys.Count == 0)
      {
        if (when.HasFlag(ShowWhen.NoItemsBannerIfNoItems) ||
            when.HasFlag(ShowWhen.NoItemsBannerIfNoEnabledItems))
        {
          // The banner lives under the outer lifetime, not the show lifetime, because defShow is
          // terminated right after this returns true.
          myLifetimeLimitOnly.Define("JetPopupMenuTooltip",
            (definition, lifetime) => tooltipman.Show(definition, NoItemsBanner, GetOrCreatePopupWindowContext(lifetime)));
          return true;
        }
      }

      return false;
    }

    /// <summary> If the method returns true, the menu will not be shown, as it has been already executed. </summary>
    private bool ShowCore_CutoffLate (ShowWhen when, ICollection<JetPopupMenuItem> items)
    {
      var tooltipman = myTooltipManager;
      if (tooltipman == null) return false;
      // Zero flags, as used for submenus, means never cut off.
      if (when == 0) return false;

      // the menu items themselves

      // the hidden items aren't treated as empty-case
      if (when.HasFlag(ShowWhen.NoItemsBannerIfNoItems) && items.IsEmpty())
        throw new InvalidOperationException(StringTable.NoItemsCaseShouldHaveBeenCutOffEarlier);

      // Re-evaluated on each call, so the check and the Single() that follows use the same current
      // styles.
      Func<IEnumerable<JetPopupMenuItem>> getEnabledItems = () => items.Where(item => (item.Style & MenuItemStyle.Enabled) != 0);

      if (when.HasFlag(ShowWhen.NoItemsBannerIfNoEnabledItems) && getEnabledItems().IsEmpty())
      {
        // The tooltip is bound to the eternal lifetime rather than the show lifetime, which ends
        // as soon as this returns true.
        EternalLifetime.Instance.Define("JetPopupMenuTooltip",
          (definition, lifetime) => tooltipman.Show(definition, NoItemsBanner, GetOrCreatePopupWindowContext(lifetime)));
        return true;
      }

      // auto execute the separated-from-all item
      if (when.HasFlag(ShowWhen.AutoExecuteIfSingleItem) && items.IsSingle() &&
          (items.Single().Style & MenuItemStyle.Enabled) != 0)
      {
        // Fired directly rather than through IncomingExecute, so the CloseOnExecute path is not
        // involved.
        ItemClicked.Fire(items.Single().Key);
        return true;
      }

      // auto execute the separated-from-enabled-only item
      if (when.HasFlag(ShowWhen.AutoExecuteIfSingleEnabledItem) && getEnabledItems().IsSingle())
      {
        ItemClicked.Fire(getEnabledItems().Single().Key);
        return true;
      }

      return false;
    }

    /// <summary> Gets the popup-window context that has been fine-tuned for us. (Assume it to be non-lifetimed.) </summary>
    [NotNull]
    private IPopupWindowContext GetOrCreatePopupWindowContext ([NotNull] Lifetime lifetime)
    {
      // Precedence: an explicit context, then a context created per lifetime from the source, then
      // a main-window context when both owner window and hook manager exist, otherwise an empty
      // context. If both context and source are set, the conflict is logged and the context wins.
      if (lifetime == null) throw new ArgumentNullException("lifetime");

      // just for debug
      if (PopupWindowContext != null && PopupWindowContextSource != null)
        Logger.LogException(new InvalidOperationException("The popup window context must be specified either as the lifetimed context object or as a non-lifetimed context source object, but not both."));

      if (PopupWindowContext != null) return PopupWindowContext;
      if (PopupWindowContextSource != null) return PopupWindowContextSource.Create(lifetime);

      // default;
      if (myOwnerWindow != null && WindowsMessageHookManager != null)
        return new MainWindowPopupWindowContext.SingleInstance(lifetime, new StaticMainWindow(myOwnerWindow), WindowsMessageHookManager);

      return new EmptyPopupWindowContext(lifetime);
    }
  }
}
