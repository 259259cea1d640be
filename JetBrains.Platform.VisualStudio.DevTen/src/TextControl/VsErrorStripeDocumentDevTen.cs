/*
 * Adapts the shared error stripe document to the Visual Studio WPF editor so markers line up with
 * the editor's own vertical scroll bar. The constructor finds the VerticalScrollBar and
 * RightControl margins and, for the lifetime, listens to view layout changes and scroll-bar track
 * span changes; each of these asks the base class to render again. GetMarkersSpaceRect fits the
 * marker area to the scroll bar's Track. The nested position cache maps each document line to a
 * 0..1 ratio from the scroll bar's Y coordinate for that line. ObtainAllHighlighters hands the
 * base class the valid highlighters shown on the stripe, ordered by start offset.
 */
namespace JetBrains.VsIntegration.DevTen.TextControl
{
  using System;
  using System.Linq;
  using System.Windows;
  using System.Windows.Controls.Primitives;
  using System.Windows.Media;
  using JetBrains.Annotations;
  using JetBrains.Application;
  using JetBrains.DataFlow;
  using JetBrains.DocumentModel;
  using JetBrains.TextControl;
  using JetBrains.TextControl.BaseImpl;
  using JetBrains.TextControl.Markup;
  using JetBrains.UI.Avalon;
  using JetBrains.UI.Icons;
  using JetBrains.Util.dataStructures.TypedIntrinsics;
  using JetBrains.VsIntegration.DevTen.Interop.Extension;
  using Microsoft.VisualStudio.Editor;
  using Microsoft.VisualStudio.Text;
  using Microsoft.VisualStudio.Text.Editor;

  using Rectangle = System.Drawing.Rectangle;

  internal sealed class VsErrorStripeDocumentDevTen : ErrorStripeDocumentBase
  {
    [NotNull] private readonly IWpfTextViewMargin myMarginRightControl;
    [NotNull] private readonly IWpfTextViewMargin myMarginVerticalScrollBar;
    [NotNull] private readonly VsTextControlDevTen myTextControl;
    [NotNull] private readonly IVerticalScrollBar myVsVerticalScrollBar;
    [NotNull] private readonly IDocumentMarkupManager myDocumentMarkupManager;

    internal VsErrorStripeDocumentDevTen(Lifetime lifetime, [NotNull] VsTextControlDevTen textControl,IShellLocks shellLocks,
                                         IVsEditorAdaptersFactoryService vsEditorAdaptersFactoryService,
                                         IDocumentMarkupManager documentMarkupManager,
                                         IHighlighterCustomization highlighterCustomization,
                                         DefaultTextControlSchemeManager defaultTextControlSchemeManager,
                                         IThemedIconManager iconman)
      : base(lifetime, textControl, shellLocks, documentMarkupManager, highlighterCustomization, defaultTextControlSchemeManager, iconman)
    {
      if (textControl == null)
        throw new ArgumentNullException("textControl");

      myTextControl = textControl;
      myDocumentMarkupManager = documentMarkupManager;
      // Layout changes move lines on the scroll map, so each one triggers a new render through the
      // base class's render signal.
      EventHandler<TextViewLayoutChangedEventArgs> FOnScrollInfoChange = (sender, args) => myRender.FireIncomingDontProlongate();
      // The handler is attached when the bracket opens and detached when the lifetime ends, so the
      // view holds no reference afterwards.
      lifetime.AddBracket(
        () => myTextControl.VsTextView.LayoutChanged += FOnScrollInfoChange,
        () => myTextControl.VsTextView.LayoutChanged -= FOnScrollInfoChange);

      myMarginVerticalScrollBar = myTextControl.VsTextView.GetTextViewHost(vsEditorAdaptersFactoryService).GetTextViewMargin("VerticalScrollBar");
      if (myMarginVerticalScrollBar == null)
        throw new InvalidOperationException("The text view has no vertical scroll bar margin.");
      // The scroll bar margin is cast directly; a margin that does not implement
      // IVerticalScrollBar makes construction throw InvalidCastException.
      myVsVerticalScrollBar = (IVerticalScrollBar)myMarginVerticalScrollBar;

      myMarginRightControl = myTextControl.VsTextView.GetTextViewHost(vsEditorAdaptersFactoryService).GetTextViewMargin("RightControl");
      if (myMarginRightControl == null)
        throw new InvalidOperationException("The text view has no right-contol margin.");

      EventHandler FOnTrackSpanChanged = (sender, args) => myRender.FireIncomingDontProlongate();
      // A change in the track span alters the Y coordinates used by GetScrollRatioCore, so markers
      // are rendered again.
      lifetime.AddBracket(() => myVsVerticalScrollBar.TrackSpanChanged += FOnTrackSpanChanged, () => myVsVerticalScrollBar.TrackSpanChanged -= FOnTrackSpanChanged);
    }

    protected override HighlighterPositionCache CreateHighlighterPositionCacheInstance()
    {
      return new VsHighlighterPositionCacheDevTen(this);
    }

    protected override Rectangle GetMarkersSpaceRect(System.Drawing.Size sizeView)
    {
      var defRectangle = base.GetMarkersSpaceRect(sizeView);

      // Takes the first Track found breadth-first in the scroll bar's visual tree; without one,
      // the base rectangle is used unchanged.
      var track = ((DependencyObject)myVsVerticalScrollBar).GetVisualDescendantsBreadthFirst().OfType<Track>().FirstOrDefault();
      if (track == null)
        return defRectangle;

      // Maps track coordinates into the RightControl margin, the space the stripe is drawn in.
      var trackToErrorStripeTransform = track.TransformToAncestor(myMarginRightControl.VisualElement);

      var topLeft = trackToErrorStripeTransform.Transform(new Point(0, 0));
      var bottomRight = trackToErrorStripeTransform.Transform((Point)track.RenderSize);
      var trackRectInErrorStrip = new Rect(topLeft, bottomRight);

      // Spans the full width and clips the track's vertical extent to the default rect; for
      // example a default of 0..400 and a track of 17..383 gives 17..383.
      var trackRectInErrorStripAlignedToDefaultRect = System.Drawing.Rectangle.FromLTRB(
        0, Math.Max((int)trackRectInErrorStrip.Top, defRectangle.Top),
        sizeView.Width - 1, Math.Min((int)trackRectInErrorStrip.Bottom, defRectangle.Bottom));
      // If the clipped area is under half the default height it falls back to the default; for
      // example a track of 0..100 against 0..400 gives 0.25. A negative height from a track
      // outside the default also falls back.
      if (((float)trackRectInErrorStripAlignedToDefaultRect.Height) / defRectangle.Height < 0.5f)
        trackRectInErrorStripAlignedToDefaultRect = defRectangle;

      return trackRectInErrorStripAlignedToDefaultRect;
    }

    protected override void ObtainAllHighlighters()
    {
      // Only valid highlighters that ask to show on the stripe are collected, appended to whatever
      // myHighlightersToShow already holds.
      myHighlightersToShow.AddRange(
        myDocumentMarkupManager
          .GetMarkupModel(myTextControl.Document)
          .GetHighlightersEnumerable()
          .Where(highlighter => highlighter.IsValid)
          .Where(highlighter => highlighter.ErrorStripeAttributes.IsShowing));

      // Sorted by start offset; highlighters with equal offsets may come out in any order.
      myHighlightersToShow.Sort((α, β) => α.Range.StartOffset.CompareTo(β.Range.StartOffset));
    }

    private class VsHighlighterPositionCacheDevTen : HighlighterPositionCache
    {
      [NotNull] private readonly VsErrorStripeDocumentDevTen myOwner;
      /// <summary>
      /// Built once in the constructor and reused for every line's position.
      /// </summary>
      [NotNull] private readonly GeneralTransform myTransformScrollbarYToErrorStripe;

      public VsHighlighterPositionCacheDevTen([NotNull] VsErrorStripeDocumentDevTen owner)
        : base(owner)
      {
        myOwner = owner;
        myTransformScrollbarYToErrorStripe = myOwner.myMarginVerticalScrollBar.VisualElement.TransformToAncestor(myOwner.myMarginRightControl.VisualElement);
      }

      /// <summary>
      /// Converts a document line to its share of the marker area's height, using the scroll bar's
      /// own mapping so markers match where the editor scrolls that line.
      /// </summary>
      protected override double GetScrollRatioCore(Int32<DocLine> docline)
      {
        var currentSnapshot = myOwner.myTextControl.VsTextView.TextSnapshot;

        int bufferPos = myOwner.myTextControl.Document.GetOffsetByCoords(new DocumentCoords(docline, Int32<DocColumn>.O));
        // Clamped to the snapshot length because SnapshotPoint rejects positions past the end, and
        // the document offset can exceed the current snapshot.
        bufferPos = Math.Min(bufferPos, currentSnapshot.Length);

        var snapshotPoint = new SnapshotPoint(currentSnapshot, bufferPos);

        double scrollRatio;
        // When the track has height, the line's Y on the scroll bar is moved into stripe
        // coordinates and made relative to the markers rect; for example Top 17, Height 366 and Y
        // 200 give (200-17)/366, about 0.5, then clamped to 0..1.
        if (myOwner.myVsVerticalScrollBar.TrackSpanHeight > 0)
        {
          var bufferPosYOnScrollBar = myOwner.myVsVerticalScrollBar.GetYCoordinateOfBufferPosition(snapshotPoint);
          var transformedCoord = myTransformScrollbarYToErrorStripe.Transform(new Point(0, bufferPosYOnScrollBar));

          var rectangle = myOwner.myRenderInfo.Value.MarkersSpaceRect;
          scrollRatio = (transformedCoord.Y - rectangle.Top) / rectangle.Height;
          scrollRatio = scrollRatio < 0 ? 0 : scrollRatio > 1 ? 1 : scrollRatio;
        }
        else
        {
          // Without a usable track, the ratio comes from the scroll map's coordinate relative to
          // its span, and is 0 when the span is empty or negative.
          var map = myOwner.myVsVerticalScrollBar.Map;
          var spanLength = map.End - map.Start;
          scrollRatio = spanLength > 0 ? (map.GetCoordinateAtBufferPosition(snapshotPoint) - map.Start) / spanLength : 0;
        }

        return scrollRatio;
      }
    }
  }
}
