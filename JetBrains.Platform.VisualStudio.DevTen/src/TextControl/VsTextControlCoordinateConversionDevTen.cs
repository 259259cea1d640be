/*
 * Converts positions between the text control's line/column space (the view's visual snapshot),
 * document line/column and offsets (the view's text snapshot), viewport pixels, canvas pixels and
 * screen points for a WPF text view. Line/column positions go through the view's buffer graph:
 * down to the text snapshot or up to the visual snapshot. Pixel rectangles come from the formatted
 * view lines. When a position lies outside them, it is extrapolated from the first or last visible
 * line using an average line height. Canvas coordinates are viewport coordinates shifted so that
 * the default line/column sits at the origin. Screen coordinates go through the view's visual
 * element, with fallbacks when it has no presentation source.
 */
using System.Drawing;
using System.Linq;
using System.Windows;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Formatting;
using JetBrains.Annotations;
using JetBrains.DocumentModel;
using JetBrains.TextControl;
using JetBrains.TextControl.Coords;
using JetBrains.TextControl.Graphics;
using JetBrains.UI.Avalon;
using JetBrains.UI.CrossFramework;
using JetBrains.Util;
using JetBrains.VsIntegration.DevTen.Interop.Shim;
using System;
using JetBrains.Util.dataStructures.TypedIntrinsics;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using Rect = System.Windows.Rect;

namespace JetBrains.VsIntegration.DevTen.TextControl
{
  /// <summary>
  /// Bound to one text view captured at construction; each conversion reads that view's current
  /// layout, so results shift as the view scrolls or reformats.
  /// </summary>
  internal sealed class VsTextControlCoordinateConversionDevTen : TextControlCoordinateConversionCore
  {
    /// <summary>
    /// Taken from the text control once in the constructor and never reassigned.
    /// </summary>
    private readonly IWpfTextView VsView;

    [NotNull]
    public readonly VsTextControlDevTen VsTextControl;

    public VsTextControlCoordinateConversionDevTen([NotNull] VsTextControlDevTen textcontrol)
      : base(textcontrol)
    {
      VsTextControl = textcontrol;
      VsView = VsTextControl.VsTextView;
    }

    /// <summary>
    /// Returns a rectangle relative to the viewport's top-left corner; without a line collection it
    /// returns a 1×1 rectangle at the origin.
    /// </summary>
    public Rect TextControlLineColumn_To_Viewport(TextControlLineColumn posText)
    {
      IWpfTextViewLineCollection lines = VsView.TextViewLines;

      if (lines == null)
        return new Rect(new Size(1, 1));

      // The position is built in the visual snapshot, then mapped down to the text snapshot,
      // because formatted lines and character bounds are looked up by text-snapshot positions.
      VirtualSnapshotPoint vptTxt = posText.ToVsVirtualSnapshotPoint(VsView);
      var vptDoc = MapVsVirtualPoint_TextControlToDoc(vptTxt).AssertValid();
      if (vptDoc.Position.Snapshot != VsView.TextSnapshot)
        throw new InvalidOperationException("Snapshot mismatch after coordinate translation.");

      // Returns null when the position is not among the currently formatted lines, for example
      // when it is scrolled out of view.
      var vsTextViewLine = VsView.TextViewLines.GetTextViewLineContainingBufferPosition(vptDoc.Position);
      ITextViewLine formattedLine = vsTextViewLine;

      if (formattedLine == null)
      {
        // Fallback: format the containing visual line on its own, then pick the formatted line
        // whose extent, including the line break, contains the point; a wrapped line yields
        // several candidates.
        var formattedLines = VsView.FormattedLineSource.FormatLineInVisualBuffer(vptTxt.Position.GetContainingLine());
        formattedLine = formattedLines.FirstOrDefault(ln => ((ITextViewLine)ln).ExtentIncludingLineBreakAsMappingSpan.GetSpans(vptTxt.Position.Snapshot).Any(span => span.Contains(vptTxt.Position)));
      }

      TextBounds? cb = formattedLine == null 
             ? (TextBounds?)null 
             : formattedLine.GetCharacterBounds(vptDoc.Position);
      Size? sz = null;
      double x, linetop;

      if (cb != null)
      {
        x = cb.Value.Left;

        // Character bounds stop at the line end, so each virtual space adds one space width, e.g.
        // Left 100, 3 virtual spaces, space width 7 gives x = 121.
        if (vptDoc.IsInVirtualSpace)
          x += vptTxt.VirtualSpaces * VsView.FormattedLineSource.GetSpaceWidth();

        sz = new Size(cb.Value.Width, cb.Value.Height);
      }
      else
      {
        // Without bounds the column is estimated in space widths, e.g. column 10 at width 7 gives
        // x = 70.
        x = (int) posText.Column * VsView.FormattedLineSource.GetSpaceWidth();
      }

      // Subtracting ViewportLeft accounts for horizontal scrolling.
      x -= VsView.ViewportLeft;

      // y is the height used when no character size is known; the extrapolation branch replaces it
      // with the average line height.
      double y = 1;
      if (formattedLine != null && formattedLine.VisibilityState != VisibilityState.Unattached)
      {
        // cb has a value whenever formattedLine is non-null, so its top is read directly here.
        linetop = cb.Value.Top;
      }
      else
      {
        Int32<TextControlLine> iTextControlLine = posText.Line;
        // A position before the formatted span is measured from the first visible line; any other
        // position is measured from the last.
        PointTrackingMode whichend = vptDoc.Position < lines.FormattedSpan.Start ? PointTrackingMode.Negative : PointTrackingMode.Positive;
        ITextViewLine anchorLine = whichend == PointTrackingMode.Negative ? lines.FirstVisibleLine : lines.LastVisibleLine;
        Int32<TextControlLine> anchorLineNumber = GetTextViewLineNumber(VsView, anchorLine, whichend);

        y = GetAverageLineHeight(VsView);
        linetop = anchorLine.Top + y * (int)(iTextControlLine - anchorLineNumber);
      }

      double top = linetop - VsView.ViewportTop;

      // Without character bounds, the rectangle is one space wide and one average line tall.
      var viewport = new Rect(new Point(x, top), sz ?? new Size(VsView.FormattedLineSource.GetSpaceWidth(), y));

      return viewport.AssertIsReal("Failed to get a valid resulting viewport rectangle.");
    }

    /// <summary>
    /// Rejects non-finite input; returns the default position when the view has no line collection.
    /// </summary>
    public TextControlLineColumn Viewport_To_TextControlLineColumn(Point ptViewport)
    {
      if (NumberUtil.IsNanOrInf(ptViewport.X) || NumberUtil.IsNanOrInf(ptViewport.Y))
      {
        var ex = new ArgumentException("The viewport point coordinates are not numbers.");
        throw ex;
      }

      IWpfTextViewLineCollection lines = VsView.TextViewLines;

      if (lines == null)
        return default(TextControlLineColumn);

      if (NumberUtil.IsNanOrInf(VsView.ViewportTop) || NumberUtil.IsNanOrInf(VsView.ViewportLeft))
      {
        var ex = new InvalidOperationException("Text View viewport origin is not a number.");
        throw ex;
      }

      IWpfTextView tview = VsView;
      // Converts viewport coordinates to view coordinates by adding the scroll offsets, which
      // view-line queries expect.
      double y = ptViewport.Y + VsView.ViewportTop;
      double x = ptViewport.X + VsView.ViewportLeft;

      ITextViewLine vslin = lines.GetTextViewLineContainingYCoordinate(y);
      TextControlLineColumn tc;
      if (vslin != null)
      {
        VirtualSnapshotPoint vptcarettext;

        // Left of the text snaps to the line start. Right of it snaps to the line end plus
        // truncated virtual spaces, e.g. 30 pixels past TextRight at width 7 gives 4 spaces.
        if (x < vslin.TextLeft)
          vptcarettext = new VirtualSnapshotPoint(vslin.Start);
        else if (x > vslin.TextRight)
          vptcarettext = new VirtualSnapshotPoint(vslin.End, (int)((x - vslin.TextRight) / tview.FormattedLineSource.GetSpaceWidth()));
        else
        {
          // The lookup can return null; the line start is used then.
          SnapshotPoint? posinCursorline = vslin.GetBufferPositionFromXCoordinate(x);
          vptcarettext = new VirtualSnapshotPoint(posinCursorline ?? vslin.Start);

        }

        vptcarettext = vptcarettext.AssertValid();

        // View-line positions are mapped up to the visual snapshot before being read as a text
        // control line/column.
        var vptcaretdoc = MapVsVirtualPoint_DocToTextControl(vptcarettext);
        tc = vptcaretdoc.AsTextControlLineColumn();
      }
      else
      {
        // Outside the formatted lines, the line is extrapolated from the nearer visible edge and
        // then clamped to the visual snapshot's line range.
        PointTrackingMode pointTrackingMode_whichline = y < lines.FirstVisibleLine.Top ? PointTrackingMode.Negative : PointTrackingMode.Positive;
        ITextViewLine anchoringLine = pointTrackingMode_whichline == PointTrackingMode.Negative ? lines.FirstVisibleLine : lines.LastVisibleLine;
        Int32<TextControlLine> anchoringLineNumber = GetTextViewLineNumber(tview, anchoringLine, pointTrackingMode_whichline);

        var line = anchoringLineNumber + (Int32<TextControlLine>)(int)((y - anchoringLine.Top)/anchoringLine.Height);
        if (line < Int32<TextControlLine>.O)
          line = Int32<TextControlLine>.O;
        if (line >= (Int32<TextControlLine>)tview.VisualSnapshot.LineCount)
          line = ((Int32<TextControlLine>)tview.VisualSnapshot.LineCount).Minus1();

        // x still includes ViewportLeft here, so the column counts from the text's left edge
        // rather than the viewport's.
        var col = (Int32<TextControlColumn>) (int) (x/VsView.FormattedLineSource.GetSpaceWidth());
        tc = new TextControlLineColumn(line, col);
      }

      return tc;
    }

    internal static double GetAverageLineHeight([NotNull] IWpfTextView textview)
    {
      if (textview == null)
        throw new ArgumentNullException("textview");

      IWpfTextViewLineCollection lines = textview.TextViewLines;

      if (lines == null)
        return 16;

      ITextViewLine vsLastLine = lines.LastVisibleLine;
      ITextViewLine vsFirstLine = lines.FirstVisibleLine;

      if (vsFirstLine == vsLastLine)
        return vsFirstLine.Height;

      Int32<TextControlLine> lineCount = GetTextViewLineNumber(textview, vsLastLine, PointTrackingMode.Positive);
      Int32<TextControlLine> firstLine = GetTextViewLineNumber(textview, vsFirstLine, PointTrackingMode.Negative);

      // Guards the division when both visible lines map to the same visual line number.
      if (lineCount == firstLine)
        return vsFirstLine.Height;

      double avgLineHeight = (vsLastLine.Top - vsFirstLine.Top) / (int)(lineCount - firstLine);
      if (NumberUtil.IsNanOrInf(avgLineHeight))
        throw new InvalidOperationException("The calculated average line height was not a number.");

      return avgLineHeight;
    }

    internal static Int32<TextControlLine> GetTextViewLineNumber([NotNull] IWpfTextView textview, [NotNull] ITextViewLine line, PointTrackingMode whichend)
    {
      if (textview == null)
        throw new ArgumentNullException("textview");
      if (line == null)
        throw new ArgumentNullException("line");

      var snapshotVisual = textview.VisualSnapshot;

      var vsVisualSpans = line.ExtentAsMappingSpan.GetSpans(snapshotVisual);

      SnapshotSpan? firstVisualSpan =
        whichend == PointTrackingMode.Negative 
        ? vsVisualSpans.Select(span => new SnapshotSpan?(span)).FirstOrDefault() 
        : vsVisualSpans.Select(span => new SnapshotSpan?(span)).LastOrDefault();

      var firstVisualPos = firstVisualSpan != null
                           ? (whichend == PointTrackingMode.Negative 
                              ? firstVisualSpan.Value.Start 
                              : firstVisualSpan.Value.End)
                           : new SnapshotPoint(snapshotVisual, 0);

      int lineNumber = snapshotVisual.GetLineNumberFromPosition(firstVisualPos.Position);
      return (Int32<TextControlLine>)lineNumber;
    }

    internal static JetBrains.TextControl.Graphics.Rect GetViewportRectFromTextView([NotNull] IWpfTextView view)
    {
      if (view == null)
        throw new ArgumentNullException("view");

      IWpfTextViewLineCollection lines = view.TextViewLines;

      if (lines == null)
        return new JetBrains.TextControl.Graphics.Rect(default(PointEx), new JetBrains.TextControl.Graphics.Size(new Width(1), new Height(1)));

      ITextViewLine firstViewLine = lines.FirstVisibleLine;

      double linetop = firstViewLine.Top - GetAverageLineHeight(view)*(int)GetTextViewLineNumber(view, firstViewLine, PointTrackingMode.Negative);
      double y = view.ViewportTop - linetop;

      return new JetBrains.TextControl.Graphics.Rect(new X((float)view.ViewportLeft),
                      new Y((float)y),
                      new Width((float)view.ViewportWidth),
                      new Height((float)view.ViewportHeight));
    }

    /// <summary>
    /// Maps a text-snapshot point up to the current visual snapshot. When the upward mapping fails,
    /// it uses the nearest visual-buffer point instead. Throws if the result is in another buffer.
    /// </summary>
    private VirtualSnapshotPoint MapVsVirtualPoint_DocToTextControl(VirtualSnapshotPoint vptDoc)
    {
      SnapshotPoint? point0 = VsView.BufferGraph.MapUpToTop2(vptDoc.Position, PointTrackingMode.Negative, PositionAffinity.Predecessor);
      SnapshotPoint point = point0 ?? VsView.TextViewModel.GetNearestPointInVisualBuffer(vptDoc.Position);

      if (point.Snapshot.TextBuffer != VsView.VisualSnapshot.TextBuffer)
        throw new InvalidOperationException("The visual buffer is not the top buffer.");

      if (point.Snapshot != VsView.VisualSnapshot)
        point = point.TranslateTo(VsView.VisualSnapshot, PointTrackingMode.Negative);

      // Virtual spaces only exist past a line's end, so they are kept only when the mapped point
      // lands on that end and dropped otherwise.
      bool isEOL = point.Position == point.GetContainingLine().End;
      return new VirtualSnapshotPoint(point.AssertValid(), isEOL ? vptDoc.VirtualSpaces : 0).AssertValid();
    }

    /// <summary>
    /// Maps a visual point down to the text snapshot; an unmappable point becomes offset 0, with
    /// the same end-of-line rule for virtual spaces.
    /// </summary>
    private VirtualSnapshotPoint MapVsVirtualPoint_TextControlToDoc(VirtualSnapshotPoint vptText)
    {
      SnapshotPoint? pointToText = VsView.BufferGraph.MapDownToSnapshot(vptText.Position, PointTrackingMode.Negative, VsView.TextSnapshot, PositionAffinity.Predecessor);
      SnapshotPoint point = pointToText ?? new SnapshotPoint(VsView.TextSnapshot, 0);

      bool isEOL = point.Position == point.GetContainingLine().End;
      return new VirtualSnapshotPoint(point.AssertValid(), isEOL ? vptText.VirtualSpaces : 0).AssertValid();
    }

    /// <summary>
    /// When the element has no presentation source, returns the centre of its content bounds, or
    /// the origin if those bounds are not real.
    /// </summary>
    private Point Screen_To_Viewport(Point ptScreen)
    {
      ptScreen.AssertIsReal("Invalid screen point.");
      PresentationSource source = PresentationSource.FromVisual(VsView.VisualElement);

      if (source == null) // not visible, safe to return anything.
      {
        Rect bounds = System.Windows.Media.VisualTreeHelper.GetContentBounds(VsView.VisualElement);
        if (bounds.IsNanOrInf())
          return default(Point);
        return bounds.GetCenter().AssertIsReal("Failed to get the center point.");
      }

      return VsView.VisualElement.PointFromScreen(ptScreen).AssertIsReal("Visual element failed to translate a point from screen to local coordinates.");
    }

    /// <summary>
    /// When the element has no presentation source, returns the centre of the primary screen.
    /// </summary>
    private Point Viewport_To_Screen(Point ptViewport)
    {
      ptViewport.AssertIsReal("Invalid viewport point.");
      PresentationSource source = PresentationSource.FromVisual(VsView.VisualElement);

      if (source == null) // not visible, safe to return anything.
      {
        Rect scr = new Rect(new Point(), new Size(SystemParameters.PrimaryScreenWidth, SystemParameters.PrimaryScreenHeight));
        return scr.GetCenter().AssertIsReal("Primary screen center point failed.");
      }

      return VsView.VisualElement.PointToScreen(ptViewport).AssertIsReal("Visual element failed to translate a point from local to screen coordinates.");
    }
    
    /// <summary>
    /// The default position's viewport location is the canvas origin, so adding it turns a canvas
    /// point into a viewport point.
    /// </summary>
    public override TextControlLineColumn Canvas_To_TextControlLineColumn(PointEx ptCanvas)
    {
      var ctltextinview = this.TextControlLineColumn_To_Viewport(default(TextControlLineColumn));
      Point ptViewport = ((Point)ptCanvas.ToPointF().ToAvalonPoint96().AssertIsReal("Invalid canvas point.")) + (Vector)ctltextinview.Location;
      return Viewport_To_TextControlLineColumn(ptViewport);
    }

    /// <summary>
    /// Document-to-text-control conversions map up to the visual snapshot; the reverse ones below
    /// map down to the text snapshot.
    /// </summary>
    public override TextControlLineColumn DocLineColumn_To_TextControlLineColumn(DocumentCoords doccoords)
    {
      var vptcaret = doccoords.ToVsVirtualSnapshotPoint(VsView);
      var vptdoc = MapVsVirtualPoint_DocToTextControl(vptcaret);
      return vptdoc.AsTextControlLineColumn();
    }

    public override TextControlLineColumn DocOffset_To_TextControlLineColumn(DocOffsetAndVirtual docoffset)
    {
      var vptcaret = docoffset.ToVsVirtualSnapshotPoint(VsView);
      var vptdoc = MapVsVirtualPoint_DocToTextControl(vptcaret);
      return vptdoc.AsTextControlLineColumn();
    }

    public override TextControlLineColumn Screen_To_TextControlLineColumn(System.Drawing.Point ptScreen)
    {
      return Viewport_To_TextControlLineColumn(Screen_To_Viewport((Point)ptScreen.ToAvalonPoint96()));
    }

    /// <summary>
    /// Inverse of the canvas conversion: subtracts the default position's viewport location from
    /// the rectangle's location.
    /// </summary>
    public override JetBrains.TextControl.Graphics.Rect TextControlLineColumn_To_Canvas(TextControlLineColumn posText)
    {
      Rect posViewport = TextControlLineColumn_To_Viewport(posText);
      Point ptCanvasTranslate = TextControlLineColumn_To_Viewport(default(TextControlLineColumn)).Location;

      return new JetBrains.TextControl.Graphics.Rect(new Rect((Point)(posViewport.Location - ptCanvasTranslate), posViewport.Size).ToWinFormsRectangleF96());
    }

    public override DocumentCoords TextControlLineColumn_To_DocLineColumn(TextControlLineColumn posText)
    {
      var vptcaret = posText.ToVsVirtualSnapshotPoint(VsView);
      var vptdoc = MapVsVirtualPoint_TextControlToDoc(vptcaret);
      return vptdoc.AsDocLineColumn();
    }

    public override DocOffsetAndVirtual TextControlLineColumn_To_DocOffset(TextControlLineColumn posText)
    {
      var vptcaret = posText.ToVsVirtualSnapshotPoint(VsView);
      var vptdoc = MapVsVirtualPoint_TextControlToDoc(vptcaret);
      return vptdoc.AsDocOffsetAndVirtual();
    }

    /// <summary>
    /// Both corners are converted separately, so the result's size includes any scaling between
    /// viewport and screen.
    /// </summary>
    public override Rectangle TextControlLineColumn_To_Screen(TextControlLineColumn posText)
    {
      Rect posViewport = TextControlLineColumn_To_Viewport(posText);
      Point pt1 = Viewport_To_Screen(posViewport.Location);
      Point pt2 = Viewport_To_Screen(posViewport.Location + (Vector) posViewport.Size);
      return (new Rect(pt1, pt2 - pt1)).
        AssertIsReal("Failed to get the combined rectangle.").ToWinFormsRectangle96();
    }

    /// <summary>
    /// WinForms overloads convert through the 96-suffixed point helpers and delegate to the
    /// WPF-point versions above.
    /// </summary>
    protected override System.Drawing.Point Screen_To_Viewport(System.Drawing.Point ptScreen)
    {
      var ptavalonScreen = ptScreen.ToAvalonPoint96();
      var ptAvalonViewport = Screen_To_Viewport(ptavalonScreen);
      return ptAvalonViewport.ToWinFormsPoint96();
    }

    protected override System.Drawing.Point Viewport_To_Screen(System.Drawing.Point ptViewport)
    {
      var ptavalonViewport = ptViewport.ToAvalonPoint96();
      var ptAvalonScreen = Viewport_To_Screen(ptavalonViewport);
      return ptAvalonScreen.ToWinFormsPoint96();
    }
  }
}
