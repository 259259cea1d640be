/*
 * Draws the error stripe beside a Visual Studio text view. The stripe covers the scrollbar track
 * without its arrow buttons, and the text view's scroll-info changes feed the base class's render
 * signal. ObtainAllHighlighters collects every highlighter that has stripe attributes, ordered by
 * start offset. The nested position cache turns a document line into a ratio from 0 to 1. It does
 * this through the visual line number, folding collapsed regions to their start, divided by a line
 * count that is padded with one viewport height.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.DocumentModel;
using JetBrains.Interop.WinApi;
using JetBrains.TextControl;
using JetBrains.TextControl.BaseImpl;
using JetBrains.TextControl.Coords;
using JetBrains.TextControl.Data;
using JetBrains.TextControl.Markup;
using JetBrains.UI.Icons;
using JetBrains.Util.Lazy;
using JetBrains.Util.dataStructures.TypedIntrinsics;
using JetBrains.VsIntegration.TextControl;
using Rects = JetBrains.Util.Rects;
using JetBrains.VsIntegration.Whidbey.TextControl.TextViewShimImpl;

namespace JetBrains.VsIntegration.Whidbey.TextControl.Windows
{
  internal sealed class VsErrorStripeDocumentWhidbey : ErrorStripeDocumentBase
  {
    [NotNull] private readonly VsTextControlWhidbey myTextControl;
    [NotNull] private readonly IDocumentMarkupManager myDocumentMarkupManager;

    internal VsErrorStripeDocumentWhidbey(
      [NotNull] Lifetime lifetime,
      [NotNull] VsTextControlWhidbey textControl,
      IShellLocks shellLocks,
      IHighlighterCustomization highlighterCustomization,
      IDocumentMarkupManager documentMarkupManager,
      DefaultTextControlSchemeManager defaultTextControlSchemeManager, IThemedIconManager iconman)
      : base(lifetime, textControl, shellLocks, documentMarkupManager, highlighterCustomization, defaultTextControlSchemeManager, iconman)
    {
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");
      if (textControl == null)
        throw new ArgumentNullException("textControl");

      myTextControl = textControl;
      myDocumentMarkupManager = documentMarkupManager;

      // The scroll-info event is connected only for the lifetime's duration and feeds the render
      // signal through IncomingDontProlongate.
      myTextControl.VsTextViewEvents.ChangeScrollInfo.FlowInto(lifetime, myRender.IncomingDontProlongate);
    }

    protected override HighlighterPositionCache CreateHighlighterPositionCacheInstance()
    {
      return new VsHighlighterPositionCacheWhidbey(this);
    }

    protected override Rectangle GetMarkersSpaceRect(Size sizeView)
    {
      // scrollbar area without its arrow buttons

      var rcView = new Rectangle(new System.Drawing.Point(0, 0), sizeView);

      unsafe
      {
        var textViewHandle = myTextControl.VsTextView.GetWindowHandle();
        // GetWindowRect returns screen coordinates, and MapWindowPoints converts them into the
        // parent's client coordinates. The 2u count treats the RECT as two POINTs, its top-left
        // and bottom-right corners.
        void* hWnd = User32Dll.GetParent((void*)(IntPtr)textViewHandle);
        void* hScrollbar = User32Dll.GetDlgItem(hWnd, 2);

        RECT r;
        User32Dll.GetWindowRect(hScrollbar, &r);
        User32Dll.MapWindowPoints(null, hWnd, (POINT*)&r, 2u);
        Rectangle rcRaw = (Rectangle)r;

        Rectangle rc = rcRaw;
        Rects.Dock(ref rc, DockStyle.Top, SystemInformation.VerticalScrollBarArrowHeight);
        Rects.Dock(ref rc, DockStyle.Bottom, SystemInformation.VerticalScrollBarArrowHeight);

        // The result uses the view's horizontal span and the trimmed scrollbar's vertical span.
        return Rects.FromLtrbNonnegative(rcView.Left, rc.Top, rcView.Right, rc.Bottom);
      }
    }

    protected override void ObtainAllHighlighters()
    {
      // AddRange appends, so the list must be emptied before this call if duplicates are to be
      // avoided.
      myHighlightersToShow.AddRange(myDocumentMarkupManager.GetMarkupModel(myTextControl.Document).GetHighlightersEnumerable()
        .Where(highlighter => highlighter.IsValid)
        .Where(highlighter => highlighter.ErrorStripeAttributes.IsShowing));
      // The sort by start offset is stable only in order, not identity: highlighters with equal
      // start offsets may come out in any relative order.
      myHighlightersToShow.Sort((α, β) => α.Range.StartOffset.CompareTo(β.Range.StartOffset));
    }


    class VsHighlighterPositionCacheWhidbey : HighlighterPositionCache
    {
      readonly IVisualPositionRangesHash myCollapsedRegionsHash;
      readonly JetBrains.Util.Lazy.Lazy<Int32<TextControlLine>> myLinesCount;
      readonly VsErrorStripeDocumentWhidbey myOwner;

      public VsHighlighterPositionCacheWhidbey([NotNull] VsErrorStripeDocumentWhidbey owner)
        : base(owner)
      {
        myOwner = owner;
        // The cast throws if the coordinate conversion core is not the Whidbey implementation. The
        // collapsed-regions hash is read once here, so later fold changes need a new cache.
        var textControlCoordinateConversionWhidbey = (VsTextControlCoordinateConversionWhidbey)((TextControlCoords)myOwner.myTextControl.Coords).ConversionCore;
        myCollapsedRegionsHash = textControlCoordinateConversionWhidbey.HiddenTextManager.GetAllCollapsedRegionsHash();
        // The line count is computed lazily on first use and then reused for the life of the
        // cache.
        myLinesCount = Lazy.Of(GetLineCount);
      }

      Int32<TextControlLine> GetLineCount()
      {
        ITextControl textControl = myOwner.myTextControl;

        // For an empty document, document length is zero, so GetLineColumn (clamping input to zero) returns
        // line number zero, but we need the total number of lines, which is zero, but for non-empty document
        // document length is one less than the number of lines.

        int docLength = textControl.Document.GetTextLength();
        Int32<TextControlLine> lineCount = textControl.Coords.FromDocOffset(Math.Max(0, docLength - 1)).ToTextControlLineColumn().Line;

        System.Windows.Rect visibleRect = Lifetimes.Using(lifetime => textControl.Window.CreateViewportAnchor(lifetime).Rectangle.Value);
        // The count is padded with a viewport's worth of lines. For example, with the last line at
        // index 99, a 400 px viewport and 16 px lines, the pad is ceil(25)−1 = 24, giving 123.
        lineCount += (Int32<TextControlLine>) 
          ((int) Math.Ceiling(visibleRect.Height / myOwner.myTextControl.VsTextView.GetLineHeight().Value) - 1);
        return lineCount;
      }

      Int32<TextControlLine> GetTextLineNumber(Int32<DocLine> docline)
      {
        ITextControlPos pos = myOwner.TextControl.Coords.FromDocLineColumn(new DocumentCoords(docline, Int32<DocColumn>.O));
        // A line inside a collapsed region maps to the visual line of the region's start, so every
        // hidden line shares one stripe position.
        DocLineColumnRange? rangeInContainingCollapsedRegion = myCollapsedRegionsHash.FindContainingRange(pos.ToDocLineColumn());
        ITextControlPos visualPosition = rangeInContainingCollapsedRegion.HasValue
          ? myOwner.TextControl.Coords.FromDocLineColumn(rangeInContainingCollapsedRegion.Value.Start)
          : pos;
        return visualPosition.ToTextControlLineColumn().Line;
      }

      protected override double GetScrollRatioCore(Int32<DocLine> docline)
      {
        double result = (int) GetTextLineNumber(docline) / (double) (int) myLinesCount.Value;
        // The negated comparison also catches NaN. For example, 0/0 from an empty count returns 0,
        // while a positive line over a zero count gives +∞ and returns 1.
        if (!(result >= 0))
          return 0;
        if (!(result <= 1))
          return 1;
        return result;
      }
    }
  }
}
