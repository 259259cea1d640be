/*
 * Measures text geometry in pixels by asking the native view where line/column positions fall.
 * Character width comes from the editor font's 'm' and is taken once at construction. Row Y is the
 * row index times the view's line height. Extent height is the vertical distance from the document
 * start to the end of the text. Extent width is cached by CachedTextWidth and is the larger of the
 * widest row and the view window's width.
 */
using System;
using System.Drawing;
using System.Drawing.Text;
using JetBrains.Annotations;
using JetBrains.DocumentModel;
using JetBrains.Interop.WinApi;
using JetBrains.TextControl;
using JetBrains.TextControl.Graphics;
using JetBrains.TextControl.Util;
using JetBrains.Util.dataStructures.TypedIntrinsics;
using JetBrains.VsIntegration.Interop.Shim.TextManager;
using JetBrains.VsIntegration.UI;
using Microsoft.VisualStudio.TextManager.Interop;

namespace JetBrains.VsIntegration.Whidbey.TextControl {
  internal class VsTextControlCanvasWhidbey : ITextControlCanvas {
    private CachedTextWidth myCachedTextWidth;
    private readonly Width myCharacterWidth;
    private readonly VsTextControlWhidbey myTextControl;

    /// <summary>
    /// Measures the font against the view window's Graphics, then disposes both the font and the
    /// Graphics.
    /// </summary>
    internal VsTextControlCanvasWhidbey(VsTextControlWhidbey textControl, IVsTextManager vsTextManager) {
      myTextControl = textControl;
      myCachedTextWidth = new CachedTextWidth(this);

      IntPtr hWnd = myTextControl.VsTextView.GetWindowHandle();
      using (Graphics g = Graphics.FromHwnd(hWnd)) {
        Font font = VsFontsManager.GetVSEditorFont(vsTextManager);
        using (font) {
          myCharacterWidth = JetBrains.TextControl.Graphics.TextControlUtil.ObtainCharacterSize(font, g, 'm').Width;
        }
      }
    }

    internal Width CharacterWidth {
      get { return myCharacterWidth; }
    }

    internal Height GetLineHeight() {
      return myTextControl.VsTextView.GetLineHeight();
    }

    // Non-cached.
    private Width CalculateTextWidth() {
      Int32<TextControlLine> rowCount = ((ITextControl2) myTextControl).RowModel.GetRowCount();
      Width width = Width.ZERO;
      for (Int32<TextControlLine> index = Int32<TextControlLine>.O; index < rowCount; ++index) {
        Width rowWidth = GetRowWidth(((ITextControl2) myTextControl).RowModel.GetRow(index));
        if (rowWidth > width)
          width = rowWidth;
      }
      return width;
    }

    /// <summary>
    /// Computes the pixel distance between column 0 and the given column on the same row, each
    /// first converted to document coordinates.
    /// </summary>
    public X GetColumnX(IRow row, Int32<TextControlColumn> column) {
      POINT start =
          (POINT) myTextControl.VsTextView.GetPointOfLineColumn(
          myTextControl.Coords.FromTextControlLineColumn(new TextControlLineColumn(row.Index, Int32<TextControlColumn>.O))
              .ToDocLineColumn());

      // Requires a VsRow; any other IRow implementation fails at this cast.
      POINT end =
          (POINT) myTextControl.VsTextView.GetPointOfLineColumn(
          myTextControl.Coords.FromTextControlLineColumn(new TextControlLineColumn(((VsRowModelWhidbey.VsRow) row).Index, column))
              .ToDocLineColumn());

      return new X(end.x - start.x);
    }

    public Width GetRowWidth(IRow row) {
      // The row width is the x offset of its end-of-line column.
      return GetColumnX(row, row.GetEOLColumnIndex()) - X.Zero;
    }

    Height ITextControlCanvas.GetRowHeight(IRow row) {
      return GetLineHeight();
    }

    Y ITextControlCanvas.GetRowY(IRow row) {
      // For example, row index 4 with a 16-pixel line height gives Y = 64.
      return new Y((int) (((VsRowModelWhidbey.VsRow) row).Index)*GetLineHeight().Value);
    }

    Height ITextControlCanvas.GetExtentHeight() {
      int textLength = myTextControl.Document.GetTextLength();
      // An empty document has zero height, so no position lookups are made.
      if (textLength == 0)
        return Height.ZERO;

      JetBrains.VsIntegration.Interop.Shim.TextManager.IVsTextView vsTextView = myTextControl.VsTextView;
      // Finds the line and column of the position just past the last character.
      DocumentCoords coordsEol = vsTextView.GetBuffer().GetLineIndexOfPosition(textLength);

      JetBrains.VsIntegration.Interop.Shim.TextManager.IVsTextView vsTextView2 = this.myTextControl.VsTextView;
      POINT startPoint = (POINT) vsTextView2.GetPointOfLineColumn(new DocumentCoords());

      POINT endPoint = (POINT) myTextControl.VsTextView.GetPointOfLineColumn(coordsEol);

      return new Height(endPoint.y - startPoint.y);
    }

    Width ITextControlCanvas.GetExtentWidth() {
      return myCachedTextWidth.Get();
    }

    #region Nested type: CachedTextWidth

    /// <summary>
    /// Caches the extent width and recomputes it only when the horizontal scroll range changes. The
    /// first request always computes the width.
    /// </summary>
    private struct CachedTextWidth {
      /// <summary>
      /// CachedTextWidth is a mutable struct held in a non-readonly field, so Get updates that
      /// field in place; a readonly field would make Get work on a copy and lose the cache.
      /// </summary>
      private bool myIsValid;
      private int myMaxUnitWhenValid;
      private int myMinUnitWhenValid;
      private readonly VsTextControlCanvasWhidbey myOwner;

      private Width myWidth;

      public CachedTextWidth(VsTextControlCanvasWhidbey owner) {
        myOwner = owner;
        myIsValid = false;
        myWidth = Width.ZERO;
        myMinUnitWhenValid = 0;
        myMaxUnitWhenValid = 0;
      }

      public Width Get() {
        int minUnit;
        int maxUnit;

        // Only the minimum and maximum of the horizontal scroll range are used; the other two
        // outputs are discarded.
        int unused;
        myOwner.myTextControl.VsTextView.GetScrollInfo(
            JetBrains.VsIntegration.Interop.Shim.TextManager.IVsTextView.ScrollBarAxis.Horizontal,
            out minUnit,
            out maxUnit,
            out unused,
            out unused);

        // Recomputes on the first call and whenever either end of the horizontal scroll range
        // differs from the values seen at the last computation.
        if (!myIsValid || minUnit != myMinUnitWhenValid || maxUnit != myMaxUnitWhenValid) {
            Rectangle windowRect = new Rectangle();

          IntPtr hWnd = myOwner.myTextControl.VsTextView.GetWindowHandle();
          // Without a window handle the rectangle stays empty, so the window width counts as 0.
          if (hWnd != IntPtr.Zero)
            windowRect = User32Dll.Helpers.GetWindowRect(hWnd);

          int clientWidth = windowRect.Width;
          // For example, a widest row of 800 pixels in a 600-pixel-wide window gives 800; an empty
          // document in the same window gives 600.
          myWidth = Width.Max(myOwner.CalculateTextWidth(), new Width(clientWidth));

          myMinUnitWhenValid = minUnit;
          myMaxUnitWhenValid = maxUnit;
          myIsValid = true;
        }

        return myWidth;
      }
    }

    #endregion
  }
}
