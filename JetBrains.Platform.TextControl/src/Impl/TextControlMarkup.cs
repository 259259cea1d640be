/*
 * Keeps the text control's view of highlighters in step with the document markup and answers
 * per-offset rendering queries from it: attributes, background, font metrics and character widths.
 * Exact-range highlighters go straight into one ranged container. Line highlighters are kept in a
 * second container and are also represented in the first by a wrapper that spans their whole
 * lines; a map from each line highlighter to its wrapper lets the wrapper be found again. Markup
 * change events go through a batching step that updates the containers and then invalidates the
 * canvas once over the union of the touched ranges. Document edits arrive as BeforeDocumentChange
 * then OnDocumentChange, which detach and rebuild the line wrappers around the container updates,
 * and per-offset queries go through a cached iteration state that is reset whenever highlighters,
 * the document or the default attributes change.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;

using JetBrains.Application;
using JetBrains.DocumentModel;
using JetBrains.TextControl.Data;
using JetBrains.TextControl.Graphics;
using JetBrains.TextControl.Markup;
using JetBrains.Util;
using JetBrains.Util.dataStructures.TypedIntrinsics;

namespace JetBrains.TextControl.Impl
{
  public class TextControlMarkup : IDocumentModelChangeListener, IDisposable
  {
    /// <summary>
    /// Accumulates the area to repaint during one batch: the union of the valid ranges added and
    /// the highlighters involved. An invalid range is dropped together with its highlighter, so a
    /// batch where nothing valid changed leaves TextRange invalid and no repaint happens.
    /// </summary>
    private class InvalidateCanvasParams
    {
      private TextRange myTextRange = TextRange.InvalidRange;
      private readonly IList<IHighlighter> myHighlighters = new List<IHighlighter>();

      public TextRange TextRange
      {
        get { return myTextRange; }
      }

      public IList<IHighlighter> Highlighters
      {
        get { return myHighlighters; }
      }

      public void Add(TextRange textRange, IHighlighter highlighter)
      {
        if (!textRange.IsValid) return;
        // The first valid range seeds the union and later ones are joined into it, e.g. 10..20
        // then 30..35 gives 10..35.
        if (!myTextRange.IsValid)
          myTextRange = textRange;
        else
          myTextRange = myTextRange.Join(textRange);
        myHighlighters.Add(highlighter);
      }
    }

    public delegate void HighlighterProcessor(IHighlighter highlighter);

    private readonly IDocumentMarkup myMarkupModel;
    private readonly TextControlDocumentModelImpl myModel;
    private TextAttributes myDefaultAttributes;
    /// <summary>
    /// Holds exact-range highlighters plus the RangeHighlighterForLine wrappers of line
    /// highlighters; its sets are HighlighterSet, and all per-offset queries iterate this
    /// container.
    /// </summary>
    private readonly IRangeableContainer<IHighlighter> myHighlighterContainer;
    /// <summary>
    /// Holds the line highlighters themselves, used to find which of them touch the lines of an
    /// edit.
    /// </summary>
    private readonly IRangeableContainer<IHighlighter> myLineHighlighterContainer;
    private readonly IIterationState myIterationState;
    private readonly HighlighterSet.Factory myHighlighterSetFactory;
    private readonly ISyntaxHighlighting mySyntaxHighlighting;
    /// <summary>
    /// Maps each registered line highlighter to its RangeHighlighterForLine wrapper in
    /// myHighlighterContainer, since the wrapper is a separate object that has to be found again to
    /// be removed.
    /// </summary>
    private readonly Hashtable myLineToRangeHighlighters = new Hashtable();
    /// <summary>
    /// Line highlighters whose wrappers were detached in BeforeDocumentChange and wait to be
    /// re-registered in OnDocumentChange; replaced by an empty set after each pass.
    /// </summary>
    private LocalHashSet<IHighlighter> myRelocatedLineHighlighters;
    private readonly IShellLocks myLocks;
    private readonly IDocumentMarkupManager myDocumentMarkupManager;

    public TextControlMarkup(TextControlDocumentModelImpl model, IShellLocks locks,
      IDocumentMarkupManager documentMarkupManager, ISyntaxHighlighting syntaxHighlighting = null)
    {
      myModel = model;
      myMarkupModel = myModel.MarkupModel;
      mySyntaxHighlighting = syntaxHighlighting;
      myLocks = locks;
      myDocumentMarkupManager = documentMarkupManager;
      myDefaultAttributes = myModel.TextControl.DefaultAttributes;

      myHighlighterSetFactory = new HighlighterSet.Factory(this);
      myHighlighterContainer = new RangeableContainer<IHighlighter, HighlighterSet>
        (myModel.Document, locks, myHighlighterSetFactory);

      myLineHighlighterContainer = new RangeableContainer<IHighlighter, DefaultRangeableSet<IHighlighter>>
        (myModel.Document, locks, DefaultRangeableSet<IHighlighter>.Factory);

      myIterationState = new IterationStateWithSyntaxHighlighting(this, mySyntaxHighlighting);

      SubscribeToModel(myMarkupModel);

      var documentMarkupModel = myDocumentMarkupManager.GetMarkupModel(model.Document);

      // Highlighters already present in the document's shared markup model are loaded in one batch
      // before subscribing to it, so later events only deliver changes.
      BatchHighlighterChange(delegate(InvalidateCanvasParams @params)
      {
        foreach (IHighlighter highlighter in documentMarkupModel.GetHighlightersEnumerable())
        {
          TextRange range = HighlighterAdded(highlighter);
          @params.Add(range, highlighter);
        }
      });

      SubscribeToModel(documentMarkupModel);
    }

    internal TextAttributes DefaultAttributes
    {
      get { return myDefaultAttributes; }
      set { myDefaultAttributes = value; }
    }

    private void SubscribeToModel(IDocumentMarkup markupModel)
    {
      markupModel.Changed += HighlighterChanged;
    }

    /// <summary>
    /// Unsubscribes from the markup model that the manager returns for the document at this moment.
    /// </summary>
    public void Dispose()
    {
      IDocumentMarkup current = myDocumentMarkupManager.GetMarkupModel(myModel.Document);
      current.Changed -= HighlighterChanged;
    }

    /// <summary>
    /// Adds are processed before removes, all in one batch, so the canvas is invalidated once over
    /// the joined range of both.
    /// </summary>
    private void HighlighterChanged(DocumentMarkupModifiedEventArgs args)
    {
      BatchHighlighterChange(delegate(InvalidateCanvasParams @params)
      {
        foreach (IHighlighter added in args.Added)
        {
          TextRange range = HighlighterAdded(added);
          @params.Add(range, added);
        }

        foreach (IHighlighter removed in args.Removed)
        {
          TextRange range = HighlighterRemoved(removed);
          @params.Add(range, removed);
        }
      });
    }

    private TextRange HighlighterRemoved(IHighlighter highlighter)
    {
      // A highlighter that is no longer valid yields an invalid range: nothing is removed here and
      // nothing joins the repaint area.
      if (!highlighter.IsValid)
        return TextRange.InvalidRange;

      TextRange areaToUpdate;

      switch (highlighter.AreaType)
      {
        case AreaType.EXACT_RANGE:
          areaToUpdate = highlighter.Range;
          myHighlighterContainer.Remove(highlighter);
          break;
        case AreaType.LINES_IN_RANGE:
          // Line highlighters are removed through their wrapper, whose line-wide range becomes the
          // repaint area.
          areaToUpdate = LineHighlighterRemoved(highlighter);
          break;
        default:
          Logger.Fail("Unknown area type: {0}", highlighter.AreaType);
          areaToUpdate = TextRange.InvalidRange;
          break;
      }

      return areaToUpdate;
    }

    private TextRange LineHighlighterAdded(IHighlighter highlighter)
    {
      myLineHighlighterContainer.Add(highlighter);
      return RegisterRangeHighlighterForLine(highlighter);
    }

    /// <summary>
    /// Wraps the line highlighter so it can live in the exact-range container with whole-line
    /// coverage, and returns the wrapper's range as the area to repaint.
    /// </summary>
    private TextRange RegisterRangeHighlighterForLine(IHighlighter highlighter)
    {
      var rangeHighlighter = new RangeHighlighterForLine(this, highlighter);
      myHighlighterContainer.Add(rangeHighlighter);
      myLineToRangeHighlighters[highlighter] = rangeHighlighter;
      return rangeHighlighter.Range;
    }

    private TextRange HighlighterAdded(IHighlighter highlighter)
    {
      TextRange areaToUpdate;

      switch (highlighter.AreaType)
      {
        case AreaType.EXACT_RANGE:
          areaToUpdate = highlighter.Range;
          myHighlighterContainer.Add(highlighter);
          break;
        case AreaType.LINES_IN_RANGE:
          areaToUpdate = LineHighlighterAdded(highlighter);
          break;
        default:
          Logger.Fail("Unknown area type: {0}", highlighter.AreaType);
          areaToUpdate = TextRange.InvalidRange;
          break;
      }

      return areaToUpdate;
    }

    /// <summary>
    /// Pending model events are dispatched and the iteration cache reset before the action runs,
    /// because the cached range, attributes and font would not reflect the changed containers. The
    /// canvas is then invalidated under a read lock, only if at least one valid range was
    /// collected.
    /// </summary>
    private void BatchHighlighterChange(Action<InvalidateCanvasParams> action)
    {
      var @params = new InvalidateCanvasParams();

      myModel.DispatchPendingEvents();
      myIterationState.Reset();
      
      action(@params);

      if (@params.TextRange.IsValid)
      {
        using (myLocks.UsingReadLock())
        {
          myModel.InvalidateCanvas(@params.TextRange, @params.Highlighters);
        }
      }
    }

    /// <summary>
    /// The wrapper's range is read before removal so the caller can repaint the lines it covered.
    /// The wrapper goes through HighlighterRemoved as an EXACT_RANGE highlighter inside a nested
    /// batch, which repaints its own range; the map entry and the line container entry are dropped
    /// afterwards.
    /// </summary>
    private TextRange LineHighlighterRemoved(IHighlighter highlighter)
    {
      var rangeHighlighter = (RangeHighlighterForLine) myLineToRangeHighlighters[highlighter];
      TextRange result = rangeHighlighter.Range;

      BatchHighlighterChange(delegate(InvalidateCanvasParams @params)
      {
        TextRange range = HighlighterRemoved(rangeHighlighter);
        @params.Add(range, highlighter);
      });

      myLineToRangeHighlighters.Remove(highlighter);
      myLineHighlighterContainer.Remove(highlighter);

      return result;
    }

    public IRangeIterator<IHighlighter> GetRangeIterator()
    {
      return myHighlighterContainer.Iterate();
    }

    /// <summary>
    /// For a 100-character document, offset 100 takes this branch: with no character to look up,
    /// attributes come from the line highlighters of the last row, found through the HighlighterSet
    /// at that row's start offset, joined with the defaults.
    /// </summary>
    internal TextAttributes GetAttributesForOffset(int offset)
    {
      if (offset >= myModel.Document.GetTextLength())
      {
        Int32<TextControlLine> lastRowIndex = myModel.RowModel.GetRowCount() - Int32<TextControlLine>.I;
        int lastLineOffset = myModel.RowModel.GetRow(lastRowIndex).StartOffset;
        IRangeIterator<IHighlighter> iter = myHighlighterContainer.Iterate(lastLineOffset);
        var set = (HighlighterSet) iter.GetRangableSet();
        HighlighterAttributes attributes = set.GetLineHighlighterAttributes();
        return attributes.Join(myDefaultAttributes);
      }

      return myIterationState.GetJoinedAttributes(offset);
    }

    /// <summary>
    /// At or beyond the text end the default font's ascent is used rather than any highlighter's
    /// font.
    /// </summary>
    internal Height GetCharacterAscent(int offset)
    {
      if (offset >= myModel.Document.GetTextLength())
      {
        return myModel.EditorGraphics.GetEditorFont(myDefaultAttributes.FontAttributes).GetAscent();
      }

      return myIterationState.GetAscent(offset);
    }

    internal Height GetCharacterDescent(int offset)
    {
      if (offset >= myModel.Document.GetTextLength())
      {
        return myModel.EditorGraphics.GetEditorFont(myDefaultAttributes.FontAttributes).GetDescent();
      }

      return myIterationState.GetDescent(offset);
    }

    internal IDocumentMarkup MarkupModel
    {
      get { return myMarkupModel; }
    }

    /// <summary>
    /// Writes into attributes from the same sources as GetAttributesForOffset, but from unjoined
    /// highlighter attributes, so only a highlighter's own background counts.
    /// </summary>
    internal void GetBackgroundAttributes(int documentOffset, ref BackgroundAttributes attributes)
    {
      if (documentOffset >= myModel.Document.GetTextLength())
      {
        Int32<TextControlLine> lastRowIndex = myModel.RowModel.GetRowCount() - Int32<TextControlLine>.I;
        int lastLineOffset = myModel.RowModel.GetRow(lastRowIndex).StartOffset;
        IRangeIterator<IHighlighter> iter = myHighlighterContainer.Iterate(lastLineOffset);
        var set = (HighlighterSet) iter.GetRangableSet();
        HighlighterAttributes highlighterAttributes = set.GetLineHighlighterAttributes();
        attributes = ToBackgroundAttributes(highlighterAttributes);
        return;
      }

      HighlighterAttributes ha = myIterationState.GetAttributes(documentOffset);
      attributes = ToBackgroundAttributes(ha);
    }

    /// <summary>
    /// An UNDEFINED_COLOR background is reported through isDefaultBackground instead of a color;
    /// any other color is copied as is.
    /// </summary>
    private static BackgroundAttributes ToBackgroundAttributes(HighlighterAttributes highlighterAttributes)
    {
      var result = new BackgroundAttributes();

      if (highlighterAttributes.BackgroundColor == HighlighterAttributes.UNDEFINED_COLOR)
      {
        result.isDefaultBackground = true;
      }
      else
      {
        result.isDefaultBackground = false;
        result.backgroundColor = highlighterAttributes.BackgroundColor;
      }

      return result;
    }

    public Width GetDefaultSpace()
    {
      return myModel.EditorGraphics.GetEditorFont(myDefaultAttributes.FontAttributes).GetCharacterWidth(' ');
    }

    /// <summary>
    /// First of the two edit callbacks. The old span of the change, e.g. start 40 with old length 5
    /// giving 40..45, is widened to whole lines, and the line highlighters there have their
    /// wrappers detached before the containers see the change, since a wrapper's line-wide range is
    /// computed from the lines before the edit.
    /// </summary>
    public void BeforeDocumentChange(DocumentChange args)
    {
      myIterationState.Reset();
      BeforeLineHighlightersRelocation(new TextRange(args.StartOffset, args.StartOffset + args.OldLength));
      myHighlighterContainer.BeforeDocumentChange(args);
      myLineHighlighterContainer.BeforeDocumentChange(args);
    }

    /// <summary>
    /// Second edit callback; it relies on BeforeDocumentChange having filled
    /// myRelocatedLineHighlighters. The containers are updated first so line highlighters have
    /// their new ranges when wrappers are rebuilt; the repaint range in args is then widened by the
    /// rebuilt wrappers and by any valid range the syntax highlighting reports.
    /// </summary>
    public void OnDocumentChange(DocumentChange change, RowModelChangeInfo args)
    {
      myIterationState.Reset();
      myLineHighlighterContainer.OnDocumentChange(change);
      myHighlighterContainer.OnDocumentChange(change);
      OnLineHighlightersRelocation(args);

      if (mySyntaxHighlighting != null)
      {
        TextRange syntaxRange = mySyntaxHighlighting.OnDocumentChange(myModel.TextControl, change);
        if (syntaxRange.IsValid)
        {
          args.ExtendRange(syntaxRange);
        }
      }
    }

    private void BeforeLineHighlightersRelocation(TextRange range)
    {
      TextRange lineRange = GetLineRange(range);

      // The set is kept for OnLineHighlightersRelocation; each member's wrapper is removed from
      // the exact-range container and its map entry dropped.
      myRelocatedLineHighlighters = new LocalHashSet<IHighlighter>();
      foreach (IHighlighter highlighter in myLineHighlighterContainer.GetAllInRange(lineRange))
      {
        myRelocatedLineHighlighters.Add(highlighter);
      }

      foreach (IHighlighter highlighter in myRelocatedLineHighlighters)
      {
        myHighlighterContainer.Remove((RangeHighlighterForLine) myLineToRangeHighlighters[highlighter]);
        myLineToRangeHighlighters.Remove(highlighter);
      }
    }

    private void OnLineHighlightersRelocation(RowModelChangeInfo args)
    {
      if (!myRelocatedLineHighlighters.IsEmpty)
      {
        TextRange resultRange = args.TextRange;

        var toRemove = new LocalList<IHighlighter>();
        foreach (IHighlighter highlighter in myRelocatedLineHighlighters)
        {
          // Highlighters invalidated by the edit get no new wrapper; valid ones get a fresh
          // wrapper built from their updated range, joined into the repaint range.
          if (!highlighter.IsValid)
          {
            toRemove.Add(highlighter);
          }
          else
          {
            TextRange rangeHighlighterRange = RegisterRangeHighlighterForLine(highlighter);
            resultRange = resultRange.Join(rangeHighlighterRange);
          }
        }
        foreach (IHighlighter highlighter in toRemove)
          myLineToRangeHighlighters.Remove(highlighter);

        args.ExtendRange(resultRange);
      }

      // Emptied so the next edit starts from a fresh set.
      myRelocatedLineHighlighters = new LocalHashSet<IHighlighter>();
    }

    /// <summary>
    /// Widens a range to the rows it touches: from the start of the row at StartOffset to the end
    /// of the row at EndOffset, or to the document length when that row index is at or past the row
    /// count. If row 0 spans 0..9 and row 1 spans 10..19, 5..12 becomes 0..19.
    /// </summary>
    private TextRange GetLineRange(TextRange range)
    {
      IRowModel rowModel = myModel.RowModel;
      Int32<TextControlLine> rowStartIdx = rowModel.GetRowIndex(range.StartOffset);
      Int32<TextControlLine> rowEndIdx = rowModel.GetRowIndex(range.EndOffset);
      IDocument document = myModel.Document;
      int rangeEndOffset = rowEndIdx < rowModel.GetRowCount()
                             ? rowModel.GetRow(rowEndIdx).EndOffset
                             : document.GetTextLength();

      return new TextRange(rowModel.GetRow(rowStartIdx).StartOffset, rangeEndOffset);
    }

    public Width GetCharacterWidth(int offset, char c)
    {
      if (offset >= myModel.Document.GetTextLength())
      {
        return myModel.EditorGraphics.GetEditorFont(myDefaultAttributes.FontAttributes).GetCharacterWidth(c);        
      }

      return myIterationState.GetWidth(offset, c);
    }

    /// <summary>
    /// The cache is reset because cached joined attributes still contain the old default color.
    /// </summary>
    public void SetDefaultForegroundColor(Color color)
    {
      myDefaultAttributes.Color = color;
      myIterationState.Reset();
    }

    /// <summary>
    /// Per-offset lookups that share one cached position; each call may move it.
    /// </summary>
    private interface IIterationState
    {
      void Reset();

      TextAttributes GetJoinedAttributes(int offset);

      HighlighterAttributes GetAttributes(int offset);

      TextRange GetRange(int offset);

      Height GetAscent(int offset);

      Height GetDescent(int offset);

      Width GetWidth(int offset, char c);
    }

    /// <summary>
    /// Caches attributes and font for the last range looked up, so consecutive offsets in one
    /// range, as in a left-to-right scan, need no container lookup. Without syntax highlighting the
    /// cached range is the iterator's range; with it, the intersection with the syntax token's
    /// range.
    /// </summary>
    private class IterationStateWithSyntaxHighlighting : IIterationState
    {
      private readonly ISyntaxHighlighting mySyntaxHighlighting;
      private readonly TextControlMarkup myMarkup;
      private IRangeIterator<IHighlighter> myIterator;
      private TextRange myCurrentRange;
      private TextAttributes myCurrentJoinedAttributes;
      private IEditorFont myCurrentFont;
      private HighlighterAttributes myCurrentAttributes;

      public IterationStateWithSyntaxHighlighting(TextControlMarkup markup, ISyntaxHighlighting syntaxHighlighting = null)
      {
        myMarkup = markup;
        myCurrentRange = TextRange.InvalidRange;
        mySyntaxHighlighting = syntaxHighlighting;
      }

      public void Reset()
      {
        myCurrentRange = TextRange.InvalidRange;
      }

      /// <summary>
      /// A hit on the cached range returns at once. If the iterator's range still contains offset,
      /// only the narrower syntax sub-range changed and attributes are recomputed. An offset equal
      /// to the iterator's end steps forward one range; any other offset, or a reset cache, starts
      /// a new iteration at offset, and the loop then advances until a range contains offset.
      /// </summary>
      private void GoTo(int offset)
      {
        if (myCurrentRange.ContainsCharIndex(offset))
          return;

        if (myCurrentRange != TextRange.InvalidRange)
        {
          TextRange currentRrange = myIterator.GetRange();
          if (currentRrange.ContainsCharIndex(offset))
          {
            CalculateAttributesAfterPositioningRangeIterator(offset);
            return;
          }
          if (offset == myIterator.GetRange().EndOffset)
            myIterator.Next();
          else
            myIterator = myMarkup.myHighlighterContainer.Iterate(offset);
        }
        else
          myIterator = myMarkup.myHighlighterContainer.Iterate(offset);

        while (myIterator.Valid() && !myIterator.GetRange().ContainsCharIndex(offset))
          myIterator.Next();

        CalculateAttributesAfterPositioningRangeIterator(offset);
      }

      private void CalculateAttributesAfterPositioningRangeIterator(int offset)
      {
        TextRange iteratorRange = myIterator.GetRange();
        if (mySyntaxHighlighting != null)
        {
          HighlighterAttributes syntaxAttributes;
          TextRange currentSyntaxRange = mySyntaxHighlighting.
            GetAttributesForOffset(myMarkup.myModel.TextControl, offset, out syntaxAttributes);
          // Iterator range 10..30 with syntax token 15..20 gives a cached range of 15..20, so
          // moving to 20 recomputes without moving the iterator.
          myCurrentRange = new TextRange(
            Math.Max(currentSyntaxRange.StartOffset, iteratorRange.StartOffset),
            Math.Min(currentSyntaxRange.EndOffset, iteratorRange.EndOffset));
          myCurrentAttributes = CalculateAttributes((HighlighterSet)myIterator.GetRangableSet(), syntaxAttributes);
        }
        else
        {
          myCurrentRange = iteratorRange;
          myCurrentAttributes = ((HighlighterSet)myIterator.GetRangableSet()).GetAttributes();
        }
        // Joined with the control's defaults to fill unset values; the font comes from the joined
        // font attributes and serves ascent, descent and width alike.
        myCurrentJoinedAttributes = myCurrentAttributes.Join(myMarkup.myDefaultAttributes);
        myCurrentFont = myMarkup.myModel.EditorGraphics.GetEditorFont(myCurrentJoinedAttributes.FontAttributes);
      }

      public Height GetAscent(int offset)
      {
        GoTo(offset);
        return myCurrentFont.GetAscent();
      }

      public Height GetDescent(int offset)
      {
        GoTo(offset);
        return myCurrentFont.GetDescent();
      }

      public Width GetWidth(int offset, char c)
      {
        GoTo(offset);
        return myCurrentFont.GetCharacterWidth(c);
      }

      public TextRange GetRange(int documentOffset)
      {
        GoTo(documentOffset);
        return myCurrentRange;
      }

      public TextAttributes GetJoinedAttributes(int offset)
      {
        GoTo(offset);
        return myCurrentJoinedAttributes;
      }

      public HighlighterAttributes GetAttributes(int offset)
      {
        GoTo(offset);
        return myCurrentAttributes;
      }

      /// <summary>
      /// Merged in the order above-syntax, syntax, then below-syntax attributes of the set.
      /// </summary>
      private static HighlighterAttributes CalculateAttributes(HighlighterSet set, HighlighterAttributes syntaxAttributes)
      {
        return set.GetAttributesAboveSyntax().Merge(syntaxAttributes).Merge(set.GetAttributesBelowSyntax());
      }
    }

    /// <summary>
    /// Stands in for a line highlighter in the exact-range container: a range marker keeps its
    /// whole-line range current through edits, while display data passes through to the underlying
    /// highlighter. It reports EXACT_RANGE and the LINE_HIGHLIGHTER_INDUCED key.
    /// </summary>
    private class RangeHighlighterForLine : IHighlighter
    {
      private readonly IHighlighter myUnderlyingHighlighter;
      private readonly IRangeMarker myRangeMarker;

      public RangeHighlighterForLine(TextControlMarkup markup, IHighlighter lineHighlighter)
      {
        myUnderlyingHighlighter = lineHighlighter;
        TextRange underlyingRange = myUnderlyingHighlighter.Range;

        TextRange lineRange = markup.GetLineRange(underlyingRange);
        IDocument document = markup.myModel.Document;
        int documentLength = document.GetTextLength();


        // One character past the line range is included when the document continues, e.g.
        // lineRange 0..9 in a 50-character document gives 0..10; at the document end the range
        // stops at the length.
        myRangeMarker = new TextRange(lineRange.StartOffset,
                               lineRange.EndOffset < documentLength
                                 ? lineRange.EndOffset + 1
                                 : documentLength).CreateRangeMarkerWithMappingToDocument(document);
      }

      public TextRange Range
      {
        get { return myRangeMarker.Range; }
      }

      public bool IsValid
      {
        get { return myRangeMarker.IsValid; }
      }

      public IDocument Document
      {
        get { return myRangeMarker.Document; }
      }

      public object UserData { get; set; }

      public Key Key
      {
        get { return HighlighterSet.LINE_HIGHLIGHTER_INDUCED; }
      }

      public IGutterMark GutterMark
      {
        get { return myUnderlyingHighlighter.GutterMark; }
      }

      public int Layer
      {
        get { return myUnderlyingHighlighter.Layer; }
      }

      public AreaType AreaType
      {
        get { return AreaType.EXACT_RANGE; }
      }

      public string AttributeId
      {
        get { return myUnderlyingHighlighter.AttributeId; }
      }

      public HighlighterAttributes Attributes
      {
        get { return myUnderlyingHighlighter.Attributes; }
      }

      public ErrorStripeAttributes ErrorStripeAttributes
      {
        get { return myUnderlyingHighlighter.ErrorStripeAttributes; }
      }

      public string ToolTip
      {
        get { return myUnderlyingHighlighter.ToolTip; }
      }

      public UI.RichText.RichTextBlock RichTextToolTip
      {
        get { return myUnderlyingHighlighter.RichTextToolTip; }
      }

      public string ErrorStripeToolTip
      {
        get { return myUnderlyingHighlighter.ErrorStripeToolTip; }
      }
    }
  }
}
