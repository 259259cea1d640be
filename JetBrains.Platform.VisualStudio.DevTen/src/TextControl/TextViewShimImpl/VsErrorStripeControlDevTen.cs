/*
 * A WPF element that draws the error stripe beside the editor by painting into a cached GDI+
 * bitmap and copying that bitmap onto the screen when rendered. Invalidate fills the background
 * and fires Paint so subscribers draw markers with a GDI+ Graphics, then InvalidateVisual makes
 * OnRender copy the bitmap into the arranged rect. Left clicks and tooltip requests are turned
 * into WinForms-style 96-DPI points and passed on through the MouseClick and TooltipRequested
 * signals. The mouse cursor comes from mapping the native handle in ErrorStripeCursor to a WPF
 * Cursor. Visibility, measuring and painting all follow ShouldBeVisible, and painting also needs
 * an arranged, non-empty rect.
 */
namespace JetBrains.VsIntegration.DevTen.TextControl.TextViewShimImpl
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Reflection;
  using System.Windows;
  using System.Windows.Input;
  using System.Windows.Media;
  using JetBrains.Annotations;
  using JetBrains.CommonControls;
  using JetBrains.DataFlow;
  using JetBrains.Interop.WinApi;
  using JetBrains.Platform.CommonServices.TextControlServices;
  using JetBrains.UI;
  using JetBrains.UI.Application;
  using JetBrains.UI.Avalon;
  using JetBrains.UI.Avalon.Tooltips;
  using JetBrains.UI.CrossFramework;
  using JetBrains.UI.PopupWindowManager;
  using JetBrains.UI.Tooltips;
  using JetBrains.Util;
  using JetBrains.Util.Interop;

  using Rect = System.Windows.Rect;

  internal class VsErrorStripeControlDevTen : UIElement
  {
    [NotNull] private static readonly IErrorStripeStyleService myErrorStripeStyleService = SErrorStripeStyleService.GetInstance();
    [NotNull] private readonly WindowsMessageHookManager myWindowsMessageHookManager;
    [NotNull] private readonly MainWindowPopupWindowContext myMainWindowPopupWindowContext;
    /// <summary>
    /// Holds the last painted stripe; only Invalidate writes it and OnRender reads it, so the
    /// screen shows old content until the next Invalidate.
    /// </summary>
    [NotNull] private readonly GdipWritableAvalonBitmap myCachedImage = new GdipWritableAvalonBitmap(GdipWritableAvalonBitmap.ResizePolicy.Lazy, AvalonBitmapInterop.AlphaChannel.Yes);
    /// <summary>
    /// Built once per instance and used only by OnQueryCursor to turn the native handle in
    /// ErrorStripeCursor into a WPF cursor.
    /// </summary>
    [NotNull] private readonly Dictionary<IntPtr, Cursor> myMapCursorHandleToAvalon = FillCursorMap();

    /// <summary>
    /// Null before the first arrange, or when the final rect is not normalized; Size, Invalidate,
    /// OnRender and the tooltip handler all return early or return an empty result while it is
    /// null.
    /// </summary>
    private Rect? myArrangedRect;

    /// <summary>
    /// Native cursor handle chosen by subscribers; zero or any handle missing from the cursor map
    /// shows the arrow.
    /// </summary>
    [NotNull] public readonly IProperty<IntPtr> ErrorStripeCursor = new Property<IntPtr>("ErrorStripeCursor", IntPtr.Zero);
    [NotNull] public readonly Signal<System.Windows.Forms.MouseEventArgs> MouseClick = new Signal<System.Windows.Forms.MouseEventArgs>("VsErrorStripeControlDevTen.MouseClick");
    [NotNull] public readonly Signal<System.Windows.Forms.PaintEventArgs> Paint = new Signal<System.Windows.Forms.PaintEventArgs>("VsErrorStripeControlDevTen.Paint");
    [NotNull] public readonly IProperty<bool> ShouldBeVisible = new Property<bool>("VsErrorStripeControlDevTen.ShouldBeVisible");
    [NotNull] public readonly Signal<ErrorStripeTooltipEventArgs> TooltipRequested = new Signal<ErrorStripeTooltipEventArgs>("TooltipRequested");

    public VsErrorStripeControlDevTen([NotNull] Lifetime lifetime, [NotNull] WindowsMessageHookManager windowsMessageHookManager, [NotNull] MainWindowPopupWindowContext mainWindowPopupWindowContext)
    {
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");
      if (windowsMessageHookManager == null)
        throw new ArgumentNullException("windowsMessageHookManager");
      if (mainWindowPopupWindowContext == null)
        throw new ArgumentNullException("mainWindowPopupWindowContext");

      myWindowsMessageHookManager = windowsMessageHookManager;
      myMainWindowPopupWindowContext = mainWindowPopupWindowContext;

      // Collapsed rather than Hidden, so a hidden stripe takes no layout space; MeasureCore also
      // returns zero size in that case.
      ShouldBeVisible.Change.Advise_HasNew(lifetime, args => Visibility = args.New ? Visibility.Visible : Visibility.Collapsed);
      // Repaints on every change; when the value becomes false Invalidate returns at once and
      // OnRender skips drawing, so the stale bitmap is never shown.
      ShouldBeVisible.Change.Advise_RaisingFront(lifetime, Invalidate);

      // Registering the tooltip handler goes through Logger.Catch, so a failure is logged and the
      // element still works without tooltips.
      Logger.Catch(() => AddHandler(AvalonTooltipManagerComponent.GetJetTooltipEvent, new GetJetTooltipEventHandler(OnGetJetTooltip)));
    }

    public Size Size
    {
      get { return myArrangedRect.HasValue ? myArrangedRect.Value.Size : new Size(); }
    }

    public void Invalidate()
    {
      // With no visible, arranged, non-zero area there is no bitmap to paint, so the cached image
      // is left as it is.
      if (!ShouldBeVisible.Value || myArrangedRect == null || myArrangedRect.Value.IsEmpty || myArrangedRect.Value.Width == 0 || myArrangedRect.Value.Height == 0)
        return;

      // Must run on the element's dispatcher thread, because InvalidateVisual and the bitmap are
      // tied to it.
      Dispatcher.AssertAccess();
      var intendedSize = myArrangedRect.Value.Size;
      myCachedImage.PaintGdip(intendedSize, g =>
        {
          var drawingSize = intendedSize.ToWinFormsSize(DpiResolution.NotSure);

          g.FillRectangle(myErrorStripeStyleService.Style.BackgroundBrusher(), new System.Drawing.Rectangle(new System.Drawing.Point(), drawingSize));
          // The background is filled before Paint fires so markers drawn by subscribers land on
          // top; the clip rectangle passed covers the whole bitmap.
          Paint.Fire(new System.Windows.Forms.PaintEventArgs(g, new System.Drawing.Rectangle(new System.Drawing.Point(), drawingSize)));
        });
      // Schedules OnRender, which copies the freshly painted bitmap into the arranged rect.
      InvalidateVisual();
    }

    [NotNull]
    private static Dictionary<IntPtr, Cursor> FillCursorMap()
    {
      // Looks up Cursor's non-public constructor taking a CursorType by reflection; if it is not
      // found, every map entry falls back to the arrow cursor.
      var ctor = typeof(Cursor).GetConstructor(BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(CursorType) }, EmptyArray<ParameterModifier>.Instance);
      Func<CursorType, Cursor> FCreateCursorByType = ctype => (ctor != null) ? (Cursor)ctor.Invoke(new object[] { ctype }) : Cursors.Arrow;
      // Order matters: each entry's position is cast to CursorType, so inserting or removing one
      // shifts the WPF cursor of every later entry.
      var stockCursors = new[]
      {
        default(StockCursors),
        StockCursors.IDC_NO,
        StockCursors.IDC_ARROW,
        StockCursors.IDC_APPSTARTING,
        StockCursors.IDC_CROSS,
        StockCursors.IDC_HELP,
        StockCursors.IDC_IBEAM,
        StockCursors.IDC_SIZEALL,
        StockCursors.IDC_SIZENESW,
        StockCursors.IDC_SIZENS,
        StockCursors.IDC_SIZENWSE,
        StockCursors.IDC_SIZEWE,
        StockCursors.IDC_UPARROW,
        StockCursors.IDC_WAIT,

        StockCursors.IDC_HAND,
        
        StockCursors.IDC_PEN,
        
        StockCursors.CUR_ARROW_01,
        StockCursors.CUR_ARROW_02,
        StockCursors.CUR_ARROW_03,
        StockCursors.CUR_ARROW_04,
        StockCursors.CUR_ARROW_05,
        StockCursors.CUR_ARROW_06,
        StockCursors.CUR_ARROW_07,
        StockCursors.CUR_ARROW_08,
        StockCursors.CUR_ARROW_09,
        StockCursors.CUR_ARROW_10,
        StockCursors.CUR_ARROW_11,
        StockCursors.CUR_ARROW_12
      };

      // Each key is the system cursor handle LoadCursorW returns for the stock id with a null
      // instance, and each value is the WPF cursor built from the entry's index; for example
      // IDC_NO, at index 1, maps to (CursorType)1. ToDictionary throws if two entries yield the
      // same handle.
      return stockCursors.Select((cur, index) => new { StockCursor = cur, CursorType = (CursorType)index })
        .ToDictionary(tuple => (IntPtr)User32Dll.LoadCursorW(IntPtr.Zero, (IntPtr)tuple.StockCursor), tuple => FCreateCursorByType(tuple.CursorType));
    }

    private void OnGetJetTooltip([NotNull] object sender, [NotNull] GetJetTooltipEventArgs argsTooltipForAvalon)
    {
      // Marked handled even when no tooltip results, so the tooltip event ends at this element.
      argsTooltipForAvalon.Handled = true;
      if (myArrangedRect == null)
        return;
      // The position is converted to a 96-DPI WinForms point so subscribers work in the same units
      // as MouseClick.
      var posInControl = argsTooltipForAvalon.GetPointInVisual(this).ToWinFormsPoint96();

      var argsTooltip = new ErrorStripeTooltipEventArgs(posInControl);
      TooltipRequested.Fire(argsTooltip);
      if (!argsTooltip.HasTooltip)
        return;
      // Rich windowless content wins over plain text when the subscriber supplies it.
      var windowless = argsTooltip.TooltipRichContent as IWindowlessControl;
      var tooltipInfo = windowless != null
                          ? new TooltipInfo(windowless, argsTooltip.ToolArea)
                          : new TooltipInfo(argsTooltip.TooltipPlainTextContent, argsTooltip.ToolArea);
      var startPt = new Point(0, 0);
      // A rect at the origin with the control's on-screen size, united horizontally with the tool
      // area below.
      var selfWindowCoordinatesRect = new Rect(startPt, AvalonEx.RectToScreen(this, myArrangedRect.Value).Size);
      // The static rect gives the tooltip's anchor area and the Avalon anchoring rect ties it to
      // this element's live position; all three live only as long as the tooltip request.
      IAnchoringRect anchoringRect = new NestedAnchoringRect(
        argsTooltipForAvalon.Lifetime, new StaticAnchoringRect(argsTooltipForAvalon.Lifetime, Rects.UniteHorizontally(tooltipInfo.ToolArea, selfWindowCoordinatesRect)),
        new AvalonAnchoringRect(argsTooltipForAvalon.Lifetime, this, myWindowsMessageHookManager));
      tooltipInfo.Layouter = new DockingLayouter(argsTooltipForAvalon.Lifetime, anchoringRect, Anchoring2D.AnchorAside, 4, true);
      tooltipInfo.PopupWindowContext = myMainWindowPopupWindowContext.Create(argsTooltipForAvalon.Lifetime);
      argsTooltipForAvalon.SetTooltip(this, tooltipInfo);
    }

    protected override void ArrangeCore(Rect finalRect)
    {
      var oldArrangedRect = myArrangedRect;
      // A rect that is not normalized is stored as null, which disables painting and rendering
      // until a valid arrange.
      myArrangedRect = finalRect.IsNormalized() ? (Rect?)finalRect : new Rect?();
      // Repaints only when the arranged rect actually changes, so repeated arranges with the same
      // rect cost nothing.
      if (oldArrangedRect != myArrangedRect)
        Invalidate();
    }

    protected override Size MeasureCore(Size availableSize)
    {
      if (ShouldBeVisible.Value == false)
        return new Size();

      // Width matches the system vertical scroll bar; when the available height is NaN or infinite
      // a fixed fallback height is used instead.
      return new Size(SystemParameters.VerticalScrollBarWidth, availableSize.Height.IsNanOrInf() ? 0x1000 : availableSize.Height);
    }

    protected override void OnMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e)
    {
      var pos = e.GetPosition(this).ToWinFormsPoint96();
      // Only left clicks are forwarded; the click count is passed through and the wheel delta is
      // always 0.
      MouseClick.Fire(new System.Windows.Forms.MouseEventArgs(System.Windows.Forms.MouseButtons.Left, e.ClickCount, pos.X, pos.Y, 0));
    }

    protected override void OnQueryCursor(QueryCursorEventArgs e)
    {
      // Unknown handles, including zero, get the arrow cursor.
      e.Cursor = myMapCursorHandleToAvalon.GetOrCreateValue(ErrorStripeCursor.Value, hcursor => Cursors.Arrow);
    }

    protected override void OnRender(DrawingContext dc)
    {
      if (myCachedImage == null || myArrangedRect == null || !ShouldBeVisible.Value)
        return;

      try
      {
        // Any exception while drawing the bitmap is logged instead of escaping the WPF render
        // pass.
        myCachedImage.Render(dc, myArrangedRect.Value);
      }
      catch (Exception e)
      {
        Logger.LogException(e);
      }
    }
  }
}
