/*
 * Keeps the text control's caret tied to a document offset through a range marker, so the caret
 * follows edits to the text. An explicit move (MoveTo, then MoveToCore) and a document edit
 * (OnDocumentChange) both go through UpdateCaretPosition. It replaces the marker, moves the canvas
 * caret, updates the Position property and returns before/after event args, which are stored on
 * the text control's current change. When the caret-row option is on, the line highlighter at the
 * caret is replaced after each move.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DocumentModel;
using JetBrains.Threading;
using JetBrains.TextControl.BaseImpl;
using JetBrains.TextControl.Coords;
using JetBrains.TextControl.impl;
using JetBrains.TextControl.Markup;
using JetBrains.Util;

namespace JetBrains.TextControl.Impl
{
    internal sealed class CaretModelImpl : TextControlCaretBase, IDocumentModelChangeListener
    {
        private readonly TextControlImpl myTextControl;
        private readonly StandaloneTextControlImmanentHighlighters myImmanentHighlighters;
        /// <summary>
        /// Holds the caret's offset plus virtual delta. It is replaced with a new marker on every
        /// move rather than updated, and starts at a default DocOffsetAndVirtual.
        /// </summary>
        private LogicalPositionMarker myPositionMarker;
        private IHighlighter myCaretRowHighlighter;
        private readonly IShellLocks myLocks;
        private readonly IDocumentMarkupManager myDocumentMarkupManager;

        public CaretModelImpl([NotNull] TextControlImpl textcontrol, StandaloneTextControlImmanentHighlighters immanentHighlighters, IShellLocks locks, IDocumentMarkupManager documentMarkupManager)
            : base(textcontrol)
        {
            myTextControl = textcontrol;
            myImmanentHighlighters = immanentHighlighters;
            myLocks = locks;
            myDocumentMarkupManager = documentMarkupManager;
            myPositionMarker = new LogicalPositionMarker(textcontrol.Document, new DocOffsetAndVirtual());
        }

        public override void MoveTo(ITextControlPos position, CaretVisualPlacement visualplace)
        {
            // Opens the change scope whose CurrentChange MoveToCore writes the caret event into.
            using (myTextControl.StartChange())
            {
                base.MoveTo(position, visualplace);
            }
        }

        protected override void MoveToCore(ITextControlPos position, bool bAdvancedScrollMode)
        {
            myTextControl.CurrentChange.CaretChange = UpdateCaretPosition(position.ToDocOffsetAndVirtual(), (() => myTextControl.InternalCanvasControl.PositionCaret(myTextControl.TranslateDocOffsToTextControlPos(myPositionMarker.LogicalPosition))));
            HighlightCaretRow();
        }

        private CaretMovedEventArgs UpdateCaretPosition(DocOffsetAndVirtual position, Action setCanvasCaret)
        {
            // Captured before the marker is replaced, so the returned args carry both the previous
            // and the new position.
            var old = Position.Value;

            myPositionMarker = new LogicalPositionMarker(myTextControl.Document, position);
            // Runs after the new marker is assigned, because both callers' lambdas read
            // myPositionMarker.LogicalPosition to place the canvas caret.
            setCanvasCaret();
            Position.SetValue(TextControl.Coords.FromDocOffsetAndVirtual(myPositionMarker.LogicalPosition), myReadonly);
            var iTextControlPos = Position.Value;

            return new CaretMovedEventArgs(myTextControl, old, iTextControlPos);
        }

        private void HighlightCaretRow()
        {
            // With the caret-row option off, no highlighter is added or removed here.
            if (!myTextControl.CaretRow) return;

            // Removes the previous caret-row highlighter first, so this model keeps at most one;
            // one that is no longer valid is skipped.
            if (myCaretRowHighlighter != null && myCaretRowHighlighter.IsValid)
            {
                myDocumentMarkupManager.GetMarkupModel(((ITextControl)myTextControl).Document)
                    .RemoveHighlighter(myCaretRowHighlighter);
            }

            // A zero-length range at the caret offset with LINES_IN_RANGE marks the caret's whole
            // line; layer 1000 is below the 2000 threshold HighlighterSet uses to split
            // above-syntax attributes.
            myCaretRowHighlighter = myDocumentMarkupManager.GetMarkupModel(((ITextControl)myTextControl).Document)
                .AddHighlighter(myImmanentHighlighters.CaretRowHighlighterAttributeKey,
                        new TextRange(myPositionMarker.LogicalPosition.Offset), AreaType.LINES_IN_RANGE, 1000,
                        myImmanentHighlighters.CaretRowHighlighterAttributeKeyName, ErrorStripeAttributes.Empty, null);
        }

        public void BeforeDocumentChange(DocumentChange args)
        {
        }

        public void OnDocumentChange(DocumentChange change, RowModelChangeInfo args)
        {
            DocOffsetAndVirtual startOffset;
            // A marker that is still valid has moved with the edit; otherwise the caret falls back
            // to where the change starts.
            if (myPositionMarker.IsValid)
                startOffset = myPositionMarker.LogicalPosition;
            else
                startOffset = new DocOffsetAndVirtual(change.StartOffset);

            var caretMovedEventArgs = UpdateCaretPosition(startOffset, (() => myTextControl.InternalCanvasControl.SetCaretPositionOnDocumentChange(TextControl.Coords.FromDocOffsetAndVirtual(myPositionMarker.LogicalPosition).ToTextControlLineColumn())));
            // Refreshing the caret row is queued under a read lock; when async behavior is
            // prohibited, this change does not refresh it.
            if (!JetDispatcher.CurrentDispatcher.IsAsyncBehaviorProhibited)
                myLocks.QueueReadLock("CaretModelImpl.OnDocumentChange", HighlightCaretRow);
            myTextControl.CurrentChange.CaretChange = caretMovedEventArgs;
        }
    }
}
