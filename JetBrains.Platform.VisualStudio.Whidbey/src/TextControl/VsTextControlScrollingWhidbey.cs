/*
 * Connects a text control's scrolling to a Visual Studio text view. It reads the view's scroll-bar
 * info to publish the visible line/column range and an approximate pixel rectangle, and it drives
 * the view to bring positions into view. ScrollTo checks the position, then hands off by scroll
 * type to the forcing, smart or don't-care routines. Each of these routines pumps messages,
 * re-reads the scroll info and retries a bounded number of times. Scroll-info change events from
 * the view call the control's unguarded sync, while SyncToVsGuarded recomputes both viewport
 * properties and reports a change only when one of them moved.
 */
using System;
using System.Drawing;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.DocumentModel;
using JetBrains.Interop.WinApi;
using JetBrains.TextControl;
using JetBrains.TextControl.BaseImpl;
using JetBrains.TextControl.Coords;
using JetBrains.TextControl.Graphics;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.Util.dataStructures.TypedIntrinsics;
using JetBrains.VsIntegration.Interop.Shim.TextManager;
using JetBrains.VsIntegration.TextControl;
using JetBrains.VsIntegration.UI;
using IVsTextManager = Microsoft.VisualStudio.TextManager.Interop.IVsTextManager;

namespace JetBrains.VsIntegration.Whidbey.TextControl {

  internal sealed class VsTextControlScrollingWhidbey : TextControlScrollingBase {

    /// <summary>
    /// Width of 'm' in the editor font, measured once at construction. It converts columns to
    /// pixels and back, so it is exact only for fixed-width fonts.
    /// </summary>
    Width myCharacterWidthApprox;
    [NotNull] readonly IProperty<TextControlPosRange> myViewportRangeUnguarded = new Property<TextControlPosRange>("ViewportRangeUnguarded");
    [NotNull] readonly IProperty<Rect> myViewportRectUnguarded = new Property<Rect>("ViewportRectUnguarded");
    [NotNull] readonly VsTextControlWhidbey myVsTextControl;
    readonly IThreading myInvocator;

    public VsTextControlScrollingWhidbey([NotNull] VsTextControlWhidbey textControl, IThreading invocator, IVsTextManager vsTextManager)
      : base(textControl) {
      myVsTextControl = textControl;
      myInvocator = invocator;
      // Registers both properties with the control's lifetime so they end together with the
      // control.
      myVsTextControl.Lifetime.Add(myViewportRectUnguarded);
      myVsTextControl.Lifetime.Add(myViewportRangeUnguarded);
      // Needs the view's window handle and editor font; change tracking is subscribed last.
      InitCharWidth(vsTextManager);
      InitTrackChanges();
    }

    /// <summary>
    /// Calls EnsureSpanVisible at most three times and returns silently even if the position is
    /// still outside. Visibility means lying in the half-open [first, first + visible) range on
    /// both axes.
    /// </summary>
    internal void ScrollTo_DontCare(
        [NotNull] ITextControlPos position, bool bCanPumpWhenScrolling) {
      Func<bool> FIsScrolledTo = () => {
        if (bCanPumpWhenScrolling)
          JetDispatcher.PumpMessagesOnce();
        TextControlLineColumn posTxt = position.ToTextControlLineColumn();
        JetTuple<Int32<TextControlLine>, Int32<TextControlLine>> lrngTxtVRange = VsGetVertScrollRange();
        JetTuple<Int32<TextControlColumn>, Int32<TextControlColumn>> lrngTxtHRange = VsGetHorzScrollRange();
        return posTxt.Line >= lrngTxtVRange.A && posTxt.Line < lrngTxtVRange.B &&
               posTxt.Column >= lrngTxtHRange.A && posTxt.Column < lrngTxtHRange.B;
      };
      DocLineColumnRange rngDoc = new DocLineColumnRange(position.ToDocLineColumn());
      // The check runs before every attempt, so a position that is already visible causes no
      // scroll call at all.
      for (int i = 0; i < 3 && !FIsScrolledTo(); ++i)
        myVsTextControl.VsTextView.EnsureSpanVisible(rngDoc);
    }

    /// <summary>
    /// Worked example with viewport lines [100,130): the center is 115 and the tolerance is
    /// (int)(30*2/6) = 10. A line within 10 of 115 only gets horizontal scrolling. A directional
    /// above O also accepts [100,115), and one below O accepts [115,130).
    /// </summary>
    internal void ScrollTo_Smart([NotNull] ITextControlPos position, Int32<TextControlLine> directional) {
      JetDispatcher.PumpMessagesOnce();

      TextControlLineColumn posTxt = position.ToTextControlLineColumn();
      JetTuple<Int32<TextControlLine>, Int32<TextControlLine>> lrngTxtVerticalRange = VsGetVertScrollRange();
      Int32<TextControlLine> lnTxtViewportTop = lrngTxtVerticalRange.A;
      Int32<TextControlLine> lnTxtViewportBottom = lrngTxtVerticalRange.B;
      // Integer division, so an odd sum rounds toward zero.
      Int32<TextControlLine> lnTxtViewportCenter = (lnTxtViewportTop + lnTxtViewportBottom) / (Int32<TextControlLine>)2;
      Int32<TextControlLine> fTxtDelta = posTxt.Line - lnTxtViewportCenter;
      bool bScrollToCenter = Int32<TextControlLine>.Abs(fTxtDelta) <=
                             (Int32<TextControlLine>)(int)((int)(lnTxtViewportBottom - lnTxtViewportTop) * 2d / 6);
      if (directional > Int32<TextControlLine>.O)
        bScrollToCenter |= posTxt.Line >= lnTxtViewportTop && posTxt.Line < lnTxtViewportCenter;
      else if (directional < Int32<TextControlLine>.O)
        bScrollToCenter |= posTxt.Line >= lnTxtViewportCenter && posTxt.Line < lnTxtViewportBottom;

      // A position close enough to center keeps the vertical scroll and only fixes the column.
      if (bScrollToCenter)
        VsForceScroll_Horizontal(position.ToDocLineColumn());
      else {
        // When directional equals O, the side of the center the position lies on picks the
        // direction instead.
        int iDirectionSign = Math.Sign((int)(directional == Int32<TextControlLine>.O ? fTxtDelta : directional));
        // Offset from viewport top is round(h*(0.5 + s*0.3)). For h = 30 this gives 24 lines for
        // s=+1, 6 for s=-1 and 15 for s=0, matching ScrollTo's 0.8, 0.2 and 0.5 factors.
        Int32<TextControlLine> lnScrollDelta = (Int32<TextControlLine>)(int)Math.Round((int)(lnTxtViewportBottom - lnTxtViewportTop) * (0.5 + iDirectionSign * ((1 - 0.5) * 0.6)));
        VsForceScroll(position.ToDocLineColumn(), lnScrollDelta);
      }
    }

    /// <summary>
    /// Must run under the reentrancy guard. It returns null when the view is dead or neither
    /// property changed, otherwise this object as the change.
    /// </summary>
    internal IVisibleAreaChange SyncToVsGuarded() {
      myInvocator.ReentrancyGuard.AssertGuarded();
      if (myVsTextControl.IsVsDead)
        return null;

      // Snapshot the old values before recomputing so the comparison below can detect a change.
      TextControlPosRange rngTxt = ViewportRange.Value;
      Rect rect = ViewportRect.Value;
      TextControlLineColumnRange rngTxtTopmost = GetTopmostLayerScrollRange();
      SyncToVsGuarded_Range(rngTxtTopmost);
      SyncToVsGuarded_Rect(rngTxtTopmost);
      if (ViewportRange.Value == rngTxt && ViewportRect.Value == rect)
        return null;
      return this;
    }

    /// <summary>
    /// Half-open column range [first, first + visible); the scroll min and max are ignored.
    /// </summary>
    internal JetTuple<Int32<TextControlColumn>, Int32<TextControlColumn>> VsGetHorzScrollRange() {
      int iMin, iMax, iVisSize, iFirstLine;
      myVsTextControl.VsTextView.GetScrollInfo(IVsTextView.ScrollBarAxis.Horizontal, out iMin, out iMax, out iVisSize, out iFirstLine);
      return JetTuple.Of((Int32<TextControlColumn>)iFirstLine, (Int32<TextControlColumn>)(iFirstLine + iVisSize));
    }

    internal TextControlLineColumn VsGetRawScrollPos() {
      return new TextControlLineColumn(VsGetVertScrollRange().A, VsGetHorzScrollRange().A);
    }

    internal JetTuple<Int32<TextControlLine>, Int32<TextControlLine>> VsGetVertScrollRange() {
      int iMin, iMax, iVisSize, iFirstLine;
      myVsTextControl.VsTextView.GetScrollInfo(IVsTextView.ScrollBarAxis.Vertical, out iMin, out iMax, out iVisSize, out iFirstLine);
      return JetTuple.Of((Int32<TextControlLine>)iFirstLine, (Int32<TextControlLine>)(iFirstLine + iVisSize));
    }

    /// <summary>
    /// Writes back a pair read by VsGetRawScrollPos, vertical first, then horizontal.
    /// </summary>
    internal void VsSetRawScrollPos(TextControlLineColumn org) {
      myVsTextControl.VsTextView.SetScrollPosition(IVsTextView.ScrollBarAxis.Vertical, (int)org.Line);
      myVsTextControl.VsTextView.SetScrollPosition(IVsTextView.ScrollBarAxis.Horizontal, (int)org.Column);
    }

    /// <summary>
    /// Like the public range getters, but a negative first unit is clamped to 0 and a visible size
    /// to at least 1, so the range is never empty. For example, first -1 with size 0 becomes [0,1).
    /// </summary>
    TextControlLineColumnRange GetTopmostLayerScrollRange() {
      myVsTextControl.AssertIsVsAlive();
      int dummy, iHorzRange, iHorzVisSize, iFirstCol, iVertRange, iVertVisSize, iFirstLine;
      myVsTextControl.VsTextView.GetScrollInfo(IVsTextView.ScrollBarAxis.Horizontal, out dummy, out iHorzRange, out iHorzVisSize, out iFirstCol);
      iFirstCol = iFirstCol >= 0 ? iFirstCol : 0;
      iHorzVisSize = iHorzVisSize >= 1 ? iHorzVisSize : 1;
      myVsTextControl.VsTextView.GetScrollInfo(IVsTextView.ScrollBarAxis.Vertical, out dummy, out iVertRange, out iVertVisSize, out iFirstLine);
      iFirstLine = iFirstLine >= 0 ? iFirstLine : 0;
      iVertVisSize = iVertVisSize >= 1 ? iVertVisSize : 1;
      return new TextControlLineColumnRange(new TextControlLineColumn((Int32<TextControlLine>)iFirstLine, (Int32<TextControlColumn>)iFirstCol),
          new TextControlLineColumn((Int32<TextControlLine>)(iFirstLine + iVertVisSize), (Int32<TextControlColumn>)(iFirstCol + iHorzVisSize)));
    }

    void InitCharWidth(IVsTextManager vsTextManager) {
      // Both the graphics object and the font are disposed once the width has been taken.
      using (Graphics graGUI = Graphics.FromHwnd(myVsTextControl.VsTextView.GetWindowHandle())) {
        using (Font fontText = VsFontsManager.GetVSEditorFont(vsTextManager))
          this.myCharacterWidthApprox = TextControlUtil.ObtainCharacterSize(fontText, graGUI, 'm').Width;
      }
    }

    void InitTrackChanges() {
      // Every scroll-info change from the view triggers an unguarded sync; the subscription ends
      // with DisposablesUnguarded.
      myVsTextControl.VsTextViewEvents.ChangeScrollInfo.Advise(myVsTextControl.DisposablesUnguarded, FData => myVsTextControl.SyncToVsUnguarded());
    }

    void ScrollToX(PointEx canvasPosition) {
      double charWidth = myCharacterWidthApprox.Value;
      // Math.Round rounds halves to even: x = 100 with width 8 gives 12.5, which becomes column
      // 12.
      int iColumn = (int)Math.Round(canvasPosition.X.Value / charWidth);
      myVsTextControl.VsTextView.SetScrollPosition(IVsTextView.ScrollBarAxis.Horizontal, iColumn);
    }

    void ScrollToY(PointEx canvasPosition) {
      double lineHeight = myVsTextControl.VsTextView.GetLineHeight().Value;
      // Same conversion on the vertical axis, using the view's current line height.
      int iLine = (int)Math.Round(canvasPosition.Y.Value / lineHeight);
      myVsTextControl.VsTextView.SetScrollPosition(IVsTextView.ScrollBarAxis.Vertical, iLine);
    }

    void SyncToVsGuarded_Range([NotNull] TextControlLineColumnRange rangeTxt) {
      // Stores a retained copy of the range, so it does not depend on later text-control state.
      ViewportRange.SetValue(TextControlPosRange.FromTextControlLineCol(myVsTextControl, rangeTxt).ToRetained(), myReadonly);
    }

    void SyncToVsGuarded_Rect([NotNull] TextControlLineColumnRange rangeTxt) {
      // Without a window there is nothing to measure, so the old rectangle stays.
      if (myVsTextControl.VsTextView.GetWindowHandle() == IntPtr.Zero)
        return;
      Width charWidth = myCharacterWidthApprox;
      // Document-relative pixels, not window-relative. Width 8 with columns [10,90) gives x = 80
      // and width 640; line height 16 with lines [100,140) gives y = 1600 and height 640.
      X x = X.Zero + charWidth * (int)rangeTxt.Start.Column;
      Width rectWidth = charWidth * (int)(rangeTxt.End.Column - rangeTxt.Start.Column);
      Height lineHeight = myVsTextControl.VsTextView.GetLineHeight();
      Y y = Y.Zero + lineHeight * (int)rangeTxt.Start.Line;
      Height rectHeight = lineHeight * (int)(rangeTxt.End.Line - rangeTxt.Start.Line);
      ViewportRect.SetValue(new Rect(x, y, rectWidth, rectHeight), myReadonly);
    }

    /// <summary>
    /// Clamps the position into the document, logging the first two violations without throwing.
    /// The position object is replaced only when the coordinates actually changed.
    /// </summary>
    void ValidatePositionInDocCoords(ref ITextControlPos position) {
      DocumentCoords coordDocOrg = position.ToDocLineColumn();
      ITextControlPos posOrg = position;
      DocumentCoords coordDoc = position.ToDocLineColumn();
      // Negative parts are raised to O independently; the line and column are each kept if valid.
      if (coordDoc.Line < Int32<DocLine>.O || coordDoc.Column < Int32<DocColumn>.O) {
        ArgumentOutOfRangeException ex = new ArgumentOutOfRangeException(@"position", @"Document position line and column must be nonnegative.");
        Logger.LogException(ex);
        coordDoc = new DocumentCoords(Int32<DocLine>.Max(coordDoc.Line, Int32<DocLine>.O), Int32<DocColumn>.Max(coordDoc.Column, Int32<DocColumn>.O));
      }
      if (coordDoc.Line >= myVsTextControl.Document.GetLineCount()) {
        ArgumentOutOfRangeException ex = new ArgumentOutOfRangeException(@"position", @"Cannot scroll outside the document lines.");
        Logger.LogException(ex);
        coordDoc = new DocumentCoords(myVsTextControl.Document.GetLineCount().Minus1(), coordDoc.Column);
      }
      // A second, silent clamp against the view buffer's own line count, which may differ from the
      // document's.
      Int32<DocLine> iDocLineCount = myVsTextControl.VsTextView.GetBuffer().GetLineCount();
      if (coordDoc.Line >= iDocLineCount)
        coordDoc = new DocumentCoords(iDocLineCount.Minus1(), coordDoc.Column);
      if (coordDoc != coordDocOrg)
        position = position.TextControl.Coords.FromDocLineColumn(coordDoc);
    }

    /// <summary>
    /// Vertical runs first so the horizontal check measures the point after the vertical move; only
    /// the vertical outcome is returned.
    /// </summary>
    bool VsForceScroll(DocumentCoords posDoc, Int32<TextControlLine> lnFromViewportTop) {
      bool result = VsForceScroll_Vertical(posDoc, lnFromViewportTop);
      VsForceScroll_Horizontal(posDoc);
      return result;
    }

    /// <summary>
    /// Does nothing when VsHasHorzScrollbar finds no scrollbar.
    /// </summary>
    void VsForceScroll_Horizontal(DocumentCoords posDoc) {
      if (!VsHasHorzScrollbar())
        return;

      Rectangle viewportRect = User32Dll.Helpers.GetClientRect(myVsTextControl.VsTextView.GetWindowHandle());
      // Captured once, so each step below moves by this initial viewport width.
      JetTuple<Int32<TextControlColumn>, Int32<TextControlColumn>> rangeColViewport = VsGetHorzScrollRange();

      // Up to ten full-width steps left or right until the position's pixel x lies within the
      // client rectangle.
      for (int i = 0; i < 10; ++i) {
        JetDispatcher.PumpMessagesOnce();
        Point ptPosGraphic = myVsTextControl.VsTextView.GetPointOfLineColumn(posDoc);
        if (ptPosGraphic.X < viewportRect.Left)
          VsScrollBy(rangeColViewport.A - rangeColViewport.B);
        else if (ptPosGraphic.X <= viewportRect.Right)
          break;
        else
          VsScrollBy(rangeColViewport.B - rangeColViewport.A);
      }
    }

    /// <summary>
    /// Returns whether the target line ended up exactly lnFromViewportTop lines below the viewport
    /// top. It throws if five rounds were not enough.
    /// </summary>
    bool VsForceScroll_Vertical(DocumentCoords posDoc, Int32<TextControlLine> lnFromViewportTop) {

      Action FPump = () => JetDispatcher.PumpMessagesOnce();
      Action FPumpMajor = () => JetDispatcher.PumpMessagesOnce();
      Func<JetTuple<Int32<TextControlLine>, Int32<TextControlLine>>> FObtainSelection =
          () => {
            FPumpMajor();
            JetTuple<Int32<TextControlLine>, Int32<TextControlLine>> rangeViewport = VsGetVertScrollRange();
            // Converted again on every call so that the current mapping from document to text
            // control is used.
            TextControlLineColumn posTxtWanted = myVsTextControl.Coords.FromDocLineColumn(posDoc).ToTextControlLineColumn();
            Int32<TextControlLine> lnWantedTop = rangeViewport.A + lnFromViewportTop;
            Int32<TextControlLine> fDelta = posTxtWanted.Line - lnWantedTop;
            return JetTuple.Of(fDelta, rangeViewport.A);
          };
      // Keeps trying while delta differs from O, except when the target lies above the wanted spot
      // and the viewport top already equals O, where the view cannot scroll further up.
      Func<JetTuple<Int32<TextControlLine>, Int32<TextControlLine>>, bool> FHaveAnotherChance =
          (tuple) => tuple.A != Int32<TextControlLine>.O &&
            !(tuple.A < Int32<TextControlLine>.O && tuple.B == Int32<TextControlLine>.O);

      const int cMaxTry = 5;

      for (int i = 0; i < cMaxTry && FHaveAnotherChance(FObtainSelection()); ++i) {

        if (i != 0)
          FPump = FPumpMajor;
        FPump();

        // The view's own ensure and center calls come first; VsScrollBy then corrects whatever
        // delta is left.
        myVsTextControl.VsTextView.EnsureSpanVisible(new DocLineColumnRange(posDoc));
        FPump();
        myVsTextControl.VsTextView.CenterLines(posDoc.Line, Int32<DocLine>.I);
        FPump();
        myVsTextControl.VsTextView.CenterColumns(posDoc, Int32<DocColumn>.I);
        FPump();

        VsScrollBy(FObtainSelection().A);
        FPump();
      }

      var lnTxtDeltaFinal = FObtainSelection();

      if (FHaveAnotherChance(lnTxtDeltaFinal))
        throw new InvalidOperationException("Could not force VS into scrolling.");
      // False only when it stopped at the top of the view without reaching the wanted offset.
      return lnTxtDeltaFinal.A == Int32<TextControlLine>.O;
    }

    bool VsHasHorzScrollbar() {
      // Looks for a child with ID 1 in the parent of the view's window.
      return User32Dll.Helpers.GetDlgItem(User32Dll.Helpers.GetParent(myVsTextControl.VsTextView.GetWindowHandle()), 1) != IntPtr.Zero;
    }

    void VsScrollBy(Int32<TextControlLine> lines) {
      VsScrollBy(IVsTextView.ScrollBarAxis.Vertical, (int)lines);
    }

    void VsScrollBy(Int32<TextControlColumn> cols) {
      VsScrollBy(IVsTextView.ScrollBarAxis.Horizontal, (int)cols);
    }

    /// <summary>
    /// Shifts the first visible unit by units and clamps it to [min, max]. For example, 10 plus -25
    /// with min 0 gives 0.
    /// </summary>
    void VsScrollBy(IVsTextView.ScrollBarAxis axis, int units) {
      int min, max, visibleSize, firstVisibleUnit;
      myVsTextControl.VsTextView.GetScrollInfo(axis, out min, out max, out visibleSize, out firstVisibleUnit);
      firstVisibleUnit += units;
      firstVisibleUnit = firstVisibleUnit >= min ? firstVisibleUnit : min;
      firstVisibleUnit = firstVisibleUnit <= max ? firstVisibleUnit : max;
      myVsTextControl.VsTextView.SetScrollPosition(axis, firstVisibleUnit);
    }

    void VsScrollBy(IVsTextView.ScrollBarAxis axis, double fFractionOfViewport) {
      int min, max, visibleSize, firstVisibleUnit;
      myVsTextControl.VsTextView.GetScrollInfo(axis, out min, out max, out visibleSize, out firstVisibleUnit);
      // The shift is the rounded fraction of the visible size; for example, 0.25 of 40 gives 10
      // units.
      firstVisibleUnit += (int)Math.Round(visibleSize * fFractionOfViewport);
      firstVisibleUnit = firstVisibleUnit >= min ? firstVisibleUnit : min;
      firstVisibleUnit = firstVisibleUnit <= max ? firstVisibleUnit : max;
      myVsTextControl.VsTextView.SetScrollPosition(axis, firstVisibleUnit);
    }

    /// <summary>
    /// Returns at once when the view is dead. Unknown scroll types are logged and cause no scroll.
    /// </summary>
    public override void ScrollTo(ITextControlPos position, TextControlScrollType scrollType) {
      if (myVsTextControl.IsVsDead)
        return;

      JetTuple<Int32<TextControlLine>, Int32<TextControlLine>> rangeViewport = VsGetVertScrollRange();
      // Measured before validation, so every offset below is based on the viewport as it was on
      // entry.
      Int32<TextControlLine> lnViewportHeight = rangeViewport.B - rangeViewport.A;
      Func<double, Int32<TextControlLine>> FRelativeViewportHeight = factor => (Int32<TextControlLine>)(int)Math.Round((int)lnViewportHeight * factor);

      ValidatePositionInDocCoords(ref position);
      switch (scrollType) {
        case TextControlScrollType.MostCenteredIfOutside:
          // With a 30-line viewport, the factors 0.5, 0.2 and 0.8 give offsets of 15, 6 and 24
          // lines from the top.
          VsForceScroll(position.ToDocLineColumn(), FRelativeViewportHeight(0.5));
          break;
        case TextControlScrollType.MostCenteredIfOutside_smart:
          ScrollTo_Smart(position, Int32<TextControlLine>.O);
          break;
        case TextControlScrollType.FromTopIfOutside_smart:
          ScrollTo_Smart(position, Int32<TextControlLine>.O.Minus1());
          break;
        case TextControlScrollType.FromBottomIfOutside_smart:
          ScrollTo_Smart(position, Int32<TextControlLine>.O.Plus1());
          break;
        case TextControlScrollType.FromTopIfOutside:
          VsForceScroll(position.ToDocLineColumn(), FRelativeViewportHeight(0.2));
          break;
        case TextControlScrollType.FromBottomIfOutside:
          VsForceScroll(position.ToDocLineColumn(), FRelativeViewportHeight(0.8));
          break;
        case TextControlScrollType.ExactlyMatchingIfOutside:
          VsForceScroll(position.ToDocLineColumn(), Int32<TextControlLine>.I);
          break;
        case TextControlScrollType.DontCareIfOutside:
          // Message pumping is turned off for this type.
          ScrollTo_DontCare(position, bCanPumpWhenScrolling: false);
          break;
        default:
          Logger.LogException(new ArgumentOutOfRangeException(@"scrollType", scrollType, @"FAIL."));
          break;
      }
    }

    /// <summary>
    /// Converts canvas pixels to a column and a line and sets each axis directly, without checking
    /// the result.
    /// </summary>
    public override void ScrollTo(PointEx canvasPosition) {
      ScrollToX(canvasPosition);
      ScrollToY(canvasPosition);
    }
  }


}
