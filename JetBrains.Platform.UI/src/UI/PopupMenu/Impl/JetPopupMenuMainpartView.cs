/*
 * Draws and drives the scrollable item area of a popup menu as a WinForms panel, turning a
 * JetPopupMenuDoc's current items into per-item views through a list bridge. Layout runs in two
 * passes: a bottom-up pass measures two column widths and the item heights, and a top-down pass
 * widens or narrows the columns, decides whether top and bottom scroll bands are needed, and
 * places the items starting at the scroll position. Data-flow subscriptions wired in the
 * constructor repaint, scroll and resize the view as the document's selection, items and expansion
 * change, and drive deferred keyboard tooltips and hover expansion. Mouse, wheel and key input
 * feed back into the document's selection, expansion and execution, while a timer scrolls one item
 * at a time while the pointer rests on a scroll band.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq.Expressions;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Store.Implementation;
using JetBrains.CommonControls;
using JetBrains.DataFlow;
using StandardPreconditions = JetBrains.DataFlow.StandardPreconditions;
using JetBrains.Interop.WinApi;
using JetBrains.UI.Application;
using JetBrains.UI.CommonControls;
using JetBrains.UI.CrossFramework;
using JetBrains.UI.Icons;
using JetBrains.UI.Interop;
using JetBrains.UI.PopupWindowManager;
using JetBrains.UI.RichText;
using JetBrains.UI.Tooltips;
using JetBrains.Util;
using JetBrains.Util.Special;
using JetPopupMenuView = JetBrains.UI.PopupMenu.Impl.JetPopupMenuView;

namespace JetBrains.UI.PopupMenu.Impl
{
  /// <summary>
  /// The panel acts as a sub-part of the popup view (key handling and a resize signal), as a
  /// constrainable control for size negotiation, and as a tooltip provider; all of its geometry
  /// lives in myRects and is recomputed by OnLayout.
  /// </summary>
  public class JetPopupMenuMainpartView : SafePanel, IConstrainableControl, ITooltipProvider, JetPopupMenuView.ISubpart
  {
    // <constants>
    public static class Dim
    {
      /// <summary>
      /// Pixel size of each prerendered arrow bitmap. The arrow drawing widens each row by one
      /// pixel per side around the centre column, so the height must not exceed half the width plus
      /// one (4 for a width of 7).
      /// </summary>
      public static readonly Size ScrollArrow = new Size (7, 4);
      /// <summary>
      /// Horizontal inset kept at both ends of a band when moving arrows are positioned along it.
      /// </summary>
      public static readonly Size ScrollArrowMargin = new Size (5, 0);
      /// <summary>
      /// Only the height is used: each scroll band at the top and bottom of the menu is 10 pixels
      /// tall.
      /// </summary>
      public static readonly Size Scroller = new Size (0, 10);
    }

    /// <summary>
    /// Rectangles in control client coordinates produced by one top-down layout; LayoutTopDown
    /// replaces the whole instance each time, and rectangles that are not set stay empty.
    /// </summary>
    public class LayoutRects
    {
      public Rectangle Bounds;
      /// <summary>
      /// Equal to Bounds in the current layout; MenuClient is carved out of it when scrolling is
      /// needed.
      /// </summary>
      public Rectangle Menu;
      /// <summary>
      /// Area where items are placed: the whole Menu without scrolling, otherwise the strip between
      /// the two scroll bands.
      /// </summary>
      public Rectangle MenuClient;
      public Rectangle MenuLowerScroll;
      /// <summary>
      /// The Arrow2 rectangles are set only when moving arrows are enabled, giving the second
      /// marker along the same band.
      /// </summary>
      public Rectangle MenuLowerScrollArrow;
      public Rectangle MenuLowerScrollArrow2;
      /// <summary>
      /// Gradient parts span the first column's width and are painted with the icon column colors;
      /// NonGradient parts cover the rest of the band with the background.
      /// </summary>
      public Rectangle MenuLowerScrollGradient;
      public Rectangle MenuLowerScrollNonGradient;
      /// <summary>
      /// Client area left below the last placed item; empty when the placed items fill the client
      /// height exactly.
      /// </summary>
      public Rectangle MenuSpareArea;
      public Rectangle MenuSpareGradient;
      public Rectangle MenuSpareNonGradient;
      public Rectangle MenuUpperScroll;
      public Rectangle MenuUpperScrollArrow;
      public Rectangle MenuUpperScrollArrow2;
      public Rectangle MenuUpperScrollGradient;
      public Rectangle MenuUpperScrollNonGradient;
    }

    // </constants>

    // <readonly-statics>
    public const int ScrollTimerIntervalWithMouse = 50;
    /// <summary>
    /// Autoscroll timer periods in milliseconds, shorter while a left or right button is held;
    /// SetAutoscrolling uses the same 50 and 150 as literals.
    /// </summary>
    public const int ScrollTimerIntervalWithoutMouse = 150;
    // </readonly-statics>

    // <readonly-dynamics>
    [NotNull]
    protected readonly Property<int> LastVisibleItem =
      new Property<int> ("LastVisibleItem");
    /// <summary>
    /// True only while this view's own key handlers push it through the readonly cookie; the
    /// keyboard tooltip flow passes the selected item on only during such a push.
    /// </summary>
    [NotNull]
    public readonly Property<bool> IsKeyboardNavigating;
    /// <summary>
    /// Pushed true by SelectItemAtPoint and OnMouseLeave around their selection changes, which lets
    /// the hover-expansion flow tell mouse selections from other ones.
    /// </summary>
    [NotNull]
    public readonly Property<bool> IsMouseNavigating;
    // </readonly-dynamics>

    // <statics>
    protected Bitmap myBmpArrowDownDisabled;
    /// <summary>
    /// The four arrow bitmaps are built once by PrerenderBitmapsStatic_ScrollArrows; the down
    /// arrows are vertical mirrors of the up arrows.
    /// </summary>
    protected Bitmap myBmpArrowDownEnabled;
    protected Bitmap myBmpArrowUpDisabled;
    protected Bitmap myBmpArrowUpEnabled;
    // </statics>

    // <dynamics>
    [CanBeNull]
    readonly JetBrains.UI.Application.WindowsMessageHookManager myWindowsMessageHookManager;

    /// <summary>
    /// Final widths of the two columns from the last top-down layout; index 0 also sets the width
    /// of the gradient strips in the scroll bands and the spare area.
    /// </summary>
    [NotNull]
    protected int[] myColumnWidths = new int[2];

    /// <summary>
    /// Indices passed to InvalidateItem, kept even when the item is off-screen, until
    /// InvalidateDirtyItems repaints them and clears the set.
    /// </summary>
    [NotNull]
    protected readonly JetHashSet<int> myDirtyItems = new JetHashSet<int> ();
    protected bool myDropShadowEnabled = true;

    /// <summary>
    /// Document item to view map taken from the list bridge; every lookup by a CurrentItems entry
    /// goes through it, so it must stay in step with the document's list.
    /// </summary>
    protected IDictionary<JetPopupMenuItem, IJetPopupMenuItemView> myItemToView;

    /// <summary>
    /// Set by ExecuteMnemonic in OnKeyDownLowPriority so that OnKeyPressLowPriority does not run a
    /// mnemonic a second time for the same keystroke.
    /// </summary>
    protected bool myLastKeyDownWasMnemonic;

    [NotNull]
    protected readonly JetPopupMenuView myMenuView;

    /// <summary>
    /// Client height from the previous layout; it starts at -1 so the first layout always calls
    /// ResetScrollRanges.
    /// </summary>
    protected int myMenuClientHeight = -1;
    /// <summary>
    /// Last pointer position seen by OnMouseMove; Point.Empty means no move has been recorded since
    /// the control appeared or the item set changed, so the next move only records the position.
    /// </summary>
    protected Point myMouseLocation = Point.Empty;
    /// <summary>
    /// Read once at construction; OnMouseWheel divides the wheel delta by this value and multiplies
    /// by the line count to get the number of items to scroll.
    /// </summary>
    protected readonly int myMouseWheelScrollDelta = SystemInformation.MouseWheelScrollDelta;
    protected readonly int myMouseWheelScrollLines = SystemInformation.MouseWheelScrollLines;
    /// <summary>
    /// Token that authorizes writes to this view's read-only properties and lists, through
    /// PushValue and the list bridge.
    /// </summary>
    protected readonly StandardPreconditions.ReadonlyToken myReadonlyCookie =
      new StandardPreconditions.ReadonlyToken ("JetPopupMenu Mainpart View");
    /// <summary>
    /// Null until the first top-down layout; Paint and OnPaint throw if painting comes before it.
    /// </summary>
    protected JetPopupMenuMainpartView.LayoutRects myRects;
    protected bool myScrollNeeded;
    /// <summary>
    /// Index of the first item placed in the client area, exposed as FirstVisibleItem; changed by
    /// scrolling, EnsureVisible, ResetScrollRanges and item removal.
    /// </summary>
    protected int myScrollPos;
    /// <summary>
    /// Created lazily by SetAutoscrolling and enabled only while the pointer is over a scroll band,
    /// or beyond one while the mouse is captured.
    /// </summary>
    protected Timer myScrollTimer;
    /// <summary>
    /// Fired after the item set changes so the owner can ask for a new desired size.
    /// </summary>
    protected readonly ISimpleSignal myWantsResize = new SimpleSignal ("WantsResize");
    /// <summary>
    /// Item whose submenu is open: set from the document's incoming expand request, cleared on
    /// focus or selection change, and painted with the expanded flag.
    /// </summary>
    public readonly IProperty<JetPopupMenuItem> ExpandedItem;
    // </dynamics>

    #region constructors and destructors
    public JetPopupMenuMainpartView (
      [NotNull] Lifetime lifetime, [NotNull] JetPopupMenuView menuview,
      [CanBeNull] ITooltipManager tooltipman, [CanBeNull] ISettingsStore settings,
      [CanBeNull] JetBrains.UI.Application.WindowsMessageHookManager windowsMessageHookManager,
      [NotNull] IThemedIconManager thicman)
    {
      if (lifetime == null)
        throw new ArgumentNullException ("lifetime");
      if (menuview == null)
        throw new ArgumentNullException ("menuview");
      // The menu view is stored first because Document and Colors read through it: the arrow
      // bitmaps need Colors and the data flow needs the document.
      this.myMenuView = menuview;
      this.myWindowsMessageHookManager = windowsMessageHookManager;
      // Both navigation flags are read-only to other code; this view changes them only by pushing
      // true around a selection change, so data-flow handlers can tell keyboard from mouse.
      this.IsKeyboardNavigating =
        new Property<bool> (lifetime, "KeyboardNavigating", false).EnsureReadonly (
          this.myReadonlyCookie);
      this.IsMouseNavigating =
        new Property<bool> (lifetime, "IsMouseNavigating", false).EnsureReadonly (
          this.myReadonlyCookie);
      this.ExpandedItem = new Property<JetPopupMenuItem> (lifetime, "ExpandedItem", null);

      this.InitControls ();
      this.PrerenderBitmapsStatic ();
      this.InitDataFlow (lifetime, tooltipman, settings, thicman);
    }
    #endregion

    #region properties
    public JetPopupMenuDoc Document
    {
      [NotNull] get { return this.MenuView.Document; }
    }

    /// <summary>
    /// Same value as myScrollPos; LayoutTopDown_PlaceMenuItems moves every item before it
    /// off-screen.
    /// </summary>
    public int FirstVisibleItem
    {
      get { return this.myScrollPos; }
    }

    public JetPopupMenuView MenuView
    {
      [NotNull] get { return this.myMenuView; }
    }

    /// <summary>
    /// Set by LayoutTopDown_MenuItems when the items' total height exceeds the menu height.
    /// </summary>
    public bool ScrollNeeded
    {
      get { return this.myScrollNeeded; }
    }
    #endregion

    #region methods
    [NotNull]
    public Bitmap RenderItem ([NotNull] Lifetime lifetime, [NotNull] JetPopupMenuItem item)
    {
      if (lifetime == null)
        throw new ArgumentNullException ("lifetime");
      if (item == null)
        throw new ArgumentNullException ("item");
      // Throws if the item has no view. The bitmap is sized without the upper margin and the
      // drawing is shifted by the view's location, so the item paints at the bitmap origin; the
      // bitmap is disposed when lifetime ends.
      IJetPopupMenuItemView itemview = this.myItemToView [item];
      Size sizeItemView = itemview.GetSize (JetPopupMenuItemViewPresentationFlags.ExcludeUpperMargin);
      Bitmap bmp = new Bitmap (sizeItemView.Width, sizeItemView.Height, PixelFormat.Format32bppArgb);
      lifetime.AddDispose (bmp);
      using (Graphics g = Graphics.FromImage (bmp))
      {
        g.TranslateTransform (-itemview.Location.X, -itemview.Location.Y);
        itemview.Paint (g, this.Colors, JetPopupMenuItemViewPresentationFlags.None);
      }
      return bmp;
    }

    [NotNull]
    public IAnchoringRect CreateItemAnchoringRect ([NotNull] Lifetime lifetime, [NotNull] JetPopupMenuItem item,
      [CanBeNull] JetBrains.UI.Application.WindowsMessageHookManager hookman)
    {
      if (lifetime == null)
        throw new ArgumentNullException ("lifetime");
      if (item == null)
        throw new ArgumentNullException ("item");
      // The item rectangle is converted to 96-DPI units and nested in a window anchoring rect
      // built from this control and the hook manager, so the static rectangle is taken relative to
      // this control.
      IJetPopupMenuItemView view = this.myItemToView [item];
      Size size = view.GetSize (JetPopupMenuItemViewPresentationFlags.ExcludeUpperMargin);
      System.Windows.Rect rc = SizeAndLength.ToAvalonRect96 (new Rectangle (view.Location, size));
      IAnchoringRect rect0 = new StaticAnchoringRect (lifetime, rc);
      IAnchoringRect rect = new NestedAnchoringRect (lifetime, rect0,
              new WindowAnchoringRect (lifetime, this, hookman)
              );
      return rect;
    }

    /// <summary>
    /// Items scrolled off above get Int32.MinValue and items below get Int32.MaxValue as both
    /// coordinates; any other point counts as placed.
    /// </summary>
    protected static bool IsValidItemLocation (Point pt)
    {
      return pt.X != Int32.MinValue && pt.X != Int32.MaxValue && pt.Y != Int32.MinValue &&
             pt.Y != Int32.MaxValue;
    }

    /// <summary>
    /// Scrolls so the item at index is shown: anywhere for DontCare, as the first row for Top, as
    /// the last row for Bottom. Without scrolling every item fits, so only LastVisibleItem is
    /// updated. An item right next to the visible range is reached by one incremental
    /// ScrollByOneItem; every other case recomputes myScrollPos from item heights and relayouts.
    /// </summary>
    protected void EnsureVisible (int index, JetPopupMenuMainpartView.VisibleAt position)
    {
      if (index < 0 || index > this.Document.CurrentItems.Count - 1)
        throw new ArgumentOutOfRangeException (
          "index", index,
          String.Format ("The index must fall within [0…{0}).",
                         this.Document.CurrentItems.Count));
      if (!this.ScrollNeeded)
      {
        this.LastVisibleItem.Value = this.Document.CurrentItems.Count - 1;
        return;
      }
      // LastVisibleItem is -1 before any placement; then the quick cases are skipped and the
      // position is always recomputed.
      if (this.LastVisibleItem.Value != -1)
        switch (position)
        {
          case JetPopupMenuMainpartView.VisibleAt.DontCare:
            if (index >= this.FirstVisibleItem && index <= this.LastVisibleItem.Value)
              return;
            if (index == this.FirstVisibleItem - 1)
            {
              this.ScrollByOneItem (JetPopupMenuDoc.NextItemDir.Backward);
              return;
            }
            if (index == this.LastVisibleItem.Value + 1)
            {
              this.ScrollByOneItem (JetPopupMenuDoc.NextItemDir.Forward);
              return;
            }
            break;
          case JetPopupMenuMainpartView.VisibleAt.Top:
            if (index == this.FirstVisibleItem)
              return;
            if (index == this.FirstVisibleItem - 1)
            {
              this.ScrollByOneItem (JetPopupMenuDoc.NextItemDir.Backward);
              return;
            }
            break;
          case JetPopupMenuMainpartView.VisibleAt.Bottom:
            if (index == this.LastVisibleItem.Value)
              return;
            if (index == this.LastVisibleItem.Value + 1)
            {
              this.ScrollByOneItem (JetPopupMenuDoc.NextItemDir.Forward);
              return;
            }
            break;
          default:
            throw new ArgumentOutOfRangeException ("position");
        }
      // heightLeft is the remaining client height in pixels and firstVisible becomes the new first
      // visible item. For Top, or when the item lies above the view, the heights from index downward
      // are subtracted first. Any height left over is then filled with items above index.
      int heightLeft;
      int firstVisible;
      if (position == JetPopupMenuMainpartView.VisibleAt.Top ||
          position == JetPopupMenuMainpartView.VisibleAt.DontCare && index < this.FirstVisibleItem)
      {
        heightLeft = this.myRects.MenuClient.Height;
        firstVisible = index;
        // Stops when the height is used up or the list ends; a leftover height appears only near
        // the end of the list and lets the loop below pull in items above index.
        for (int index2 = firstVisible; index2 < this.Document.CurrentItems.Count && heightLeft > 0; ++index2)
          heightLeft -= this.myItemToView[this.Document.CurrentItems[index2]].GetSize (JetPopupMenuItemViewPresentationFlags.None).Height;
      }
      else
      {
        // Bottom, or an item below the view: the item takes the bottom slot and earlier items are
        // added above it. Example: client height 100, items 20 high, index 10; 100 - 20 leaves 80,
        // four earlier items fit, firstVisible ends at 6, so items 6 to 10 show.
        heightLeft = this.myRects.MenuClient.Height;
        firstVisible = index;
        heightLeft -= this.myItemToView[this.Document.CurrentItems[firstVisible]].GetSize (JetPopupMenuItemViewPresentationFlags.None).Height;
      }
      // An earlier item is added only if it fits entirely, so a partly fitting one stays hidden.
      while (firstVisible > 0 && heightLeft > 0)
      {
        Size size = this.myItemToView[this.Document.CurrentItems[firstVisible - 1]].GetSize (JetPopupMenuItemViewPresentationFlags.None);
        if (heightLeft >= size.Height)
        {
          heightLeft -= size.Height;
          --firstVisible;
        }
        else
          break;
      }
      this.myScrollPos = firstVisible;
      // Relayout places items from the new first index, sets LastVisibleItem and repaints the
      // menu.
      this.LayoutTopDown_PlaceMenuItems (true);
    }

    /// <summary>
    /// Reports whether the pointer asks for scrolling and which way. While the mouse is captured,
    /// any point above the upper band's bottom, even outside the control, scrolls backward, and any
    /// point below the lower band's top scrolls forward. The direction is Backward whenever the
    /// result is false.
    /// </summary>
    protected bool GetAutoscrolling (out JetPopupMenuDoc.NextItemDir direction)
    {
      if (!this.ScrollNeeded)
      {
        direction = JetPopupMenuDoc.NextItemDir.Backward;
        return false;
      }
      Point client = this.PointToClient (MousePosition);
      if (this.myRects.MenuUpperScroll.Contains (client) ||
          (this.Capture && client.Y < this.myRects.MenuUpperScroll.Bottom))
      {
        direction = JetPopupMenuDoc.NextItemDir.Backward;
        return true;
      }
      if (this.myRects.MenuLowerScroll.Contains (client) ||
          (this.Capture && client.Y > this.myRects.MenuLowerScroll.Top))
      {
        direction = JetPopupMenuDoc.NextItemDir.Forward;
        return true;
      }
      direction = JetPopupMenuDoc.NextItemDir.Backward;
      return false;
    }

    /// <summary>
    /// Binary search over the items, which works because views are placed top to bottom in list
    /// order; each view's HitTest says whether the point lies above, below or on it. Returns -1
    /// outside the client area, for an empty list, or when no view claims the point.
    /// </summary>
    protected int GetHitMenuItemIndex (Point pt)
    {
      pt -= (Size) this.myRects.Bounds.Location;
      if (!this.myRects.MenuClient.Contains (pt))
        return -1;
      if (this.Document.CurrentItems.Count <= 0)
        return -1;
      int low = 0;
      int high = this.Document.CurrentItems.Count - 1;
      while (low <= high)
      {
        int index = (low + high) / 2;
        switch (this.myItemToView[this.Document.CurrentItems[index]].HitTest (pt))
        {
          case JetPopupMenuItemViewHitTestResult.Above:
            high = index - 1;
            break;
          case JetPopupMenuItemViewHitTestResult.Below:
            low = index + 1;
            break;
          default:
            return index;
        }
      }
      return -1;
    }

    protected void InitControls ()
    {
      // Opaque and AllPaintingInWmPaint leave all painting, background included, to OnPaint; the
      // panel is neither a tab stop nor selectable.
      this.Dock = DockStyle.Fill;
      this.TabStop = false;
      this.Text = GetType ().FullName;
      this.SetStyle (
        ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.ResizeRedraw |
        ControlStyles.AllPaintingInWmPaint, true);
      this.SetStyle (ControlStyles.Selectable, false);
    }

    protected void InitDataFlow (
      Lifetime lifetime, [CanBeNull] ITooltipManager tooltipman,
      [CanBeNull] ISettingsStore settings, [NotNull] IThemedIconManager thicman)
    {
      // Wires the view to the document in five parts; keyboard tooltips are wired only when a
      // tooltip manager is given, and logging only when tracing is on.
      this.InitDataFlow_Document (lifetime);
      this.InitDataFlow_ItemViews (lifetime, thicman);
      this.InitDataFlow_EnableKeyboardTooltips (lifetime, tooltipman, settings);
      this.InitDataFlow_ExpandOnHover (lifetime, settings);
      this.InitDataFlow_Logging ();
    }

    protected void InitDataFlow_Document (Lifetime lifetime)
    {
      // An item change repaints only that item's rectangle.
      this.Document.ItemChanged.Advise (lifetime, delegate (JetPopupMenuDoc.ItemIndexEventArgs args)
              {
                this.InvalidateItem (args.Index);
              }
              );
      // A new selection is scrolled into view; -1, meaning no selection, leaves the scroll
      // position alone.
      this.Document.SelectedIndex.Change
        .Advise_HasNew (lifetime, delegate (PropertyChangedEventArgs<int> args)
                {
                  if (args.New == -1)
                    return;
                  this.EnsureVisible (args.New, JetPopupMenuMainpartView.VisibleAt.DontCare);
                }
                );
      // The document's incoming expand request becomes the expanded item.
      this.Document.ItemsContainer.IncomingExpand.Advise (lifetime, delegate (JetPopupMenuItem item)
              {
                this.ExpandedItem.Value = item;
              }
              );
      // Focus returning to this control, or any selection change, clears the expanded mark; the
      // GotFocus handler is attached as a plain event, not tied to lifetime.
      this.GotFocus += delegate { this.ExpandedItem.Value = null; };
      this.Document.SelectedItem.Change.Advise (lifetime,
        delegate { this.ExpandedItem.Value = null; }
        );
      // Repaints both the newly expanded and the previously expanded item; the previous one is
      // skipped when it is no longer among the current items.
      this.ExpandedItem.Change.Advise (lifetime, delegate (PropertyChangedEventArgs<JetPopupMenuItem> args)
              {
                args.GetNewOrNull ().WithNotNull (delegate (JetPopupMenuItem item)
                        {
                          this.InvalidateItem (this.Document.CurrentItems.IndexOf (item));
                        }
                        );
                args.GetOldOrNull ().WithNotNull (
                  delegate (JetPopupMenuItem item)
                        {
                          int index = this.Document.CurrentItems.IndexOf (item);
                          if (index < 0)
                            return;
                          this.InvalidateItem (this.Document.CurrentItems.IndexOf (item));
                        }
                  );
              }
              );
    }

    protected void InitDataFlow_EnableKeyboardTooltips(JetBrains.DataFlow.Lifetime lifetime, [JetBrains.Annotations.CanBeNullAttribute] JetBrains.UI.Tooltips.ITooltipManager tooltipman, [JetBrains.Annotations.CanBeNullAttribute] JetBrains.Application.Settings.ISettingsStore settings)
    {
      // Without a tooltip manager no keyboard tooltips are wired. The delay comes from the
      // settings store, or from the setting's default value when no store is given.
      if (tooltipman == null)
        return;
      TimeSpan userInputDeferTime;
      if (settings == null)
        userInputDeferTime = SettingsScalarEntry.GetDefaultValue<UserInterfaceSettings, TimeSpan> ((ISettingsStore) null, s => s.UserInputDeferTime, (JetBrains.Util.ILogger) null);
      else
        userInputDeferTime = settings.BindToContextTransient(ContextRange.ApplicationWide).GetValue<UserInterfaceSettings, TimeSpan>((Expression<Func<UserInterfaceSettings, TimeSpan>>)(u => u.UserInputDeferTime));
      TimeSpan deferTimeSpan = userInputDeferTime;
      // itemKeyboardSelected holds the selected item only while keyboard navigation is pushed; the
      // deferred binding copies it into propertyTooltip after deferTimeSpan, so a tooltip follows
      // only once the selection rests.
      Property<JetPopupMenuItem> itemKeyboardSelected = new Property<JetPopupMenuItem>(lifetime, "KeyboardSelectedItem");
      Property<JetPopupMenuItem> propertyTooltip = new Property<JetPopupMenuItem>(lifetime, "KeyboardItemInTooltip");
      JetBrains.DataFlow.Property<IPopupWindow> propTooltipView = new Property<IPopupWindow>(lifetime, "TooltipView");
      // Each shown tooltip gets the next lifetime of this sequence, so defining a new one ends the
      // previous tooltip's layouter lifetime.
      JetBrains.DataFlow.SequentialLifetimes lifetimesTooltipView = new SequentialLifetimes(lifetime);

      var showTooltipSignal = new JetBrains.DataFlow.SimpleSignal(lifetime, "ShouldCommit");

      // Disposes any tooltip still shown when the view's lifetime ends.
      lifetime.AddAction(() =>
        {
          if (propTooltipView.Value != null)
                  propTooltipView.Value.Dispose();
        }
      );

      // Selections made without keyboard navigation map to null and clear the keyboard item.
      Document.SelectedItem.FlowInto (lifetime, itemKeyboardSelected,
        item => IsKeyboardNavigating.Value ? item : null
        );
      new PropertyBindingDeferred<JetPopupMenuItem> (lifetime, itemKeyboardSelected, propertyTooltip, deferTimeSpan);
      // Fires showTooltipSignal when the keyboard item is cleared or while a tooltip is already
      // showing.
      itemKeyboardSelected.Change.FlowInto (lifetime, showTooltipSignal,
        args => args.GetNewOrNull () == null || propTooltipView.Value != null);
      // Every change first closes the shown tooltip; a new one is shown only for an item that has
      // tooltip text and a view.
      propertyTooltip.Change.Advise (lifetime, delegate (PropertyChangedEventArgs<JetPopupMenuItem> args)
        {
                if (propTooltipView.Value != null)
                {
                  propTooltipView.Value.Dispose();
                  propTooltipView.Value = null;
                }
                var item = args.GetNewOrNull ();
                if (item != null && !RichText.RichText.IsNullOrEmpty (item.TooltipText) && myItemToView.ContainsKey(item))
                {
                  lifetimesTooltipView.DefineNext((dt, lt) => {
                    var context = new PopupWindowManager.EmptyPopupWindowContext (lifetime).OverrideLayouter (lt, lifeLay =>
                    {
                      // The anchor spans the item's row horizontally united with the whole view
                      // bounds, converted to 96-DPI units and nested in the control's window rect;
                      // the docking layouter places the tooltip left or right of it only.
                      var rectableItem = new Rectangle (myItemToView[item].Location, myItemToView[item].GetSize (JetPopupMenuItemViewPresentationFlags.None));
                      var rect0 = new StaticAnchoringRect (lifeLay, SizeAndLength.ToAvalonRect96 (Rects.UniteHorizontally (rectableItem, myRects.Bounds)));
                      var rect = new NestedAnchoringRect (lifeLay, rect0,
                              new WindowAnchoringRect (lifeLay, this, myWindowsMessageHookManager)
                              );
                      var layouter = new DockingLayouter (lifeLay, rect, Anchoring2D.AnchorLeftOrRightOnly, 5, true);

                      return layouter;
                    });
                    RichText.RichText text = item.TooltipText;
                    var tooltip = JetBrains.UI.Tooltips.ITooltipManagerEx.Show (tooltipman, dt, text, context);
                    
                    // Kept only if the manager returned a live tooltip, so the next change or
                    // lifetime end can dispose it.
                    if (tooltip != null && !tooltip.IsDisposed)
                      propTooltipView.Value = tooltip;
                  });
                }
        });
    }

    /// <summary>
    /// Bridges CurrentItems into a read-only list of views: separator items get a separator view,
    /// others a normal view, all sharing one set of default render parameters. The bridge's
    /// source-to-target map becomes myItemToView.
    /// </summary>
    protected void InitDataFlow_ItemViews (Lifetime lifetime, IThemedIconManager thicman)
    {
      IListEvents<IJetPopupMenuItemView> itemviews =
        new ListEvents<IJetPopupMenuItemView> ("MenuItemViews").EnsureReadonly (
          this.myReadonlyCookie);
      RenderParams renderparamsItemView =
        this.MenuView.FillRenderParamsDefaults (
          new RenderParams ()
          );
      this.myItemToView =
        this.Document.CurrentItems.BridgeInto (lifetime, itemviews,
          item =>
          item.IsSeparator
            ? (IJetPopupMenuItemView) new JetPopupMenuSeparatorItemView (
              item, renderparamsItemView)
            : new JetPopupMenuNormalItemView (item, renderparamsItemView, thicman),
          null, ListBridge.MappingInfo.TwoWay, this.myReadonlyCookie).
          MapSourceToTarget;
      // When items are added or removed, a scroll position past the new count falls back to 0 at
      // once, before the deferred relayout runs.
      itemviews.AddRemove.Advise (lifetime, delegate
              {
                this.myScrollPos = this.myScrollPos < itemviews.Count ? this.myScrollPos : 0;
              }
              );
      // Add and remove events are collapsed into one deferred signal that relayouts, resets
      // scrolling, forgets the last mouse position and asks the owner to resize.
      ISimpleSignal sigItemSetChanged = new SimpleSignal ("ItemSetChanged");
      itemviews.AddRemove.FlowDeferredInto (lifetime, sigItemSetChanged);
      sigItemSetChanged.Advise (lifetime, this.PerformLayout);
      sigItemSetChanged.Advise (lifetime, this.ResetScrollRanges);
      // With the position forgotten, the next mouse move only records the pointer and does not
      // select the item now under it.
      sigItemSetChanged.Advise (lifetime, delegate { this.myMouseLocation = Point.Empty; });
      sigItemSetChanged.FlowInto (lifetime, this.WantsResize);
    }

    /// <summary>
    /// Hover expansion: while the mouse drives the selection, the selected item reaches
    /// itemMouseHovered after the user input delay, and if nothing is expanded by then the document
    /// expands the selected item.
    /// </summary>
    private void InitDataFlow_ExpandOnHover (Lifetime lifetime, [CanBeNull] ISettingsStore settings)
    {
      TimeSpan userInputDeferTime;
      if (settings == null)
        userInputDeferTime = SettingsScalarEntry.GetDefaultValue<UserInterfaceSettings, TimeSpan> ((ISettingsStore) null, s => s.UserInputDeferTime, (JetBrains.Util.ILogger) null);
      else
        userInputDeferTime = settings.BindToContextTransient(ContextRange.ApplicationWide).GetValue<UserInterfaceSettings, TimeSpan>((Expression<Func<UserInterfaceSettings, TimeSpan>>)(u => u.UserInputDeferTime));
      TimeSpan deferTimeSpan = userInputDeferTime;
      IProperty<JetPopupMenuItem> itemMouseSelected = new Property<JetPopupMenuItem> (lifetime,
        "MouseSelectedItem");
      this.Document.SelectedItem.FlowInto (lifetime, itemMouseSelected,
        item => this.IsMouseNavigating.Value ? item : null
        );
      IProperty<JetPopupMenuItem> itemMouseHovered = new Property<JetPopupMenuItem> (lifetime,
        "MouseHoveredItem");
      PropertyBindingDeferred<JetPopupMenuItem> binding = new PropertyBindingDeferred<JetPopupMenuItem> (lifetime, itemMouseSelected, itemMouseHovered, deferTimeSpan);
      // A cleared mouse selection is committed through the binding at once instead of after the
      // delay.
      itemMouseSelected.Change.Advise_HasNew (lifetime, delegate (PropertyChangedEventArgs<JetPopupMenuItem> args)
              {
                if (args.New != null)
                  return;
                binding.IncomingCommit.Fire();
              }
              );
      itemMouseHovered.Change.Advise (lifetime, delegate (PropertyChangedEventArgs<JetPopupMenuItem> args)
              {
                // Nothing happens for a null item or while an item is already expanded.
                if (args.GetNewOrNull () == null || this.ExpandedItem.Value != null)
                  return;
                this.Document.ExpandSelectedItem ();
              }
              );
    }

    /// <summary>
    /// Flushes myDirtyItems through the Win32 InvalidateRect without erasing the background;
    /// indices past the current count and items not placed are skipped, and the set is cleared
    /// afterwards.
    /// </summary>
    protected void InvalidateDirtyItems ()
    {
      int count = this.Document.CurrentItems.Count;
      foreach (int index in this.myDirtyItems)
      {
        if (index >= count)
          continue;
        IJetPopupMenuItemView view = this.myItemToView[this.Document.CurrentItems[index]];
        if (!IsValidItemLocation (view.Location))
          continue;
        User32Dll.Helpers.InvalidateRect (this.Handle,
          new Rectangle (view.Location,
            view.GetSize (JetPopupMenuItemViewPresentationFlags.None)),
          false);
      }
      this.myDirtyItems.Clear ();
    }

    /// <summary>
    /// Throws for an index outside CurrentItems. The index is recorded as dirty before the location
    /// test, so an off-screen item still ends up in myDirtyItems. The first item without scrolling
    /// is drawn without its upper margin, so its rectangle is shorter.
    /// </summary>
    protected void InvalidateItem (int index)
    {
      if (index < 0 || index >= this.Document.CurrentItems.Count)
        throw new ArgumentOutOfRangeException (
          "index", index, String.Format ("There are only {0} items.", this.Document.CurrentItems.Count));
      IJetPopupMenuItemView view;
      if (!this.myItemToView.TryGetValue (this.Document.CurrentItems[index], out view))
        return;
      this.myDirtyItems.Add (index);
      if (!IsValidItemLocation (view.Location))
        return;
      this.Invalidate (new Rectangle (view.Location,
        view.GetSize (index == 0 && !this.ScrollNeeded
                        ? JetPopupMenuItemViewPresentationFlags.ExcludeUpperMargin
                        : JetPopupMenuItemViewPresentationFlags.None)));
    }

    /// <summary>
    /// Desired size of the whole list: column widths summed and item heights summed, minus one
    /// margin height when there is at least one item, matching the first item's dropped upper
    /// margin.
    /// </summary>
    protected Size LayoutBottomUp (IGraphicsContainer gc, Size sizeLimit)
    {
      int[] nColumnWidths;
      int[] nItemHeights;
      Size sizeTotal;
      this.LayoutBottomUp_MenuItems (out nColumnWidths, out nItemHeights, out sizeTotal, gc, sizeLimit);
      if (nItemHeights.Length > 0)
        sizeTotal.Height -= JetPopupMenuItemView.Dim.Margin.Height;
      return sizeTotal;
    }

    /// <summary>
    /// Each column width is the widest entry in that column and each item height is the tallest of
    /// its columns. Example: item A with 16x20 and 80x18 and item B with 16x20 and 120x22 give
    /// column widths 16 and 120, heights 20 and 22, and a total of 136 by 42.
    /// </summary>
    protected void LayoutBottomUp_MenuItems(out int[] nColumnWidths, out int[] nItemHeights, out Size sizeTotal, IGraphicsContainer gc, Size sizeLimit)
    {
      IList<JetPopupMenuItem> currentItems = this.Document.CurrentItems;
      int count = currentItems.Count;
      // Exactly two columns are measured, so each view's LayoutBottomUp must return at most two
      // sizes.
      nColumnWidths = new int[2]{0, 0};
      nItemHeights = new int[count];
      sizeTotal = Size.Empty;
      for (int index = 0; index < count; ++index)
      {
        Size[] sizes = this.myItemToView[currentItems[index]].LayoutBottomUp (gc);
        for (int index2 = 0; index2 < sizes.Length; ++index2)
        {
          nColumnWidths[index2] = nColumnWidths[index2] >= sizes[index2].Width ? nColumnWidths[index2] : sizes[index2].Width;
          nItemHeights[index] = nItemHeights[index] >= sizes[index2].Height ? nItemHeights[index] : sizes[index2].Height;
        }
        sizeTotal.Height += nItemHeights[index];
      }
      foreach (int columnWidth in nColumnWidths)
        sizeTotal.Width += columnWidth;
    }

    /// <summary>
    /// A size with negative parts throws; an empty size returns early and keeps the previous rects.
    /// Otherwise a fresh LayoutRects is built and filled.
    /// </summary>
    protected void LayoutTopDown (IGraphicsContainer gc, Size sizeAvail)
    {
      if (!sizeAvail.IsNormalized ())
        throw new InvalidOperationException (String.Format ("The layout-top-down size {0} must be normalized.", sizeAvail));
      if (sizeAvail.IsCollapsed ())
        return;
      this.myRects = new JetPopupMenuMainpartView.LayoutRects ();
      this.LayoutTopDown_MenuItems (gc, sizeAvail);
    }

    protected void LayoutTopDown_MenuItems (IGraphicsContainer gc, Size sizeAvail)
    {
      if (!sizeAvail.IsNormalized ())
        throw new InvalidOperationException (String.Format ("The layout-top-down size {0} must be normalized.", sizeAvail));
      if (sizeAvail.IsCollapsed ())
        return;
      // Bounds and Menu both span the whole available size from the origin.
      this.myRects.Bounds = new Rectangle (Point.Empty, sizeAvail);
      this.myRects.Menu = new Rectangle (Point.Empty, this.myRects.Bounds.Size);
      int[] columnWidths;
      int[] itemHeights;
      Size sizeTotal;
      // Re-measures natural widths and heights, passing this control's size as the limit.
      this.LayoutBottomUp_MenuItems (out columnWidths, out itemHeights, out sizeTotal, gc, this.Size);
      // widthLeft is the extra width (positive) or the shortfall (negative) against the menu
      // width. Extra width goes to the last column.
      int widthLeft = this.myRects.Menu.Width - sizeTotal.Width;
      if (widthLeft > 0)
      {
        columnWidths[columnWidths.Length - 1] += widthLeft;
      }
      else
      {
        // When narrowing, the second column may shrink to the smaller of its natural width and
        // LabelMinDesiredSize.Width; past that, the first column drops to zero and its width goes
        // to the second. Example: columns 30 and 200 with widthLeft -50 become 30 and 150 if 150
        // stays at or above that minimum. A second column already at or below the label minimum
        // always drops the first column on any shortfall.
        int secondColumnMin = System.Math.Min (columnWidths[1], JetPopupMenuItemView.Dim.LabelMinDesiredSize.Width);
        if (columnWidths[1] + widthLeft >= secondColumnMin)
        {
          columnWidths[1] += widthLeft;
        }
        else
        {
          widthLeft += columnWidths[0];
          columnWidths[0] = 0;
          columnWidths[1] += widthLeft;
        }
      }
      int contentHeight = 0;
      Size[] sizes = new Size[2];
      // Each item is laid out with the final column widths and its own measured height, and the
      // heights it returns add up to the content height.
      for (int index1 = 0; index1 < this.Document.CurrentItems.Count; ++index1)
      {
        IJetPopupMenuItemView itemview = this.myItemToView[this.Document.CurrentItems[index1]];
        for (int index2 = 0; index2 < sizes.Length; ++index2)
          sizes[index2] = new Size(columnWidths[index2], itemHeights[index1]);
        contentHeight += itemview.LayoutTopDown (sizes, gc).Height;
      }
      // The first item's upper margin is left out when comparing with the menu height, matching
      // the unscrolled presentation.
      int dy = contentHeight > 0 ? contentHeight - JetPopupMenuItemView.Dim.Margin.Height : 0;
      this.myRects.MenuClient = this.myRects.Menu;
      // Scrolling needed: 10-pixel bands at top and bottom shrink the client area, and each band
      // is split into a gradient part as wide as the first column and a plain remainder. Example:
      // a 300-pixel menu gets bands from 0 to 10 and 290 to 300 and a client from 10 to 290.
      if (dy > this.myRects.Menu.Height)
      {
        this.myScrollNeeded = true;
        this.myRects.MenuUpperScroll = new Rectangle (this.myRects.Menu.Location, new Size (this.myRects.Menu.Width, Dim.Scroller.Height));
        this.myRects.MenuLowerScroll = new Rectangle (this.myRects.Menu.Location + new Size (0, this.myRects.Menu.Height - Dim.Scroller.Height), new Size (this.myRects.Menu.Width, Dim.Scroller.Height));
        this.myRects.MenuClient = Rectangle.FromLTRB (this.myRects.Menu.Left, this.myRects.MenuUpperScroll.Bottom, this.myRects.Menu.Right, this.myRects.MenuLowerScroll.Top);
        this.myRects.MenuUpperScrollGradient = new Rectangle (this.myRects.MenuUpperScroll.Location, new Size (columnWidths[0], this.myRects.MenuUpperScroll.Height));
        this.myRects.MenuUpperScrollNonGradient = Rectangle.FromLTRB (this.myRects.MenuUpperScrollGradient.Right, this.myRects.MenuUpperScroll.Top, this.myRects.MenuUpperScroll.Right, this.myRects.MenuUpperScroll.Bottom);
        this.myRects.MenuLowerScrollGradient = new Rectangle (this.myRects.MenuLowerScroll.Location, new Size (columnWidths[0], this.myRects.MenuLowerScroll.Height));
        this.myRects.MenuLowerScrollNonGradient = Rectangle.FromLTRB (this.myRects.MenuLowerScrollGradient.Right, this.myRects.MenuLowerScroll.Top, this.myRects.MenuLowerScroll.Right, this.myRects.MenuLowerScroll.Bottom);
      }
      else
      {
        this.myScrollNeeded = false;
        this.myRects.MenuUpperScroll = this.myRects.MenuLowerScroll = this.myRects.MenuUpperScrollGradient = this.myRects.MenuUpperScrollNonGradient = this.myRects.MenuLowerScrollGradient = this.myRects.MenuLowerScrollNonGradient = Rectangle.Empty;
      }
      this.myColumnWidths = columnWidths;
      // A changed client height makes the old scroll range meaningless, so scrolling is reset and
      // the selection brought back into view.
      if (this.myRects.MenuClient.Height != this.myMenuClientHeight)
      {
        this.myMenuClientHeight = this.myRects.MenuClient.Height;
        this.ResetScrollRanges ();
      }
      this.LayoutTopDown_PlaceMenuItems (true);
    }

    /// <summary>
    /// Places items downward from MenuClient.Top starting at FirstVisibleItem, stopping at the
    /// first item that does not fit entirely; LastVisibleItem ends as the last placed index, or -1
    /// if none fits. Items before and after the placed run get the off-screen points that
    /// IsValidItemLocation rejects.
    /// </summary>
    protected void LayoutTopDown_PlaceMenuItems (bool bRepaint)
    {
      int y = this.myRects.MenuClient.Top;
      this.LastVisibleItem.Value = -1;
      int index;
      for (index = 0; index < this.FirstVisibleItem && index < this.Document.CurrentItems.Count; ++index)
        this.myItemToView[this.Document.CurrentItems[index]].Location = new Point(Int32.MinValue, Int32.MinValue);
      for (; index < this.Document.CurrentItems.Count; ++index)
      {
        IJetPopupMenuItemView view = this.myItemToView[this.Document.CurrentItems[index]];
        // The first item's upper margin is dropped only when there is no scrolling, as in painting
        // and invalidation.
        Size size = view.GetSize (index == 0 && !this.ScrollNeeded
                        ? JetPopupMenuItemViewPresentationFlags.ExcludeUpperMargin
                        : JetPopupMenuItemViewPresentationFlags.None);
        if (y + size.Height > this.myRects.MenuClient.Bottom)
          break;
        view.Location = new Point(this.myRects.MenuClient.Left, y);
        y += size.Height;
        this.LastVisibleItem.Value = index;
      }
      for (; index < this.Document.CurrentItems.Count; ++index)
        this.myItemToView[this.Document.CurrentItems[index]].Location = new Point(Int32.MaxValue, Int32.MaxValue);
      // Leftover height below the last placed item becomes the spare area, split at the first
      // column's width like the scroll bands.
      if (y < this.myRects.MenuClient.Bottom)
      {
        this.myRects.MenuSpareArea = Rectangle.FromLTRB (this.myRects.MenuClient.Left, y, this.myRects.MenuClient.Right, this.myRects.MenuClient.Bottom);
        this.myRects.MenuSpareGradient = new Rectangle (this.myRects.MenuSpareArea.Location, new Size (this.myColumnWidths[0], this.myRects.MenuSpareArea.Height));
        this.myRects.MenuSpareNonGradient = Rectangle.FromLTRB (this.myRects.MenuSpareGradient.Right, this.myRects.MenuSpareArea.Top, this.myRects.MenuSpareArea.Right, this.myRects.MenuSpareArea.Bottom);
      }
      else
        this.myRects.MenuSpareArea = this.myRects.MenuSpareGradient = this.myRects.MenuSpareNonGradient = Rectangle.Empty;
      // Moving arrows slide along a band in proportion to the first and last visible indices. The
      // track is band width minus arrow width minus both margins; a 200-wide band gives 183, so
      // with 11 items and first visible item 5 the arrow starts at 5*183/10 + 5 = 96. The Count >
      // 1 test avoids dividing by zero.
      if (JetPopupMenuView.myOptionEnableMovingArrows)
      {
        if (!this.myRects.MenuUpperScroll.IsCollapsed () && this.Document.CurrentItems.Count > 1)
        {
          this.myRects.MenuUpperScrollArrow = new Rectangle (this.myRects.MenuUpperScroll.Location + new Size (this.FirstVisibleItem * (this.myRects.MenuUpperScroll.Width - Dim.ScrollArrow.Width - Dim.ScrollArrowMargin.Width * 2) / (this.Document.CurrentItems.Count - 1) + Dim.ScrollArrowMargin.Width, (this.myRects.MenuUpperScroll.Height - Dim.ScrollArrow.Height) / 2), Dim.ScrollArrow);
          this.myRects.MenuUpperScrollArrow2 = new Rectangle (this.myRects.MenuUpperScroll.Location + new Size (this.LastVisibleItem.Value * (this.myRects.MenuUpperScroll.Width - Dim.ScrollArrow.Width - Dim.ScrollArrowMargin.Width * 2) / (this.Document.CurrentItems.Count - 1) + Dim.ScrollArrowMargin.Width, (this.myRects.MenuUpperScroll.Height - Dim.ScrollArrow.Height) / 2), Dim.ScrollArrow);
        }
        else
          this.myRects.MenuUpperScrollArrow = this.myRects.MenuUpperScrollArrow2 = Rectangle.Empty;
        if (!this.myRects.MenuLowerScroll.IsCollapsed () && this.Document.CurrentItems.Count > 1)
        {
          this.myRects.MenuLowerScrollArrow = new Rectangle (this.myRects.MenuLowerScroll.Location + new Size (this.LastVisibleItem.Value * (this.myRects.MenuLowerScroll.Width - Dim.ScrollArrow.Width - Dim.ScrollArrowMargin.Width * 2) / (this.Document.CurrentItems.Count - 1) + Dim.ScrollArrowMargin.Width, (this.myRects.MenuLowerScroll.Height - Dim.ScrollArrow.Height) / 2), Dim.ScrollArrow);
          this.myRects.MenuLowerScrollArrow2 = new Rectangle (this.myRects.MenuLowerScroll.Location + new Size (this.FirstVisibleItem * (this.myRects.MenuLowerScroll.Width - Dim.ScrollArrow.Width - Dim.ScrollArrowMargin.Width * 2) / (this.Document.CurrentItems.Count - 1) + Dim.ScrollArrowMargin.Width, (this.myRects.MenuLowerScroll.Height - Dim.ScrollArrow.Height) / 2), Dim.ScrollArrow);
        }
        else
          this.myRects.MenuLowerScrollArrow = this.myRects.MenuLowerScrollArrow2 = Rectangle.Empty;
      }
      else
      {
        // Fixed arrows are centred in each band, and no second arrows are drawn.
        this.myRects.MenuUpperScrollArrow = this.myRects.MenuUpperScroll.IsCollapsed () ? Rectangle.Empty : Dim.ScrollArrow.AlignCenter (this.myRects.MenuUpperScroll);
        this.myRects.MenuLowerScrollArrow = this.myRects.MenuLowerScroll.IsCollapsed () ? Rectangle.Empty : Dim.ScrollArrow.AlignCenter (this.myRects.MenuLowerScroll);
        this.myRects.MenuUpperScrollArrow2 = this.myRects.MenuLowerScrollArrow2 = Rectangle.Empty;
      }
      // Scrolling callers pass false because they shift existing pixels and invalidate only what
      // changed.
      if (bRepaint)
        this.Invalidate (this.myRects.Menu);
    }

    /// <summary>
    /// Each tick scrolls one item while the pointer still asks for it; otherwise SetAutoscrolling
    /// stops the timer. Ticks after disposal are ignored.
    /// </summary>
    protected void OnScrollTimerTick (object sender, EventArgs e)
    {
      if (this.IsDisposed)
        return;
      JetPopupMenuDoc.NextItemDir direction;
      if (!this.GetAutoscrolling (out direction))
        this.SetAutoscrolling ();
      else
        this.ScrollByOneItem (direction);
    }

    /// <summary>
    /// Paints the scroll bands, then the spare area, then the items; with rgnDirty null every
    /// placed item is painted.
    /// </summary>
    protected void Paint (Graphics g)
    {
      if (this.myRects == null)
        throw new InvalidOperationException (String.Format ("The layout rects are expected to be non-Null."));
      if (JetPopupMenu.OptionTrace)
        Logger.LogMessage ("[JetPopupMenuMainpartView] Painting in {0}.", Bounds);
      JetPopupMenuView.ColorSet colors = this.Colors;
      Region rgnDirty = null;
      this.Paint_ScrollArea (g, colors);
      this.Paint_SpareArea (g, colors);
      this.Paint_MenuItems (g, colors, rgnDirty);
    }

    void Paint_MenuItems (Graphics g, JetPopupMenuView.ColorSet colors, Region rgnDirty)
    {
      // Only the first item in the list can drop its upper margin, and only without scrolling; the
      // flags also mark the selected and expanded items.
      bool bExcludeUpperMargin = !this.ScrollNeeded;
      foreach (JetPopupMenuItem key in this.Document.CurrentItems)
      {
        IJetPopupMenuItemView view = this.myItemToView[key];
        JetPopupMenuItemViewPresentationFlags presentationFlags =
          (bExcludeUpperMargin ? JetPopupMenuItemViewPresentationFlags.ExcludeUpperMargin : JetPopupMenuItemViewPresentationFlags.None) |
          (key == this.Document.SelectedItem.Value ? JetPopupMenuItemViewPresentationFlags.IsSelected : JetPopupMenuItemViewPresentationFlags.None) |
          (key == this.ExpandedItem.Value ? JetPopupMenuItemViewPresentationFlags.IsExpanded : JetPopupMenuItemViewPresentationFlags.None);
        if (IsValidItemLocation (view.Location) &&
            (rgnDirty == null ||
             rgnDirty.IsVisible (new Rectangle (view.Location, view.GetSize (presentationFlags)))))
          view.Paint (g, colors, presentationFlags);
        bExcludeUpperMargin = false;
      }
    }

    void Paint_ScrollArea (Graphics g, JetPopupMenuView.ColorSet colors)
    {
      // At rest both bands get the first-column gradient and the plain background.
      if (!this.ScrollNeeded)
        return;
      JetPopupMenuDoc.NextItemDir direction;
      bool isAutoscrolling = this.GetAutoscrolling (out direction);
      if (!isAutoscrolling)
      {
        JetPopupMenuView.ColorSet.FillRectangles (g, colors.IconColumnLeft, colors.IconColumnMiddle, colors.IconColumnRight, Orientation.Horizontal, new Rectangle[2]
                {
            this.myRects.MenuUpperScrollGradient,
            this.myRects.MenuLowerScrollGradient
                }
                );
        JetPopupMenuView.ColorSet.FillRectangles (g, colors.Background, new Rectangle[2]
                {
            this.myRects.MenuUpperScrollNonGradient,
            this.myRects.MenuLowerScrollNonGradient
                }
                );
      }
      else
      {
        Rectangle gradient;
        Rectangle nonGradient0;
        Rectangle filledRect;
        Rectangle gradient0;
        Rectangle nonGradient;
        // While autoscrolling, the opposite band is painted at rest and the active band is filled
        // like a selection: Backward highlights the upper band, Forward the lower.
        switch (direction)
        {
          case JetPopupMenuDoc.NextItemDir.Backward:
            gradient = this.myRects.MenuLowerScrollGradient;
            nonGradient0 = this.myRects.MenuLowerScrollNonGradient;
            filledRect = this.myRects.MenuUpperScroll;
            gradient0 = this.myRects.MenuUpperScrollGradient;
            nonGradient = this.myRects.MenuUpperScrollNonGradient;
            break;
          case JetPopupMenuDoc.NextItemDir.Forward:
            gradient = this.myRects.MenuUpperScrollGradient;
            nonGradient0 = this.myRects.MenuUpperScrollNonGradient;
            filledRect = this.myRects.MenuLowerScroll;
            gradient0 = this.myRects.MenuLowerScrollGradient;
            nonGradient = this.myRects.MenuLowerScrollNonGradient;
            break;
          default:
            throw new InvalidOperationException ("Unexpected direction.");
        }
        JetPopupMenuView.ColorSet.FillRectangles (g, colors.IconColumnLeft, colors.IconColumnMiddle, colors.IconColumnRight, Orientation.Horizontal, new Rectangle[1]
                {
            gradient
                }
                );
        JetPopupMenuView.ColorSet.FillRectangles (g, colors.Background, new Rectangle[1]
                {
            nonGradient0
                }
                );
        // A translucent selection fill lies over the resting colors of the active band, so those
        // are painted under it first.
        if (colors.SelectionFillHasAlpha)
        {
          JetPopupMenuView.ColorSet.FillRectangles (g, colors.IconColumnLeft, colors.IconColumnMiddle, colors.IconColumnRight, Orientation.Horizontal, new Rectangle[1]
                  {
            gradient0
                  }
                  );
          JetPopupMenuView.ColorSet.FillRectangles (g, colors.Background, new Rectangle[1]
                  {
            nonGradient
                  }
                  );
        }
        JetPopupMenuView.ColorSet.FillRectanglesThreeStopsFourColors(g, colors.SelectionFillTop, colors.SelectionFillCenterTop, colors.SelectionFillCenterBottom, colors.SelectionFillBottom, Orientation.Vertical, new Rectangle[1]
                {
            filledRect
                }
                );
        // Border strips of SelectionBorder thickness around the active band are filled with the
        // nearest available color to SelectionBorder.
        Rectangle[] border = filledRect.GetBorder (JetPopupMenuItemView.Dim.SelectionBorder);
        Size selectionBorder = JetPopupMenuItemView.Dim.SelectionBorder;
        int width = selectionBorder.Width;
        selectionBorder = JetPopupMenuItemView.Dim.SelectionBorder;
        int height = selectionBorder.Height;
        filledRect.Inflate (-width, -height);
        SolidBrush solidBrush = new SolidBrush (g.GetNearestColor (colors.SelectionBorder));
        try
        {
          g.FillRectangles (solidBrush, border);
        }
        finally
        {
          solidBrush.Dispose();
        }
      }
      // Up arrows show enabled while items are hidden above, down arrows while items are hidden
      // below.
      if (!this.myRects.MenuUpperScrollArrow.IsCollapsed ())
        g.DrawImageUnscaled (this.FirstVisibleItem > 0 ? this.myBmpArrowUpEnabled : this.myBmpArrowUpDisabled, this.myRects.MenuUpperScrollArrow);
      if (!this.myRects.MenuLowerScrollArrow.IsCollapsed ())
        g.DrawImageUnscaled (this.LastVisibleItem.Value < this.Document.CurrentItems.Count - 1 ? this.myBmpArrowDownEnabled : this.myBmpArrowDownDisabled, this.myRects.MenuLowerScrollArrow);
      if (!JetPopupMenuView.myOptionEnableMovingArrows)
        return;
      if (!this.myRects.MenuUpperScrollArrow2.IsCollapsed ())
        g.DrawImageUnscaled (this.FirstVisibleItem > 0 ? this.myBmpArrowUpEnabled : this.myBmpArrowUpDisabled, this.myRects.MenuUpperScrollArrow2);
      if (this.myRects.MenuLowerScrollArrow2.IsCollapsed ())
        return;
      g.DrawImageUnscaled (this.LastVisibleItem.Value < this.Document.CurrentItems.Count - 1 ? this.myBmpArrowDownEnabled : this.myBmpArrowDownDisabled, this.myRects.MenuLowerScrollArrow2);
    }

    void Paint_SpareArea (Graphics g, JetPopupMenuView.ColorSet colors)
    {
      // Fills the leftover client area with the first-column gradient and background, continuing
      // the look of the rows above it.
      if (this.myRects.MenuSpareArea.IsCollapsed ())
        return;
      JetPopupMenuView.ColorSet.FillRectangles (g, colors.IconColumnLeft, colors.IconColumnMiddle, colors.IconColumnRight, Orientation.Horizontal, new Rectangle[1]
              {
          this.myRects.MenuSpareGradient
              }
              );
      SolidBrush solidBrush = new SolidBrush (g.GetNearestColor (colors.Background));
      try
      {
        g.FillRectangle (solidBrush, this.myRects.MenuSpareNonGradient);
      }
      finally
      {
        solidBrush.Dispose();
      }
    }

    protected void PrerenderBitmapsStatic ()
    {
      this.PrerenderBitmapsStatic_ScrollArrows ();
    }

    protected void PrerenderBitmapsStatic_ScrollArrows ()
    {
      // Builds the bitmaps only if one is missing or has a size other than Dim.ScrollArrow, so
      // repeated calls reuse the existing ones.
      bool isAnyMissing = false;
      foreach (Bitmap bmpScrollArrow in new Bitmap[4]
      {
        this.myBmpArrowUpEnabled,
        this.myBmpArrowUpDisabled,
        this.myBmpArrowDownEnabled,
        this.myBmpArrowDownDisabled
      })
      {
        if (bmpScrollArrow == null || bmpScrollArrow.Size != Dim.ScrollArrow)
        {
          isAnyMissing = true;
          break;
        }
      }
      if (!isAnyMissing)
        return;
      Bitmap bitmap1 = new Bitmap(Dim.ScrollArrow.Width, Dim.ScrollArrow.Height,
        PixelFormat.Format32bppArgb);
      Bitmap bitmap2 = new Bitmap(Dim.ScrollArrow.Width, Dim.ScrollArrow.Height,
        PixelFormat.Format32bppArgb);
      // Rows form a triangle around the centre column: with width 7 the centre is 3; row 0 sets
      // pixel 3, row 1 adds 2 and 4, row 2 adds 1 and 5, row 3 adds 0 and 6. Pixels stay set in
      // the row buffers, so the enabled shape is filled and points up.
      int centre = Dim.ScrollArrow.Width / 2;
      int argb1 = this.Colors.ScrollArrowEnabled.ToArgb();
      int argb2 = this.Colors.ScrollArrowDisabled.ToArgb();
      BitmapData bitmapdata1 = null;
      BitmapData bitmapdata2 = null;
      try
      {
        bitmapdata1 = bitmap1.LockBits(new Rectangle(Point.Empty, bitmap1.Size), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        bitmapdata2 = bitmap2.LockBits(new Rectangle(Point.Empty, bitmap2.Size), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        if (IntPtr.Size > 8)
          throw new InvalidOperationException("Pointer too large to bear.");
        int[] destination1 = new int[Dim.ScrollArrow.Width];
        int[] destination2 = new int[Dim.ScrollArrow.Width];
        long ptr1 = bitmapdata1.Scan0.ToInt64();
        long ptr2 = bitmapdata2.Scan0.ToInt64();
        for (int index = 0; index < Dim.ScrollArrow.Height; ++index)
        {
          destination1[centre - index] = argb1;
          destination1[centre + index] = argb1;
          destination2[centre - index] = argb2;
          destination2[centre + index] = argb2;
          Marshal.Copy(destination1, 0, (IntPtr) ptr1, Dim.ScrollArrow.Width);
          Marshal.Copy(destination2, 0, (IntPtr) ptr2, Dim.ScrollArrow.Width);
          // For hollow disabled arrows the pixels just copied are cleared, so each later row of
          // the disabled bitmap holds only its two new outer pixels, leaving the two slanted
          // edges.
          if (JetPopupMenuView.myOptionHollowDisabledScrollArrows)
          {
            destination2[centre - index] = 0;
            destination2[centre + index] = 0;
          }
          // At 32 bits per pixel a row is Width * 4 bytes, 28 here, so this steps to the start of
          // the next row.
          ptr1 += (long) (Dim.ScrollArrow.Width * 4);
          ptr2 += (long) (Dim.ScrollArrow.Width * 4);
        }
      }
      finally
      {
        if (bitmapdata1 != null)
          bitmap1.UnlockBits (bitmapdata1);
        if (bitmapdata2 != null)
          bitmap2.UnlockBits (bitmapdata2);
      }
      this.myBmpArrowUpEnabled = bitmap1;
      this.myBmpArrowUpDisabled = bitmap2;
      // Rotate180FlipX mirrors vertically, turning the up arrows into down arrows; the down
      // bitmaps are clones, so each field holds its own bitmap.
      this.myBmpArrowDownEnabled = (Bitmap) bitmap1.Clone ();
      this.myBmpArrowDownEnabled.RotateFlip (RotateFlipType.Rotate180FlipX);
      this.myBmpArrowDownDisabled = (Bitmap) bitmap2.Clone ();
      this.myBmpArrowDownDisabled.RotateFlip (RotateFlipType.Rotate180FlipX);
    }

    protected void ResetScrollRanges ()
    {
      // Scrolls back to the top and then brings the selected item, or item 0 when nothing is
      // selected, into view; with no items only the state is reset.
      this.myScrollPos = 0;
      this.LastVisibleItem.Value = -1;
      if (this.Document.CurrentItems.Count <= 0)
        return;
      this.EnsureVisible (System.Math.Max (this.Document.SelectedIndex.Value, 0), JetPopupMenuMainpartView.VisibleAt.DontCare);
    }

    /// <summary>
    /// Moves the view one item and returns false when scrolling is off or already at that end.
    /// Items are re-placed without a full repaint, the drawn pixels are shifted by dy, and only
    /// newly exposed items and the bands are invalidated.
    /// </summary>
    protected bool ScrollByOneItem (JetPopupMenuDoc.NextItemDir dir)
    {
      if (!this.myScrollNeeded)
        return false;
      int dy;
      switch (dir)
      {
        case JetPopupMenuDoc.NextItemDir.Backward:
          if (this.FirstVisibleItem <= 0)
            return false;
          // Backward: the item entering at the top gives dy, a positive shift that moves the
          // existing rows down by its height.
          --this.myScrollPos;
          this.LayoutTopDown_PlaceMenuItems (false);
          IJetPopupMenuItemView view = this.myItemToView[this.Document.CurrentItems[this.FirstVisibleItem]];
          Size size = view.GetSize (JetPopupMenuItemViewPresentationFlags.None);
          dy = size.Height;
          this.InvalidateItem (this.FirstVisibleItem);
          break;
        case JetPopupMenuDoc.NextItemDir.Forward:
          if (this.LastVisibleItem.Value >= this.Document.CurrentItems.Count - 1)
            return false;
          // Forward: dy is minus the height of the item that left the top, and every item newly
          // placed at the bottom is invalidated, since one step can reveal several short items.
          int firstVisibleItem = this.FirstVisibleItem;
          int lastVisibleItem = this.LastVisibleItem.Value;
          ++this.myScrollPos;
          this.LayoutTopDown_PlaceMenuItems (false);
          int newLastVisibleItem = this.LastVisibleItem.Value;
          int newFirstVisibleItem = this.FirstVisibleItem;
          dy = 0;
          for (int index = firstVisibleItem; index < newFirstVisibleItem; ++index)
            dy += -this.myItemToView[this.Document.CurrentItems[index]].GetSize (JetPopupMenuItemViewPresentationFlags.None).Height;
          for (int index = newLastVisibleItem; index > lastVisibleItem; --index)
            this.InvalidateItem (index);
          break;
        default:
          throw new ArgumentException ("dir");
      }
      this.ScrollMenu (dy);
      // Band arrows may switch between enabled and disabled and the spare area may change, so
      // these are repainted too.
      this.Invalidate (this.myRects.MenuUpperScroll);
      this.Invalidate (this.myRects.MenuLowerScroll);
      this.Invalidate (this.myRects.MenuSpareArea);
      return true;
    }

    protected void ScrollMenu (int dy)
    {
      // Shifts the client-area pixels with ScrollWindowEx, clipped to MenuClient so the bands stay
      // put; SW_INVALIDATE invalidates the uncovered strip. A failure is only logged.
      if (dy == 0)
        return;
      RECT lpRect = new RECT (this.myRects.MenuClient);
      if (Win32Declarations.ScrollWindowEx (this.Handle, 0, dy, ref lpRect, ref lpRect, IntPtr.Zero, IntPtr.Zero, ScrollWindowFlags.SW_SCROLLCHILDREN | ScrollWindowFlags.SW_INVALIDATE ) == 0)
        Logger.LogMessage ("Could not scroll the window. {0}", new Win32Exception ().Message);
    }

    protected void SelectItemAtPoint (Point pt)
    {
      // Items without actions count as no hit. A miss keeps the current selection while a submenu
      // is expanded; otherwise the selection is set with IsMouseNavigating pushed true.
      int hitMenuItemIndex = this.GetHitMenuItemIndex (pt);
      int itemIndex = hitMenuItemIndex == -1 || this.Document.CurrentItems[hitMenuItemIndex].IsWithActions ? hitMenuItemIndex : -1;
      if (itemIndex == -1 && this.ExpandedItem.Value != null)
        return;
      using (this.IsMouseNavigating.PushValue (true, this.myReadonlyCookie))
        this.Document.SelectedIndex.Value = itemIndex;
    }

    protected void SetAutoscrolling ()
    {
      // Starts, retunes or stops the autoscroll timer from the pointer position. Leaving a band
      // stops the timer and repaints both bands at rest; entering one scrolls one item at once,
      // then lets the timer repeat at 50 ms with a left or right button held, else 150 ms.
      if (!this.ScrollNeeded)
        return;
      JetPopupMenuDoc.NextItemDir direction;
      bool autoscrolling = this.GetAutoscrolling(out direction);
      if (!autoscrolling)
      {
        if (this.myScrollTimer != null && this.myScrollTimer.Enabled)
        {
          this.myScrollTimer.Enabled = false;
          this.Invalidate (this.myRects.MenuUpperScroll);
          this.Invalidate (this.myRects.MenuLowerScroll);
        }
      }
      else
      {
        if (this.myScrollTimer == null)
        {
          this.myScrollTimer = new Timer();
          this.myScrollTimer.Tick += new EventHandler(this.OnScrollTimerTick);
        }
        MouseButtons mouseButtons = MouseButtons;
        this.myScrollTimer.Interval = (mouseButtons & MouseButtons.Left) == MouseButtons.None && (mouseButtons & MouseButtons.Right) == MouseButtons.None ? 150 : 50;
        if (!this.myScrollTimer.Enabled)
        {
          this.OnScrollTimerTick(this.myScrollTimer, EventArgs.Empty);
          this.Invalidate (this.myRects.MenuUpperScroll);
          this.Invalidate (this.myRects.MenuLowerScroll);
        }
        this.myScrollTimer.Enabled = true;
      }
    }
    #endregion

    #region properties
    internal JetPopupMenuView.ColorSet Colors
    {
      [NotNull]
      get { return this.MenuView.Colors; }
    }
    #endregion

    #region methods
    private void InitDataFlow_Logging()
    {
      // Logs every LastVisibleItem change, only when tracing is on.
      if (!JetPopupMenu.OptionTrace)
        return;
      this.LastVisibleItem.Change.Advise_NoAcknowledgement(args =>
        Logger.LogMessage("[JPMMV] LastVisibleItem: {0} -> {1}.", args.Old, args.New)
      );
    }
    #endregion

    #region event handlers
    protected override void OnLayout (LayoutEventArgs e)
    {
      // Lays out top-down to the full client size; exceptions here and in the other handlers are
      // logged instead of propagating into WinForms.
      try
            {
        using (IGraphicsContainer iGraphicsContainer = GraphicsContainer.FromControl (this))
          this.LayoutTopDown (iGraphicsContainer, this.ClientRectangle.Size);
      }
      catch (Exception ex)
        {
            Logger.LogException (ex);
        }
    }

    protected override void OnMouseDown (MouseEventArgs e)
    {
      try
      {
        // A left or right press captures the mouse, so moves beyond the control still arrive and
        // the bands keep autoscrolling past their edges.
        if ((e.Button & (MouseButtons.Left | MouseButtons.Right)) != MouseButtons.None)
        {
          this.Capture = true;
          this.SetAutoscrolling ();
        }
        base.OnMouseDown (e);
      }
      catch (Exception ex)
        {
            Logger.LogException (ex);
    }
  }

    protected override void OnMouseLeave (EventArgs e)
    {
      try
      {
        // Clears the selection on leave only after a real mouse move has been seen and no submenu
        // is expanded, so an open submenu keeps its parent item selected.
        if (!this.myMouseLocation.IsEmpty && this.ExpandedItem.Value == null)
        {
          using (this.IsMouseNavigating.PushValue (true, this.myReadonlyCookie))
            this.Document.SelectedIndex.Value = -1;
        }
        this.SetAutoscrolling ();
        base.OnMouseLeave (e);
      }
      catch (Exception ex)
      {
        Logger.LogException (ex);
      }
    }

    protected override void OnMouseMove (MouseEventArgs e)
    {
      try
      {
        // The first move after a reset only stores the position, so a menu appearing under a still
        // pointer does not select the item there; later moves select the item under the pointer
        // and update autoscrolling. Moves to the same point are ignored.
        if (e.Location != this.myMouseLocation)
        {
          Point myMouseLocation = this.myMouseLocation;
          this.myMouseLocation = e.Location;
          if (myMouseLocation == Point.Empty)
            return;
          this.SelectItemAtPoint (this.myMouseLocation);
          this.SetAutoscrolling ();
        }
        base.OnMouseMove (e);
      }
      catch (Exception ex)
      {
        Logger.LogException (ex);
      }
    }

    protected override void OnMouseUp (MouseEventArgs e)
    {
      try
      {
        // Only a release that ends a capture acts. If the pointer is on the selected item's active
        // tail glyph and the document expands the item, nothing more happens; otherwise the
        // selected item is executed.
        if (this.Capture && (e.Button & (MouseButtons.Left | MouseButtons.Right)) != MouseButtons.None)
        {
          this.Capture = false;
          this.SetAutoscrolling ();
          if (JetPopupMenu.OptionTrace)
            Logger.LogMessage ("[JPMMV] OnMouseUp.");
          JetPopupMenuItem selectedItem = this.Document.SelectedItem.Value;
          if (selectedItem != null && !(this.myItemToView[selectedItem].HitTest (e.Location) == JetPopupMenuItemViewHitTestResult.ActiveTailGlyph && this.Document.ExpandSelectedItem ()))
            this.Document.ExecuteSelectedItem ();
        }
        base.OnMouseUp (e);
      }
      catch (Exception ex)
      {
        Logger.LogException (ex);
      }
    }

    protected override void OnMouseWheel (MouseEventArgs e)
    {
      try
      {
        Point pt = this.PointToClient (MousePosition);
        if (!this.myRects.MenuClient.Contains (pt))
          return;
        // Integer division comes first: if the system delta is 120 with 3 lines, one 120 notch
        // scrolls 3 items while a 60 delta scrolls none. Afterwards the item now under the pointer
        // is selected.
        int itemCount = System.Math.Abs (e.Delta) / this.myMouseWheelScrollDelta * this.myMouseWheelScrollLines;
        for (int index = 0; index < itemCount; ++index)
          this.ScrollByOneItem (e.Delta > 0 ? JetPopupMenuDoc.NextItemDir.Backward : JetPopupMenuDoc.NextItemDir.Forward);
        this.SelectItemAtPoint (pt);
      }
      catch (Exception ex)
      {
        Logger.LogException (ex);
      }
    }

    protected override void OnPaint ([NotNull] PaintEventArgs e)
    {
      try
      {
        if (this.myRects == null)
          throw new InvalidOperationException (String.Format ("The layouting rectangles must be non-null when painting."));
        // Paints through an off-screen buffer covering the whole client rectangle.
        e.Graphics.RenderBuffered (this.ClientRectangle, this.Paint, false);
      }
      catch(Exception ex)
      {
        Logger.LogException (ex);
      }
    }

    protected override void OnVisibleChanged (EventArgs e)
    {
      try
      {
        base.OnVisibleChanged (e);
        // When the menu should capture the mouse initially and a button is still held as it
        // appears, the selection is cleared and the mouse captured, so the release is handled by
        // OnMouseUp.
        if (!this.MenuView.CaptureMouseInitially.Value || MouseButtons == MouseButtons.None)
          return;
        this.Document.SelectedIndex.Value = -1;
        this.Capture = true;
      }
      catch (Exception ex)
      {
        Logger.LogException (ex);
      }
    }

    protected override void WndProc (ref Message m)
    {
      try
      {
        switch ((WindowsMessages)m.Msg)
        {
          // Answers WM_GETDLGCODE with DLGC_WANTALLKEYS (4), so dialog navigation keys such as
          // arrows and Tab reach this control; every other message goes to the base.
          case WindowsMessages.WM_GETDLGCODE:
            m.Result = (IntPtr)4;
            break;
          default:
            base.WndProc (ref m);
            break;
      }
      }
      catch (Exception ex)
      {
        Logger.LogException (ex);
      }
    }
    #endregion

    #region IConstrainableControl interface
    public Size GetDesiredSize (IGraphicsContainer gc, Size limit)
    {
      // Desired size is the bottom-up size clipped to the limit.
      return this.LayoutBottomUp (gc, limit).Constrain (limit);
    }

    /// <summary>
    /// Layout results are ignored; placement happens in OnLayout.
    /// </summary>
    public void SetLayout (LayoutResult layout)
    {
    }

    public bool AutoActivate
    {
      // Always reports true; setting it has no effect.
      get { return true; }
      set { }
    }
    #endregion

    #region JetPopupMenuView
    public ISimpleSignal WantsResize
    {
      get { return this.myWantsResize; }
    }

    public bool OnKeyDownHighPriority (KeyEventArgs args)
    {
      // Never consumes a key at high priority, leaving every key to the low-priority pass.
      return false;
    }

    public bool OnKeyDownLowPriority (KeyEventArgs args)
    {
      // Enter and Space compare KeyCode, so they act with modifiers too; arrows, Home, End and the
      // page keys compare KeyData and act only without modifiers. Navigation changes are made with
      // IsKeyboardNavigating pushed true so keyboard tooltips follow them.
      if (args.KeyCode == Keys.Return || args.KeyCode == Keys.Space)
        return this.Document.ExecuteSelectedItem ();
      if (args.KeyCode == Keys.Delete)
        return this.Document.DeleteSelectedItem ();
      if (args.KeyData == Keys.Right)
        return this.Document.ExpandSelectedItem ();
      if (args.KeyData == Keys.Down)
      {
        using (this.IsKeyboardNavigating.PushValue (true, this.myReadonlyCookie))
          this.Document.SelectNextItem (JetPopupMenuDoc.NextItemDir.Forward);
        args.Handled = true;
        return true;
      }
      if (args.KeyData == Keys.Up)
      {
        using (this.IsKeyboardNavigating.PushValue (true, this.myReadonlyCookie))
          this.Document.SelectNextItem (JetPopupMenuDoc.NextItemDir.Backward);
        args.Handled = true;
        return true;
      }
      if (args.KeyData == Keys.Home)
      {
        using (this.IsKeyboardNavigating.PushValue (true, this.myReadonlyCookie))
          this.Document.SelectedIndex.Value = this.Document.GetNextIndex (-1, JetPopupMenuDoc.NextItemDir.Forward, JetPopupMenuDoc.EndBehavior.Stop, JetPopupMenuDoc.AllowedItems.ItemsWithActionsOnly);
        args.Handled = true;
        return true;
      }
      if (args.KeyData == Keys.End)
      {
        using (this.IsKeyboardNavigating.PushValue (true, this.myReadonlyCookie))
          this.Document.SelectedIndex.Value = this.Document.GetNextIndex (-1, JetPopupMenuDoc.NextItemDir.Backward, JetPopupMenuDoc.EndBehavior.Stop, JetPopupMenuDoc.AllowedItems.ItemsWithActionsOnly);
        args.Handled = true;
        return true;
      }
      // Page Down jumps to the last visible item, or if the selection is already there, scrolls
      // that item to the top and selects the new last visible item.
      if (args.KeyData == Keys.Next)
      {
        using (this.IsKeyboardNavigating.PushValue (true, this.myReadonlyCookie))
        {
          if (this.Document.SelectedIndex.Value < this.LastVisibleItem.Value)
            this.Document.SelectedIndex.Value = this.LastVisibleItem.Value;
          else if (this.Document.SelectedIndex.Value != -1)
          {
            this.EnsureVisible (this.LastVisibleItem.Value, JetPopupMenuMainpartView.VisibleAt.Top);
            this.Document.SelectedIndex.Value = this.LastVisibleItem.Value;
          }
        }
        args.Handled = true;
        return true;
      }
      // Page Up mirrors Page Down, scrolling the first visible item to the bottom.
      if (args.KeyData == Keys.Prior)
      {
        using (this.IsKeyboardNavigating.PushValue (true, this.myReadonlyCookie))
        {
          if (this.Document.SelectedIndex.Value > this.FirstVisibleItem)
            this.Document.SelectedIndex.Value = this.FirstVisibleItem;
          else if (this.Document.SelectedIndex.Value != -1)
          {
            this.EnsureVisible (this.FirstVisibleItem, JetPopupMenuMainpartView.VisibleAt.Bottom);
            this.Document.SelectedIndex.Value = this.FirstVisibleItem;
          }
        }
        args.Handled = true;
        return true;
      }
      // Any other key is tried as a mnemonic, using the raw key data as a character; an
      // OverflowException in this step leaves the key unhandled.
      try
      {
        if (this.Document.ExecuteMnemonic ((char) (int) args.KeyData, out this.myLastKeyDownWasMnemonic))
        {
          args.Handled = true;
          return true;
        }
      }
      catch (OverflowException)
      {
      }
      return false;
    }

    public bool OnKeyPressLowPriority (KeyPressEventArgs args)
    {
      // Skips the key press when its key down already ran a mnemonic; otherwise tries the typed
      // character as a mnemonic.
      if (!this.myLastKeyDownWasMnemonic && this.Document.ExecuteMnemonic (args.KeyChar, out this.myLastKeyDownWasMnemonic))
      {
        args.Handled = true;
        return true;
      }
      return false;
    }
    #endregion

    #region ITooltipProvider
    public ITooltipInfo GetTooltip (Lifetime lifetime, Point point)
    {
      // Offers a tooltip only for the selected item with text, and only when the point lies within
      // its rectangle; the layouter anchors it beside the row united with the view bounds, like
      // the keyboard tooltips.
      JetPopupMenuItem jetPopupMenuItem = this.Document.SelectedItem.Value;
      if (jetPopupMenuItem != null && jetPopupMenuItem.TooltipText.Length != 0)
      {
        Rectangle rectangle = new Rectangle(this.myItemToView[jetPopupMenuItem].Location, this.myItemToView[jetPopupMenuItem].GetSize(jetPopupMenuItem == this.Document.CurrentItems[0] && !this.ScrollNeeded ? JetPopupMenuItemViewPresentationFlags.ExcludeUpperMargin : JetPopupMenuItemViewPresentationFlags.None));
        if (rectangle.Contains(point))
        {
          TooltipInfo tooltipInfo = new TooltipInfo(jetPopupMenuItem.TooltipText, rectangle);
          IAnchoringRect rect0 = new StaticAnchoringRect(lifetime, SizeAndLength.ToAvalonRect96(Rects.UniteHorizontally(rectangle, this.myRects.Bounds)));
          IAnchoringRect rect = new NestedAnchoringRect(lifetime, rect0, new WindowAnchoringRect(lifetime, this, this.myWindowsMessageHookManager));
          tooltipInfo.Layouter = new DockingLayouter(lifetime, rect, Anchoring2D.AnchorLeftOrRightOnly, 5, true);
          return tooltipInfo;
        }
      }
      return (ITooltipInfo) null;
    }
    #endregion

    /// <summary>
    /// How EnsureVisible places an item: anywhere with the least scrolling, as the first visible
    /// row, or as the last.
    /// </summary>
    protected enum VisibleAt
    {
      DontCare,
      Top,
      Bottom
    }
  }
}
