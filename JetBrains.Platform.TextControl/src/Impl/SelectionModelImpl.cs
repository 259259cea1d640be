/*
 * Keeps a single continuous text-control selection as two document position markers, ordered so
 * the start never lies after the end. The selection is mirrored as a highlighter in the document
 * markup and as the one range published through Ranges. SetRanges replaces the markers and the
 * highlighter, moves the caret to the active end and records the change, and RemoveSelection
 * clears them. A caret move from outside, or any document change, drops the selection, while
 * myInSelectionModification stops the caret moves made here from doing so.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DocumentModel;
using JetBrains.TextControl.BaseImpl;
using JetBrains.TextControl.Coords;
using JetBrains.TextControl.impl;
using JetBrains.TextControl.Markup;
using JetBrains.Util;

namespace JetBrains.TextControl.Impl
{
  internal sealed class SelectionModelImpl : TextControlSelectionBase, IDocumentModelChangeListener
  {
    [NotNull] private readonly TextControlImpl myTextControl;

    private bool myHasSelection;
    [CanBeNull] private LogicalPositionMarker myStart;
    [CanBeNull] private LogicalPositionMarker myEnd;

    [NotNull] private readonly IDocumentMarkupManager myDocumentMarkupManager;
    /// <summary>
    /// Set while this class moves the caret itself, so that CaretMoved does not drop the selection
    /// that was just made.
    /// </summary>
    private bool myInSelectionModification;

    [NotNull] private readonly StandaloneTextControlImmanentHighlighters myImmanentHighlighters;

    public SelectionModelImpl([NotNull] TextControlImpl textControl,
                              [NotNull] StandaloneTextControlImmanentHighlighters immanentHighlighters,
                              [NotNull] IDocumentMarkupManager documentMarkupManager,
                              [NotNull] IShellLocks locks)
      : base(textControl, locks)
    {
      myTextControl = textControl;
      myImmanentHighlighters = immanentHighlighters;
      myDocumentMarkupManager = documentMarkupManager;
      myTextControl.Caret.CaretMoved += CaretMoved;
      myHasSelection = false;
    }

    // Removing selection when the caret is moved from outside.
    private void CaretMoved([NotNull] object sender, [NotNull] CaretMovedEventArgs e)
    {
      if (myInSelectionModification)
        return;
      RemoveSelection(true);
    }

    [NotNull]
    private TextRange SelectionRange()
    {
      // Without a selection the range is empty and sits at the caret offset.
      if (!myHasSelection)
        return new TextRange(myTextControl.Caret.Offset());
      var logicalPosition = myStart.LogicalPosition;
      return new TextRange(logicalPosition.Offset, myEnd.LogicalPosition.Offset);
    }

    public override void SetRanges(TextControlPosRange[] ranges)
    {
      var pair = GetAnchorToActiveSpanForContinuousSelection(ranges);
      var anchor = pair.A;
      var target = pair.B;

      var min = DocOffsetAndVirtual.Min(anchor, target);
      var max = DocOffsetAndVirtual.Max(anchor, target);

      // Nothing is rebuilt when the ordered ends equal the current markers, so repeating an
      // identical call adds no highlighter and records no change.
      if (!myHasSelection || !min.Equals(myStart.LogicalPosition) || !max.Equals(myEnd.LogicalPosition))
      {
        using (myTextControl.StartChange())
        {
          myHasSelection = true;
          myStart = new LogicalPositionMarker(myTextControl.Document, min);
          myEnd = new LogicalPositionMarker(myTextControl.Document, max);

          // The old highlighter is removed before the new one is added, which leaves one selection
          // highlighter. SelectionRange is read after the markers are set, so the new highlighter
          // spans min to max.
          RemoveSelectionHighlighter();
          myDocumentMarkupManager.GetMarkupModel(myTextControl.Document).AddHighlighter(
            myImmanentHighlighters.SelectionHighlighterAttributeKey,
            SelectionRange(), AreaType.EXACT_RANGE, 5000,
            myImmanentHighlighters.SelectionHighlighterAttributeKeyName, ErrorStripeAttributes.Empty, null);
          // The caret goes to the active end rather than the smaller one, so a selection made
          // backwards leaves the caret at its start.
          try
          {
            myInSelectionModification = true;
            myTextControl.Caret.MoveTo(target, CaretVisualPlacement.DontScrollIfVisible);
          }
          finally
          {
            myInSelectionModification = false;
          }
          UpdateSelection();
          myTextControl.CurrentChange.SelectionChange = this;
        }
      }
    }

    private void UpdateSelection()
    {
      ITextControlPos start;
      ITextControlPos end;
      if (myHasSelection && myStart != null && myEnd != null)
      {
        // Marker positions become retained text-control positions. With no selection, both ends
        // collapse onto the caret.
        start = TextControl.Coords.FromDocOffsetAndVirtual(myStart.LogicalPosition).ToRetainedPos();
        end = TextControl.Coords.FromDocOffsetAndVirtual(myEnd.LogicalPosition).ToRetainedPos();
      }
      else
      {
        start = end = TextControl.Caret.Position.Value;
      }

      Ranges.SetValue(new EquatableList<TextControlPosRange>(new[] {new TextControlPosRange(start, end)}),
                      myReadonly);
    }

    /// <summary>
    /// Keeps the current anchor and moves the other end to target. Single throws unless exactly one
    /// range is published, and UpdateSelection always publishes exactly one.
    /// </summary>
    public void SetLeadSelection(DocOffsetAndVirtual target)
    {
      // Get the possible anchor point
      var pos = myTextControl.Caret.Position.Value.ToDocOffsetAndVirtual();
      var range = myTextControl.Selection.Ranges.Value.Single();
      // Anchor point is the selection ending that isn't the lead (caret position)
      var matchStart = pos.Equals(range.Start.ToDocOffsetAndVirtual());
      // If the caret matches neither end, the start is taken as the anchor.
      var anchor = matchStart ? range.End.ToDocOffsetAndVirtual() : range.Start.ToDocOffsetAndVirtual();
      try
      {
        myInSelectionModification = true;
        SetRanges(new[]
                  {
                    new TextControlPosRange(myTextControl.Coords.FromDocOffsetAndVirtual(anchor),
                                            myTextControl.Coords.FromDocOffsetAndVirtual(target))
                  });
      }
      finally
      {
        myInSelectionModification = false;
      }
    }

    public TextRange DocRange => SelectionRange();

    private void RemoveSelectionHighlighter()
    {
      // The highlighters are copied into a list first, so the markup model is not changed while
      // its enumerable is being walked.
      var highlighters = new List<IHighlighter>(myDocumentMarkupManager.GetMarkupModel(myTextControl.Document)
                                                  .GetHighlightersEnumerable(
                                                     myImmanentHighlighters.SelectionHighlighterAttributeKey));
      foreach (var highlighter in highlighters)
      {
        myDocumentMarkupManager.GetMarkupModel(myTextControl.Document).RemoveHighlighter(highlighter);
      }
    }

    public override void RemoveSelection(bool bCollapseToAnchor)
    {
      if (myHasSelection)
      {
        using (myTextControl.StartChange())
        {
          myHasSelection = false;
          myStart = myEnd = null;
          RemoveSelectionHighlighter();
          myTextControl.CurrentChange.SelectionChange = this;
        }
      }
      // Runs even when nothing was selected, so Ranges is reset to the caret position.
      UpdateSelection();
    }

    public void BeforeDocumentChange(DocumentChange args)
    {
    }

    public void OnDocumentChange(DocumentChange change, RowModelChangeInfo args)
    {
      // Selection is dropped on any document change.
      RemoveSelection(true);
    }
  }
}
