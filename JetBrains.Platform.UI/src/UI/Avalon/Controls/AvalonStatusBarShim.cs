/*
 * Finds the status bar inside a WPF window, given its native handle, and plants a live row of
 * indicator views into it. TryFindStatusBarInHwnd searches the visual tree breadth-first.
 * TryFindDevTenBeta2StatusDockPanelInHwnd instead starts at a resize grip, or at a status-bar
 * automation peer, and walks up the logical parents to a panel. SubclassAvalonStatusBar chains the
 * steps: indicator models flow into IndicatorView elements, which are shown through a horizontally
 * stacked IndicatorsItemsControl, which is inserted as the first status bar item under the
 * caller's lifetime. Each IndicatorView paints its indicator's windowless control over a themed
 * background and passes mouse, hover, tooltip and context-menu input back to the indicator model.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using JetBrains.Annotations;
using JetBrains.CommonControls;
using JetBrains.DataFlow;
using JetBrains.UI.Application;
using JetBrains.UI.Avalon.Tooltips;
using JetBrains.UI.CrossFramework;
using static JetBrains.UI.CrossFramework.AvalonBitmapInterop;
using JetBrains.UI.Components.Theming;
using JetBrains.UI.PopupMenu;
using JetBrains.UI.PopupWindowManager;
using JetBrains.UI.StatusBar;
using JetBrains.UI.Tooltips;
using JetBrains.Util;
using JetBrains.Util.Special;

namespace JetBrains.UI.Avalon.Controls
{
  using StatusBar = System.Windows.Controls.Primitives.StatusBar;

  public static class AvalonStatusBarShim
  {
    /// <summary>
    /// Since this is true, TryFindStatusBarInHwnd never falls back to the reflection search in
    /// TryFindStatusBarInHwnd_WorkerThread.
    /// </summary>
    public static readonly bool OptionDevTenBeta2PlantIntoStatusDockPanel = true;

    /// <returns>Null iff the window/status bar could not be found.</returns>
    [CanBeNull]
    public static StatusBar TryFindStatusBarInHwnd(IntPtr hwnd)
    {
      // A handle not hosted by a WPF HwndSource throws here, so a null result from this method
      // means only that no status bar was found.
      var presource = HwndSource.FromHwnd(hwnd);
      if (presource == null)
        throw new InvalidOperationException("The window handle {0} does not qualify as an Avalon window.".FormatEx(hwnd.ToHexString()));

      // The shallowest StatusBar in breadth-first order wins.
      var statbar = TryFindStatusBarInHwnd_UiThread(presource);
      if (statbar != null)
        return statbar;

      if (!OptionDevTenBeta2PlantIntoStatusDockPanel)
        statbar = TryFindStatusBarInHwnd_WorkerThread(presource);

      if (statbar != null)
        return statbar;

      return null;
    }

    /// <returns>Null iff the window/panel could not be found.</returns>
    [CanBeNull]
    public static Panel TryFindDevTenBeta2StatusDockPanelInHwnd(IntPtr hwnd)
    {
      var presource = HwndSource.FromHwnd(hwnd);
      if (presource == null)
        throw new InvalidOperationException("The window handle {0} does not qualify as an Avalon window.".FormatEx(hwnd.ToHexString()));

      // A source whose root visual is not set yet has no tree to search.
      if (presource.RootVisual == null)
        return null;

      // Find a resize grip.
      var statResizeGrip =
        presource
          .RootVisual
          .GetVisualDescendantsBreadthFirst()
          .OfType<ResizeGrip>()
          .FirstOrDefault<ResizeGrip>();
      // Holds either the resize grip found directly or, failing that, the owner of the first
      // status-bar automation peer; either one starts the upward walk below.
      FrameworkElement statResizeGrip2;
      if (statResizeGrip == null)
      {
        var firstUiElement =
          (presource.RootVisual as UIElement) ?? presource
            .RootVisual
            .GetVisualDescendantsBreadthFirst()
            .OfType<UIElement>()
            .First("Could not find any UI elements in the Visual Tree.");

        // Searches the automation peer tree breadth-first and takes the owner of the first peer
        // whose control type is StatusBar; the as-cast yields null when that owner is not a
        // FrameworkElement.
        statResizeGrip2 =
          UIElementAutomationPeer
            .CreatePeerForElement(firstUiElement)
            .EnumerateRecursivelyBfs(peer => peer.GetChildren())
            .OfType<UIElementAutomationPeer>()
            .Where(peer => peer.GetAutomationControlType() == AutomationControlType.StatusBar)
            .Select(peer => peer.Owner as FrameworkElement)
            .FirstOrDefault();
      }
      else
        statResizeGrip2 = statResizeGrip;

      if (statResizeGrip2 == null)
        return null;

      // Collects the chain of logical parents above the start element, nearest first; OfType stops
      // the walk at a parent that is missing or not a FrameworkElement.
      var resizeGripParents =
        statResizeGrip2
        .EnumerateRecursivelyBfs(elem => elem.Parent.AsEnumerableSingle().OfType<FrameworkElement>())
        .ToList<FrameworkElement>();
      // A DockPanel anywhere in the chain beats a nearer plain Panel: for start → StackPanel →
      // DockPanel, the DockPanel is returned.
      return
        resizeGripParents.OfType<DockPanel>().FirstOrDefault() // We try DockPanel first!
        ?? resizeGripParents.OfType<Panel>().FirstOrDefault();
    }

    /// <summary>
    /// Accepts any DependencyObject, so either a StatusBar or a panel found by the dock-panel
    /// search works, as long as a StatusBarItem sits somewhere beneath it.
    /// </summary>
    public static void AddItemsHostToStatusBar(
      [NotNull] Lifetime lifetime, [NotNull] DependencyObject statbar, [NotNull] ItemsControl panelToHostOnStatusBar)
    {
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");
      if (statbar == null)
        throw new ArgumentNullException("statbar");
      if (panelToHostOnStatusBar == null)
        throw new ArgumentNullException("panelToHostOnStatusBar");

      // Must run on the thread that owns statbar, because it reads the visual tree and changes the
      // Items collection.
      DispatcherEx.AssertAccess(statbar.Dispatcher);

      // The first StatusBarItem is used only to reach the ItemsControl that holds the existing
      // items, so the new item lays out beside them.
      var statbarItem =
        statbar
          .GetVisualDescendantsBreadthFirst()
          .OfType<StatusBarItem>()
          .First("Could not find status bar items on the status bar.");

      var itemsParent = statbarItem.Parent as ItemsControl;
      if (itemsParent == null)
        throw new InvalidOperationException("Could not get the status bar that holds the status bar items.");

      // Stretched vertically so the hosted indicators get the full bar height; right alignment and
      // Dock.Right keep it at the right edge.
      var customSbi =
        new StatusBarItem
          {
            Visibility = Visibility.Visible,
            VerticalAlignment = VerticalAlignment.Stretch,
            HorizontalAlignment = HorizontalAlignment.Right
          }
        .Dock(Dock.Right);
      customSbi.Content = panelToHostOnStatusBar;

      // Insert our custom panel in front of the other items
      itemsParent.Items.Insert(lifetime, 0, customSbi);
    }


    /// <summary>
    /// Plain visual-tree search; it reads the tree directly, so it must run on the thread that owns
    /// the source.
    /// </summary>
    [CanBeNull]
    private static StatusBar TryFindStatusBarInHwnd_UiThread([NotNull] PresentationSource presource)
    {
      if (presource.RootVisual == null)
        return null;

      return
        presource
          .RootVisual
          .GetVisualDescendantsBreadthFirst()
          .OfType<StatusBar>()
          .FirstOrDefault();
    }

    /// <summary>
    /// Finds the status-bar automation peer's owner, then reads the first private instance field
    /// whose type is StatusBar or derives from it; returns null when no peer or no such field is
    /// found.
    /// </summary>
    [CanBeNull]
    private static StatusBar TryFindStatusBarInHwnd_WorkerThread([NotNull] PresentationSource presource)
    {
      var firstUiElement =
        (presource.RootVisual as UIElement) ?? presource
          .RootVisual
          .GetVisualDescendantsBreadthFirst()
          .OfType<UIElement>()
          .First("Could not find any UI elements in the Visual Tree.");

      var topmostUiElement =
        UIElementAutomationPeer
          .CreatePeerForElement(firstUiElement)
          .EnumerateRecursivelyBfs(peer => peer.GetChildren())
          .OfType<UIElementAutomationPeer>()
          .Where(peer => peer.GetAutomationControlType() == AutomationControlType.StatusBar)
          .Select(peer => peer.Owner)
          .FirstOrDefault();

      if (topmostUiElement == null)
        return null;

      // Get the *internal* Status Bar.
      var fieldStatusBarInternal =
        topmostUiElement
          .GetType()
          .GetFields(BindingFlags.Instance | BindingFlags.NonPublic) //!! Needed because it's an internal type.
          .FirstOrDefault(fld => typeof(StatusBar).IsAssignableFrom(fld.FieldType));
      if (fieldStatusBarInternal == null)
        return null;

      var statbar = ((StatusBar)fieldStatusBarInternal.GetValue(topmostUiElement));

      JetBrains.Util.MessageBox.ShowInfo("StatusBar was found as {0}.".FormatEx(statbar.GetType().FullName));

      return statbar;
    }

    /// <returns>False iff no such window with a status bar could be found.</returns>
    public static bool TrySubclassAvalonStatusBarInWindow(
      Lifetime lifetime, IntPtr hwnd, IListEvents<JetStatusBarIndicator> indicators,
      MainWindowPopupWindowContext mainWindowPopupWindowContext, JetPopupMenus jetPopupMenus,
      WindowsMessageHookManager windowsMessageHookManager, IStatusBarColorsManager thememan)
    {
      // A handle that is not a WPF window throws inside TryFindStatusBarInHwnd instead of yielding
      // false.
      var avalonStatusBar = TryFindStatusBarInHwnd(hwnd);
      if (avalonStatusBar == null)
        return false;

      SubclassAvalonStatusBar(lifetime, avalonStatusBar, indicators, mainWindowPopupWindowContext, jetPopupMenus, windowsMessageHookManager, thememan);

      return true;
    }

    public static void SubclassAvalonStatusBar(
      Lifetime lifetime, StatusBar avalonStatusBar, IListEvents<JetStatusBarIndicator> indicators, MainWindowPopupWindowContext mainWindowPopupWindowContext,
      JetPopupMenus jetPopupMenus, WindowsMessageHookManager windowsMessageHookManager, IStatusBarColorsManager thememan)
    {
      // Order matters: the live view list, then the host bound to that list, then the insertion
      // into the bar, all under the same lifetime.
      var indicatorViews = CreateIndicatorViewsCollectionLive(lifetime, indicators, mainWindowPopupWindowContext, jetPopupMenus, windowsMessageHookManager, thememan);

      var indicatorsHostPanel = CreateIndicatorsHostPanel(indicatorViews);

      AddItemsHostToStatusBar(lifetime, avalonStatusBar, indicatorsHostPanel);
    }

    [NotNull]
    public static IListEvents<IndicatorView> CreateIndicatorViewsCollectionLive(
      [NotNull] Lifetime lifetime, [NotNull] IListEvents<JetStatusBarIndicator> indicators, [NotNull] MainWindowPopupWindowContext mainWindowPopupWindowContext,
      [NotNull] JetPopupMenus jetPopupMenus, [NotNull] WindowsMessageHookManager windowsMessageHookManager, [NotNull] IStatusBarColorsManager thememan)
    {
      // The list is tied to the caller's lifetime; ConvertIndicatorsIntoViewsLive fills it and
      // keeps it in step with the indicator list.
      var indicatorViews = new ListEvents<IndicatorView>(lifetime, "ASBS.IndicatorViews");

      ConvertIndicatorsIntoViewsLive(lifetime, indicators, indicatorViews, mainWindowPopupWindowContext, jetPopupMenus, windowsMessageHookManager, thememan);

      return indicatorViews;
    }

    public static void ConvertIndicatorsIntoViewsLive(
      Lifetime lifetime, IListEvents<JetStatusBarIndicator> indicators, IListEvents<IndicatorView> arIndicatorViews, MainWindowPopupWindowContext mainWindowPopupWindowContext,
      JetPopupMenus jetPopupMenus, WindowsMessageHookManager windowsMessageHookManager, IStatusBarColorsManager thememan)
    {
      // Create and keep indicator views live
      indicators.FlowInto<JetStatusBarIndicator, IndicatorView>(
        lifetime, arIndicatorViews,
        (lifeData, data) =>
          new IndicatorView(lifeData, data, mainWindowPopupWindowContext, jetPopupMenus, windowsMessageHookManager, thememan)
            {
              VerticalAlignment = VerticalAlignment.Center,
              HorizontalAlignment = HorizontalAlignment.Center
            });
    }

    /// <param name="indicatorviews">Elements of type <c>IndicatorView</c>, one for each indicator.</param>
    /// <returns>The items control that can be used as the content of a status bar item element</returns>
    [NotNull]
    public static ItemsControl CreateIndicatorsHostPanel([NotNull] IListEvents<IndicatorView> indicatorviews)
    {
      if (indicatorviews == null)
        throw new ArgumentNullException("indicatorviews");

      // IndicatorView elements are UIElements, so the ItemsControl shows them directly as their
      // own containers; the horizontal StackPanel lays them left to right in list order.
      return
        new IndicatorsItemsControl
          {
            ItemsPanel =
              new ItemsPanelTemplate(
                new FrameworkElementFactory(typeof(StackPanel)).With(factory =>
                  factory.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal))),
            ItemsSource = indicatorviews
          };
    }



    /// <summary>
    /// Keeps the measure height finite, so indicators have a concrete height to size against even
    /// when the parent offers unbounded height.
    /// </summary>
    private class IndicatorsItemsControl : ItemsControl
    {
      protected override System.Windows.Size MeasureOverride(System.Windows.Size constraint)
      {
        if (constraint.Height.IsNanOrInf())
        {
          // Give the items a finite height to measure against
          constraint = new System.Windows.Size(constraint.Width, Math.Max(ActualHeight, SystemParameters.HorizontalScrollBarHeight));
        }
        return base.MeasureOverride(constraint);
      }
    }

    /// <summary>
    /// Hosts one JetStatusBarIndicator held in Data; every input handler reads Data.Value and does
    /// nothing while it is null.
    /// </summary>
    public class IndicatorView : WindowlessControlElement
    {
      [NotNull] private readonly Lifetime myLifetime;
      [NotNull] private readonly MainWindowPopupWindowContext myMainWindowPopupWindowContext;
      [NotNull] private readonly JetPopupMenus myJetPopupMenus;
      [NotNull] private readonly WindowsMessageHookManager myWindowsMessageHookManager;

      public IndicatorView(
        [NotNull] Lifetime lifetime, [NotNull] JetStatusBarIndicator data,
        [NotNull] MainWindowPopupWindowContext mainWindowPopupWindowContext, [NotNull] JetPopupMenus jetPopupMenus,
        [NotNull] WindowsMessageHookManager windowsMessageHookManager, [NotNull] IStatusBarColorsManager thememan)
        : this(lifetime, mainWindowPopupWindowContext, jetPopupMenus, windowsMessageHookManager, thememan)
      {
        if (data == null)
          throw new ArgumentNullException("data");

        // Set only after the other constructor has subscribed InitPresentation and InitTooltips to
        // Data, so this value goes through those bindings.
        Data.SetValue(lifetime, data);
      }


      /// <summary>
      /// As a field initializer, this runs before either constructor body, so InitPresentation and
      /// InitTooltips can bind to Data from the constructor.
      /// </summary>
      public readonly IProperty<JetStatusBarIndicator> Data = new Property<JetStatusBarIndicator>("AvalonIndicatorView.Data").EnsureThisThread();

      public IndicatorView(
        [NotNull] Lifetime lifetime,
        [NotNull] MainWindowPopupWindowContext mainWindowPopupWindowContext, [NotNull] JetPopupMenus jetPopupMenus,
        [NotNull] WindowsMessageHookManager windowsMessageHookManager, [NotNull] IStatusBarColorsManager thememan)
        : base(lifetime)
      {
        if (lifetime == null)
          throw new ArgumentNullException("lifetime");

        if (mainWindowPopupWindowContext == null)
          throw new ArgumentNullException("mainWindowPopupWindowContext");

        if (jetPopupMenus == null)
          throw new ArgumentNullException("jetPopupMenus");

        if (windowsMessageHookManager == null)
          throw new ArgumentNullException("windowsMessageHookManager");

        if (thememan == null)
          throw new ArgumentNullException("thememan");

        // Two pixels on each side keep neighbouring indicators apart.
        Margin = new Thickness(2, 0, 2, 0);

        // These only register handlers, so running them before the fields below are set is fine:
        // the handlers read myWindowsMessageHookManager and the other fields only later, when they
        // fire.
        InitPresentation(lifetime, thememan);
        InitTooltips(lifetime);

        myLifetime = lifetime;
        myMainWindowPopupWindowContext = mainWindowPopupWindowContext;
        myJetPopupMenus = jetPopupMenus;
        myWindowsMessageHookManager = windowsMessageHookManager;
      }

      private void InitPresentation(Lifetime lifetime, IStatusBarColorsManager thememan)
      {
        AlphaChannel = AlphaChannel.No;

        // From the single property "Data", retrieve an other property, its WindowlessControl, which is the visual representation
        IProperty<IWindowlessControl> wcFromData = new Property<IWindowlessControl>(lifetime, "WindowlessControlFromData");
        // Whenever Data changes, wcFromData switches to the new indicator's WindowlessControl
        // value; PropertyBinding.Null supplies the value used when no indicator is set.
        PropertyBinding.CreateCascading(lifetime, Data, data => data.WindowlessControl, PropertyBinding.Null<IWindowlessControl>(), wcFromData, DataFlowDirection.ToTarget);

        // Set presentation dynamically as the WindowlessControl changes, wrapping in our own one to handle coloring
        wcFromData.ForEachValue(lifetime, (lifeWc, wc) =>
          {
            // A null control sets no presentation.
            if (wc == null)
              return;

            // The wrapper and its color flow use the view's whole lifetime, while the Presentation
            // value is scoped to lifeWc, the span during which this control is current.
            var wrapper = new WindowlessControlWithBackground(lifetime, wc);

            // Theme colors are converted to GDI colors and fed into the wrapper; each change then
            // marks the nested control dirty so it gets repainted.
            thememan.CurrentStatusBarColors.First.FlowInto(lifetime, wrapper.BackgroundColor, color => color.GDIColor);

            Presentation.SetValue(lifeWc, wrapper);
          });
      }

      private void InitTooltips(Lifetime lifetime)
      {
        TooltipRequested.Advise(lifetime, (args) =>
          {
            var indicator = Data.Value;
            if (indicator == null)
              return;

            if (indicator.TooltipProvider == null)
              return;

            // The pointer position is converted to a WinForms point at 96 DPI before it goes to
            // the provider.
            var tooltip = indicator.TooltipProvider.GetTooltip(args.Lifetime, args.GetPointInVisual(this).ToWinFormsPoint96());

            var tooltip2 = tooltip as TooltipInfo;
            // Only a TooltipInfo that has no layouter yet gets one, which docks it above or below
            // this element; a layouter the provider already set is kept.
            if (tooltip2 != null && tooltip2.Layouter == null)
              tooltip2.Layouter = new DockingLayouter(args.Lifetime, new AvalonAnchoringRect(args.Lifetime, this, myWindowsMessageHookManager), Anchoring2D.AnchorTopOrBottom, 5, true);

            if (tooltip != null)
              args.SetTooltip(this, tooltip);
          });
      }

      /// <summary>
      /// The WPF menu is suppressed; the indicator's ContextMenu handlers get a callback, and a
      /// JetPopupMenu appears only if one of them invokes it with an FBeforeShow that fills the
      /// menu.
      /// </summary>
      protected override void OnContextMenuOpening(System.Windows.Controls.ContextMenuEventArgs e)
      {
        // Handled, Avalon stops processing and does open no menu
        e.Handled = true;

        var indicator = Data.Value;
        if (indicator == null)
          return;

        // Captured when the menu opens; it is used below to snapshot the indicator's look as the
        // menu caption.
        var wc = indicator.WindowlessControl.Value;

        indicator.ContextMenu.Fire(new JetStatusBarIndicator.ContextMenuEventArgs(
          FBeforeShow =>
          {
            if (FBeforeShow == null)
              throw new ArgumentNullException("FBeforeShow");

            myJetPopupMenus.Show(myLifetime, JetPopupMenu.ShowWhen.NoItemsBannerIfNoItems, (lifeMenu, menu) =>
              {
                // Create a popup window context which docks the menu to the indicator
                var anchorings = new[] {
                  new Anchoring2D(Anchoring.NearWithin, Anchoring.NearWithout),
                  new Anchoring2D(Anchoring.FarWithin, Anchoring.NearWithout),
                  new Anchoring2D(Anchoring.NearWithin, Anchoring.FarWithout),
                  new Anchoring2D(Anchoring.FarWithin, Anchoring.FarWithout),
                };
                menu.PopupWindowContext = myMainWindowPopupWindowContext.Create(lifeMenu).OverrideLayouter(lifeMenu,
                  lifeLay => new DockingLayouter(lifeLay, new AvalonAnchoringRect(lifeLay, this, myWindowsMessageHookManager), anchorings, -JetPopupMenu.CaptionLocation.X, true));

                // Must use alt+ for mnemonics, just like menu bar behaves
                menu.KeyboardAcceleration.Value = KeyboardAccelerationFlags.Mnemonics;

                // Set the menu caption to the presentation
                if (wc != null && !wc.Bounds.IsCollapsed())
                {
                  // Renders the indicator into a bitmap of its own size; the control paints at its
                  // bounds, so the translate moves that origin to (0,0). Example: bounds
                  // (120,3,40,16) give a 40×16 bitmap painted with an offset of (-120,-3).
                  var image = new Bitmap(wc.Bounds.Width, wc.Bounds.Height);
                  using (var g = GraphicsContainer.SetHighQuality(Graphics.FromImage(image)))
                  {
                    g.TranslateTransform(-wc.Bounds.Left, -wc.Bounds.Top);
                    wc.Paint(g);
                  }
                  // The bitmap belongs to the menu's lifetime and is disposed with it.
                  lifeMenu.AddDispose(image);
                  menu.Caption.Value = WindowlessControl.Create(image);
                }

                // Done by client.
                FBeforeShow(lifeMenu, menu);
              });
          }));
      }

      protected override void OnMouseDown(MouseButtonEventArgs e)
      {
        var indicator = Data.Value;
        if (indicator == null)
          return;

        // Odd click counts fire Click and even counts fire DoubleClick: 1 and 3 give Click, 2
        // gives DoubleClick; position and wheel delta are passed as zero.
        if (e.ClickCount % 2 != 0)
          indicator.Click.Fire(new System.Windows.Forms.MouseEventArgs(e.ChangedButton.ToWinFormsMouseButton(), e.ClickCount, 0, 0, 0));
        else
          indicator.DoubleClick.Fire(new System.Windows.Forms.MouseEventArgs(e.ChangedButton.ToWinFormsMouseButton(), e.ClickCount, 0, 0, 0));
      }

      protected override void OnMouseEnter(System.Windows.Input.MouseEventArgs e)
      {
        var indicator = Data.Value;
        if (indicator == null)
          return;

        // Reports hover to the model; OnMouseLeave clears it again.
        indicator.IsHot.Value = true;
      }

      protected override void OnMouseLeave(System.Windows.Input.MouseEventArgs e)
      {
        var indicator = Data.Value;
        if (indicator == null)
          return;

        indicator.IsHot.Value = false;
      }



      /// <summary>
      /// A decorator that forwards every member to the nested control; only Paint adds something,
      /// filling the nested bounds with BackgroundColor before the nested control paints.
      /// </summary>
      private class WindowlessControlWithBackground : IWindowlessControl, IConstrainableControl
      {
        [NotNull] private readonly IWindowlessControl myNested;
        public IProperty<Color> BackgroundColor;

        public WindowlessControlWithBackground([NotNull] Lifetime lifetime, [NotNull] IWindowlessControl wcNested)
        {
          if (lifetime == null)
            throw new ArgumentNullException("lifetime");

          if (wcNested == null)
            throw new ArgumentNullException("wcNested");

          myNested = wcNested;

          // Until a theme color flows in, Color.Empty, which is fully transparent, is used for the
          // fill.
          BackgroundColor = new Property<Color>(lifetime, "BackgroundColor", Color.Empty);

          // A color change fires the nested control's GottenDirty; the wrapper exposes that same
          // signal, so its listeners learn that a repaint is needed.
          BackgroundColor.Change.FlowInto(lifetime, wcNested.GottenDirty);
        }

        System.Drawing.Size IConstrainableControl.GetDesiredSize(IGraphicsContainer gc, System.Drawing.Size limit)
        {
          return myNested.GetDesiredSize(gc, limit);
        }

        void IWindowlessControl.Paint(Graphics g)
        {
          // Fills the same rectangle the nested control paints into, so the background lies
          // exactly under the indicator.
          g.FillRectangle(new SolidBrush(BackgroundColor.Value), myNested.Bounds);
          myNested.Paint(g);
        }

        void IWindowlessControl.SetBounds(IGraphicsContainer gc, Rectangle bounds)
        {
          myNested.SetBounds(gc, bounds);
        }

        void IConstrainableControl.SetLayout(LayoutResult layout)
        {
          myNested.SetLayout(layout);
        }

        bool IConstrainableControl.AutoActivate
        {
          [System.Diagnostics.Contracts.Pure]
          get
          {
            return myNested.AutoActivate;
          }
          set { myNested.AutoActivate = value; }
        }

        Rectangle IWindowlessControl.Bounds
        {
          [System.Diagnostics.Contracts.Pure]
          get
          {
            return myNested.Bounds;
          }
        }

        ISimpleSignal IWindowlessControl.GottenDirty
        {
          [System.Diagnostics.Contracts.Pure]
          get
          {
            return myNested.GottenDirty;
          }
        }

        ISimpleSignal IConstrainableControl.WantsResize
        {
          [System.Diagnostics.Contracts.Pure]
          get { return myNested.WantsResize; }
        }
      }
    }
  }
}
