/*
 * Keeps a text control's caret position in step with the caret of an underlying Visual Studio text
 * view. Changes made by the IDE arrive two ways: a caret-line event, and a 0.3-second poll that
 * runs only while the window is focused. Both ways call the control's SyncToVsGuarded. The local
 * SyncToVsGuarded reads the view's caret into Position and returns moved-event args only when the
 * value changed. MoveTo syncs, applies the base move with window updates suspended, then syncs
 * again. MoveToCore clamps the target and pushes it into the view.
 */
#region Using Directives

using System;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.DocumentModel;
using JetBrains.TextControl;
using JetBrains.TextControl.Coords;
using JetBrains.TextControl.BaseImpl;
using JetBrains.Threading;
using JetBrains.UI.RichText;
using JetBrains.VsIntegration.Interop.Shim.TextManager;
using JetBrains.Util;
using JetBrains.Util.dataStructures.TypedIntrinsics;

#endregion

namespace JetBrains.VsIntegration.Whidbey.TextControl
{

    internal sealed class VsTextControlCaretWhidbey: TextControlCaretBase
    {
      /// <summary>
      /// Last caret position read by the poll, so a tick syncs only when the view's caret differs
      /// from the previous tick's reading.
      /// </summary>
      private DocumentCoords            myLastPolledCaretPos;
      private readonly VsTextControlWhidbey myVsTextControl;
      private readonly IThreading        myInvocator;

      public VsTextControlCaretWhidbey([NotNull] VsTextControlWhidbey vsTextControl, IThreading invocator)
        : base(vsTextControl)
      {
        myVsTextControl = vsTextControl;
        myInvocator     = invocator;

        // The subscription lasts for the control's lifetime, and the handler goes through the
        // reentrancy guard's ExecuteOrQueue rather than syncing directly.
        myVsTextControl.VsTextViewEvents.ChangeCaretLine.Advise(myVsTextControl.Lifetime,
          () => { myInvocator.ReentrancyGuard.ExecuteOrQueue("OnChangeCaretLine", () => { myVsTextControl.SyncToVsGuarded(); }); });

        InitPollCaretPosition();
      }

      [CanBeNull]
      internal CaretMovedEventArgs SyncToVsGuarded()
      {
        // Callers must already hold the reentrancy guard, and the assertion enforces it.
        myInvocator.ReentrancyGuard.AssertGuarded();

        // Once the view is gone there is no caret to read, so this returns null, the same result
        // as "no movement".
        if (myVsTextControl.IsVsDead)
          return null;

        var oldPos = Position.Value;
        // The view's line/column caret is converted to a retained position and stored. If the
        // caret was at (3,0) and is read again as (3,0), old and new are equal and the result is
        // null.
        Position.SetValue(TextControl.Coords.FromDocLineColumn(
          myVsTextControl.VsTextView.GetCaretPos()).ToRetainedPos(), myReadonly);
        var newPos = Position.Value;
        return !newPos.Equals(oldPos)
                 ? new CaretMovedEventArgs(TextControl, oldPos, newPos)
                 : null;
      }

      private void InitPollCaretPosition()
      {
        // Each time the window becomes focused, a recurring task starts on that focus lifetime and
        // ends when focus is lost, so polling never runs unfocused.
        myVsTextControl.Window.IsFocused.WhenTrue(myVsTextControl.Lifetime, lifeIsFocused =>
          myInvocator.QueueRecurring(lifeIsFocused, "TextControlWhidbey.PollCaretPosition",
            TimeSpan.FromSeconds(0.3), () =>
          { // do UI
            if (myVsTextControl.IsVsDead)
              return;
            var caretPos = myVsTextControl.VsTextView.GetCaretPos();
            // The sync is skipped when nothing moved. The cached value is updated on every tick
            // that reaches here.
            if (myLastPolledCaretPos != caretPos)
              myVsTextControl.SyncToVsGuarded();
            myLastPolledCaretPos = caretPos;
          }));
      }

        public override void MoveTo(ITextControlPos position, CaretVisualPlacement visualplace)
        {
            if (myVsTextControl.IsVsDead)
                return;

            // ... because the IDE can have changed the caret position by some other means since our last sync.
            myVsTextControl.SyncToVsGuarded();
            using (((VsTextControlWindowWhidbey) myVsTextControl.Window).SuspendUpdate())
                base.MoveTo(position, visualplace);

            // ... so that the IDE can know we have set a new caret position because
            // we are going to reflect that caret position lazily in the document 
            // (via IVsTextLines.ReplaceLines) later, if at all. Hence the IDE itself cannot know about it,
            // until we have it by querying GetCaretPos below. This is especially 
            // unpleasant if the IDE rederives even its Scrolling.IsCoordVisible based on its caret position. 
            myVsTextControl.SyncToVsGuarded();
        }

      protected override void MoveToCore(ITextControlPos position, bool bAdvancedScrollMode)
      {
        Action FPump = () =>
        {
          if (bAdvancedScrollMode)
            JetDispatcher.PumpMessagesOnce();
        };

        // The raw scroll position is saved before moving. In advanced scroll mode it is restored
        // at the end so setting the caret does not leave the view scrolled.
        var prevScrollPos = ((VsTextControlScrollingWhidbey) myVsTextControl.Scrolling).VsGetRawScrollPos();

        var posDoc = position.ToDocLineColumn();
        // Negative coordinates are logged and clamped to zero, e.g. (-2, 5) becomes (0, 5).
        if (posDoc.Line<Int32<DocLine>.O || posDoc.Column<Int32<DocColumn>.O)
        {
          var argOutOfRange = new ArgumentOutOfRangeException(nameof(position),                            "Document position line and column must be nonnegative.");
          Logger.LogException(argOutOfRange);
          posDoc = new DocumentCoords(Int32<DocLine>.Max(posDoc.Line, Int32<DocLine>.O),
                                      Int32<DocColumn>.Max(posDoc.Column, Int32<DocColumn>.O));
        }
        // A line past the document's end is logged and clamped to the last line. The column is
        // kept, since virtual space within valid lines is allowed.
        if (posDoc.Line >= myVsTextControl.Document.GetLineCount())
        {
          var argOutOfRange = new ArgumentOutOfRangeException(nameof(position), "Cannot set the caret outside the document lines. Within the valid lines, on the contrary, setting the caret into the virtual space is usually allowed.");
          Logger.LogException(argOutOfRange);
          posDoc = new DocumentCoords(myVsTextControl.Document.GetLineCount().Minus1(), posDoc.Column);
        }
        
        var vsTextView  = myVsTextControl.VsTextView;
        var vsTextLines = vsTextView.GetBuffer();
        var lineCount   = vsTextLines.GetLineCount();
        // A second clamp against the view buffer's own line count, which is read separately from
        // the document's.
        if (posDoc.Line >= lineCount)
          posDoc = new DocumentCoords(lineCount.Minus1(), posDoc.Column);

        Func<bool> fn = () =>
        {
          FPump();
          return myVsTextControl.VsTextView.GetCaretPos() != posDoc;
        };
        // Up to five attempts. Each attempt first pumps one message in advanced scroll mode and
        // stops once the view's caret equals the target. Otherwise it sets the caret with
        // text-changed events suppressed around the call.
        for (int i = 0; i < 5 && fn(); ++ i)
        {
          var vsTextLinesEx = (IVsTextLinesEx) vsTextLines;
          vsTextLinesEx.SetSuppressTextChangedEvent(isSuppressed: 1);
          var vsTextView2 = myVsTextControl.VsTextView;
          vsTextView2.SetCaretPos(posDoc);
          vsTextLinesEx.SetSuppressTextChangedEvent(isSuppressed: 0);
        }

        if (bAdvancedScrollMode)
        {
          ((VsTextControlScrollingWhidbey) myVsTextControl.Scrolling).VsSetRawScrollPos(prevScrollPos);
        }
      }
    }
}
