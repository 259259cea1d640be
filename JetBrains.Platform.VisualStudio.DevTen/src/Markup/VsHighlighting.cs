/*
 * Draws text adornments and supplies Quick Info tooltips in Visual Studio text editors. A
 * MEF-exported view listener creates one visual manager for each document view. The manager
 * redraws tag adornments whenever the layout or the tags change: it maps each tag's span down to
 * the view's snapshot, builds rectangles for the whole span and for its non-whitespace text on
 * each line, and passes them to the tag to draw. Separately, a provider creates a quick info
 * source for non-projection buffers, which gathers tooltips from adornment and classification tags
 * at the trigger point. Each entry point catches and logs exceptions instead of letting them reach
 * the editor.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Formatting;
using Microsoft.VisualStudio.Text.Projection;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;
using JetBrains.Application;
using JetBrains.UI.Components.Theming;
using JetBrains.UI.RichText;
using JetBrains.Util;
using JetBrains.VsIntegration.UI;

namespace JetBrains.VsIntegration.DevTen.Markup
{
  [Export(typeof (IWpfTextViewCreationListener))]
  [ContentType("text")]
  [TextViewRole("DOCUMENT")]
  [PartCreationPolicy(CreationPolicy.Shared)]
  public sealed class VsHighlightingViewListener : IWpfTextViewCreationListener
  {
    /// <summary>
    /// Adornment layer that the manager draws on; the editor places it after outlining and before
    /// selection highlighting.
    /// </summary>
    [Export]
    [OrderAttribute(Before = "SelectionAndProvisionHighlight",After = "Outlining")]
    [Name("SyneLio AddinAdornmentLayer")]
    internal AdornmentLayerDefinition AdornmentLayer;

    [Export]
    [Name("SyneLio AddinCurrentLine")]
    [OrderAttribute(Before = "Outlining")]
    internal AdornmentLayerDefinition CurrentLineLayer;

    [Import]
    internal IEditorFormatMapService EditorFormatMapService { get; set; }

    [Import]
    internal IViewTagAggregatorFactoryService TagAggregatorFactoryService { get; set; }

    #region Implementation of IWpfTextViewCreationListener

    /// <summary>
    /// The manager is not stored; it stays reachable through the handlers it subscribes on the view
    /// and its tag aggregator until the view closes.
    /// </summary>
    void IWpfTextViewCreationListener.TextViewCreated(IWpfTextView textView)
    {
      try
      {
        new VsHighlightingVisualManager(textView, TagAggregatorFactoryService, EditorFormatMapService);
      }
      catch (Exception e)
      {
        Logger.LogException(e);
      }
    }

    #endregion
  }

  /// <summary>
  /// Keeps one view's adornment layer in step with the VsTextAdornmentTag tags: it clears and
  /// redraws the affected span on each layout pass and on each tag change, then unsubscribes on
  /// close.
  /// </summary>
  internal class VsHighlightingVisualManager
  {
    readonly IAdornmentLayer myAdornmentLayer;
    readonly IWpfTextView myTextView;
    /// <summary>
    /// Not readonly because OnTextViewClosed disposes it and sets it to null.
    /// </summary>
    ITagAggregator<VsTextAdornmentTag> myTagAggregator;
    readonly IEditorFormatMap myFormatMap;

    internal VsHighlightingVisualManager(IWpfTextView textView, 
      IViewTagAggregatorFactoryService tagAggregatorFactoryService, IEditorFormatMapService formatMap)
    {
      myTextView = textView;      
      myFormatMap = formatMap.GetEditorFormatMap(myTextView);
      myAdornmentLayer = myTextView.GetAdornmentLayer(Defines.ProductName + "AdornmentLayer");

      myTextView.LayoutChanged += OnLayoutChanged;
      myTextView.Closed += OnTextViewClosed;
      myTagAggregator = tagAggregatorFactoryService.CreateTagAggregator<VsTextAdornmentTag>(textView);
      myTagAggregator.TagsChanged += OnTagsChanged;
    }

    /// <summary>
    /// Returns the left and right X of the part of multilineSpan on this line, with the left edge
    /// moved to the first non-whitespace character. For a line "    foo();" fully covered, the
    /// minimum left is the indent start and the loop stops at 'f' (index 4), so left becomes the
    /// left edge of 'f'. Throws if the line does not intersect the span, and returns null when the
    /// line gives no text bounds for it.
    /// </summary>
    private static Pair<double, double>? GetSignificantTextBounds(ITextViewLine line, SnapshotSpan multilineSpan)
    {
      var intersectedSpan = multilineSpan.Intersection(line.ExtentIncludingLineBreak);

      if (intersectedSpan == null)
        throw new InvalidOperationException("Line should intersect with span");
        
      var snapshot = line.Snapshot;
      var span = intersectedSpan.Value;
      var lineBounds = line.GetNormalizedTextBounds(span);
      if (lineBounds.Count == 0)
        return null;

      var minLineLeft = lineBounds.Min(bounds => bounds.Left);
      var lineRight = lineBounds.Max(bounds => bounds.Right);

      // Find first non whitespace character
      SnapshotPoint? nonWhitespaceStart = null;
      // Leaves the point on the first non-whitespace character; if every character is whitespace
      // it ends on the last one.
      for (int i = span.Start; i < span.End; i++)
      {
        nonWhitespaceStart = new SnapshotPoint(snapshot, i);
        if (!Char.IsWhiteSpace(nonWhitespaceStart.Value.GetChar()))
          break;
      }

      // Still null only when the intersected span is empty.
      if (nonWhitespaceStart != null)
      {
        var bounds = line.GetCharacterBounds(nonWhitespaceStart.Value);
        // The left edge only ever moves right, never past the measured minimum.
        if (bounds.Left > minLineLeft)
          minLineLeft = bounds.Left;
      }

      return Pair.Of(minLineLeft, lineRight);
    }

    #region Event handlers

    /// <summary>
    /// For each tag in the mapping span, maps its span to the visual buffer and then down to the
    /// view's text snapshot. Each resulting snapshot span becomes one TagGeometry. The tag then
    /// receives the whole list in one AddAdornment call. Both geometry sequences are lazy LINQ
    /// queries, so they are computed when the tag enumerates them.
    /// </summary>
    private void AddAdornments(IMappingSpan mappingSpan)
    {
      foreach (var tagMappingSpan in myTagAggregator.GetTags(mappingSpan))
      {
        var tagGeometrys = new List<TagGeometry>();
        foreach (SnapshotSpan span in tagMappingSpan.Span.GetSpans(myTextView.TextViewModel.VisualBuffer))
        {
          foreach (SnapshotSpan snapshotSpan in myTextView.BufferGraph.MapDownToSnapshot(span, 
              SpanTrackingMode.EdgeExclusive, myTextView.TextSnapshot))
          {
            var collection = myTextView.TextViewLines;
            var localSpan = snapshotSpan;
            var spanHighlightGeometry = collection.GetNormalizedTextBounds(localSpan).Select(bound => 
              new Rect(bound.Left, bound.Top, bound.Width, bound.Height));

            var lines = collection.GetTextViewLinesIntersectingSpan(localSpan);
            // The lines come from GetTextViewLinesIntersectingSpan, so the intersection check in
            // GetSignificantTextBounds holds here.
            var linesWithBounds = lines.Select(line => new { line, horizontalBounds = GetSignificantTextBounds(line, localSpan) });
            var textBounds = linesWithBounds.Where(b => b.horizontalBounds != null).Select(b =>
              new Rect(b.horizontalBounds.Value.First, b.line.Top, b.horizontalBounds.Value.Second - b.horizontalBounds.Value.First, b.line.Height));

            tagGeometrys.Add(new TagGeometry
            {
              Tag = tagMappingSpan.Tag,
              SpanGeometry = spanHighlightGeometry,
              TextGeometry = textBounds,
              SnapshotSpan = localSpan
            });
          }
        }

        tagMappingSpan.Tag.AddAdornment(tagGeometrys, myAdornmentLayer, myFormatMap);
      }
    }

    /// <summary>
    /// Removes and then re-adds adornments for each new or reformatted span, so a relayout does not
    /// leave duplicates.
    /// </summary>
    private void OnLayoutChanged(object sender, TextViewLayoutChangedEventArgs e)
    {
      try
      {
        foreach (SnapshotSpan span in e.NewOrReformattedSpans)
        {
          myAdornmentLayer.RemoveAdornmentsByVisualSpan(span);
          AddAdornments(myTextView.BufferGraph.CreateMappingSpan(span, SpanTrackingMode.EdgeExclusive));
        }
      }
      catch (Exception ex)
      {
        Logger.LogException(ex);
      }
    }

    /// <summary>
    /// Redraws adornments for the changed tag span on the UI thread, at a time when the view is not
    /// in layout.
    /// </summary>
    private void OnTagsChanged(object sender, TagsChangedEventArgs e)
    {
      try
      {
        // If text view is not created yet don't do anything
        if (myTextView.TextViewLines == null)
          return;

        // Declared null first so the lambda can refer to itself when it re-queues.
        Action updateAdorements = null;
        updateAdorements = () =>
        {
          // Check that layout is not in process. Can happen in async mode
          if (myTextView.InLayout)
          {
            // While a layout pass is running the update re-queues itself on the dispatcher, so it
            // runs only once the view is no longer in layout. BeginInvoke is asynchronous, so the
            // update is deferred until the current layout pass has returned.
            myTextView.VisualElement.Dispatcher.BeginInvoke(DispatcherPriority.Normal, updateAdorements);                                                
            // Skips the redraw now; the queued copy does it later.
            return;
          }

          // Clears old adornments across the whole changed span before AddAdornments draws the
          // current tags.
          foreach (SnapshotSpan span in e.Span.GetSpans(myTextView.TextSnapshot))
            myAdornmentLayer.RemoveAdornmentsByVisualSpan(span);

          AddAdornments(e.Span);
        };

        // Immidiately update adornments when requested form UI thread, otherwise invoke in UI thread.  
        if (myTextView.VisualElement.Dispatcher.CheckAccess() && !myTextView.InLayout)
          updateAdorements();
        else
          myTextView.VisualElement.Dispatcher.Invoke(DispatcherPriority.Normal, updateAdorements);
      }
      catch (Exception ex)
      {
        Logger.LogException(ex);
      }
    }

    /// <summary>
    /// Unsubscribes every handler and releases the aggregator, so nothing keeps this manager alive
    /// after the view closes.
    /// </summary>
    private void OnTextViewClosed(object sender, EventArgs e)
    {
      try
      {
        myTextView.LayoutChanged -= OnLayoutChanged;
        myTextView.Closed -= OnTextViewClosed;
        myTagAggregator.Dispose();
        myTagAggregator.TagsChanged -= OnTagsChanged;
        myTagAggregator = null;
      }
      catch (Exception ex)
      {
        Logger.LogException(ex);
      }
    }

    #endregion
  }

  /// <summary>
  /// Carries the data for one snapshot span to the tag. SpanGeometry holds the raw text bounds;
  /// TextGeometry holds one rectangle per line, trimmed of leading whitespace.
  /// </summary>
  class TagGeometry
  {
    public ITag Tag { get; set; }
    public IEnumerable<Rect> TextGeometry { get; set; }
    public IEnumerable<Rect> SpanGeometry { get; set; }
    public SnapshotSpan SnapshotSpan { get; set; }
  }

  internal class VsQuickInfoSource : IQuickInfoSource, IDisposable
  {
    private readonly VsQuickInfoSourceProvider myComponentContext;
    private readonly ITextBuffer myTextBuffer;

    public VsQuickInfoSource(VsQuickInfoSourceProvider componentContext, ITextBuffer textBuffer)
    {
      myComponentContext = componentContext;
      myTextBuffer = textBuffer;
    }

    #region Implementation of IQuickInfoSource

    /// <summary>
    /// Replaces the editor's Quick Info content with tooltips from tags at the trigger point, when
    /// there are any. If there are none, it may remove one existing entry.
    /// </summary>
    public void AugmentQuickInfoSession(IQuickInfoSession session, IList<object> quickInfoContent,
                                    out ITrackingSpan applicableToSpan)
    {
      applicableToSpan = null;

      // Leaves the content and applicableToSpan untouched when there is no platform instance.
      if (!PlatformObsoleteStatics.HasInstance)
        return;

      try
      {
        var aggregatorFactory = myComponentContext.TagAggregatorFactoryService;
        var triggerPoint = session.GetTriggerPoint(myTextBuffer);

        // Both calls share applicableToSpan by ref. The classification call overwrites it whenever
        // its own tags produce a span.
        var adornmentContent = 
          GetToolTipContentForTag<VsTextAdornmentTag>(aggregatorFactory, ref applicableToSpan, 
                triggerPoint, myTextBuffer, VsThemeColor.QuickInfoForeground);

        var classificationContent =
          GetToolTipContentForTag<VsClassificationTag>(aggregatorFactory, ref applicableToSpan,
                triggerPoint, myTextBuffer, VsThemeColor.QuickInfoForeground);

        // Classification tooltips are listed before adornment tooltips.
        var allContent = classificationContent.Concat(adornmentContent);
        
        if (allContent.IsEmpty())
        {
          // IsVsCSharpAutopopupDisabled returns true, so this scan always runs when there is no
          // content. It removes the first text buffer whose text starts with "(dynamic".
          if(IsVsCSharpAutopopupDisabled())
          foreach (var textBuffer in quickInfoContent.OfType<ITextBuffer>())
          {
            var text = textBuffer.CurrentSnapshot;
            // The length check keeps GetText within the snapshot for shorter texts.
            if (text.Length >= "(dynamic".Length && text.GetText(0, "(dynamic".Length) == "(dynamic")
            {
              quickInfoContent.Remove(textBuffer);
              // Returning right after Remove means the enumeration over quickInfoContent does not
              // continue after the list has changed.
              return;
            }
          }

          return;
        }
        
        // Existing content from other sources is discarded once any tag tooltip exists.
        quickInfoContent.Clear();
        foreach (var element in allContent)
          quickInfoContent.Add(element);
      }
      catch (Exception e)
      {
        Logger.LogException(e);
      }

    }

    private bool IsVsCSharpAutopopupDisabled()
    {
      return true;
    }

    #endregion

    /// <summary>
    /// Queries tags of type T at a zero-length span on the trigger point. It builds one UI element
    /// per tag that has non-empty tooltip text, and widens a merged span over those tags' spans.
    /// For example, spans [10,15) and [12,20) merge to [10,20). Tags without a tooltip neither add
    /// content nor widen the span.
    /// </summary>
    IEnumerable<UIElement> GetToolTipContentForTag<T>(IBufferTagAggregatorFactoryService aggregatorFactory,
        ref ITrackingSpan applicableToSpan, ITrackingPoint triggerPoint, ITextBuffer textBuffer, ThemeColor foregroundColorResourceKey)
        where T : ITag, ITagTooltipOwner
    {
      using (var highlightingTagAggregator = aggregatorFactory.CreateTagAggregator<T>(myTextBuffer))
      {
        // A null aggregator yields no content and leaves applicableToSpan as it was.
        if (highlightingTagAggregator == null)
          return EmptyList<UIElement>.InstanceList;

        var textSnapshot = textBuffer.CurrentSnapshot;
        var span = new SnapshotSpan(triggerPoint.GetPoint(textSnapshot), 0);
        var result = new List<UIElement>();
        Span? mergedSpan = null;

        foreach (IMappingTagSpan<T> tagWithSpan in highlightingTagAggregator.GetTags(span))
        {
          var spans = tagWithSpan.Span.GetSpans(textSnapshot);
          if (spans.Count == 0)
            continue;

          var tooltipBlock = tagWithSpan.Tag.GetTooltip();
          if (tooltipBlock == null || string.IsNullOrEmpty(tooltipBlock.Text))
            continue;

          foreach (var snapshotSpan in spans)
          {
            var range = mergedSpan != null
                            ? Span.FromBounds(Math.Min(mergedSpan.Value.Start, snapshotSpan.Start),
                                              Math.Max(mergedSpan.Value.End, snapshotSpan.End))
                            : (Span) snapshotSpan;

            mergedSpan = range;
          }

          result.Add(ToolTipUtil.CreateUIElement(tooltipBlock, foregroundColorResourceKey));
        }

        if (mergedSpan != null)
          applicableToSpan = textSnapshot.CreateTrackingSpan(mergedSpan.Value, SpanTrackingMode.EdgeInclusive);

        return result;
      }
    }

    #region Implementation of IDisposable

    public void Dispose()
    {
    }

    #endregion
  }

  /// <summary>
  /// Exported for all text content and ordered after the default Quick Info source.
  /// </summary>
  [Export(typeof(IQuickInfoSourceProvider))]
  [Name("SyneLio AddinQuickInfo")]
  [Order(After="default")]
  [ContentType("text")]
  internal class VsQuickInfoSourceProvider : IQuickInfoSourceProvider
  {
    #region Implementation of IQuickInfoSourceProvider

    public IQuickInfoSource TryCreateQuickInfoSource(ITextBuffer textBuffer)
    {
      try
      {        
        // Projection buffers get no source; returning null declines to provide one for them.
        if (textBuffer is IProjectionBufferBase)
          return null;

        return new VsQuickInfoSource(this, textBuffer);
      }
      catch (Exception e)
      {
        Logger.LogException(e);
        return null;
      }
    }

    #endregion

    /// <summary>
    /// Used by each VsQuickInfoSource it creates to build its tag aggregators.
    /// </summary>
    [Import]
    internal IBufferTagAggregatorFactoryService TagAggregatorFactoryService { get; set; }
  }
}
