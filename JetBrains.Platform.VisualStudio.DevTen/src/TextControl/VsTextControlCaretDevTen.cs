/*
 * Keeps this control's caret and the Visual Studio caret in step in both directions. When the
 * Visual Studio caret moves, the control is told to resync, and SyncToVsGuarded reads the Visual
 * Studio virtual buffer position into Position. Every change of Position is then broadcast as a
 * TextControlChange carrying a CaretChange. When the control moves the caret, MoveToCore clamps
 * the target, expands collapsed outlining, clears the selection and moves the Visual Studio caret.
 */
using System;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.TextControl;
using JetBrains.TextControl.BaseImpl;
using JetBrains.TextControl.Coords;
using JetBrains.TextControl.Impl;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.VsIntegration.DevTen.Interop.Extension;
using JetBrains.VsIntegration.DevTen.Interop.Shim;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Outlining;
#pragma warning disable 1591

namespace JetBrains.VsIntegration.DevTen.TextControl
{
  internal sealed class VsTextControlCaretDevTen : TextControlCaretBase
  {
    private readonly VsTextControlDevTen myVsTextControl;
    private readonly IOutliningManagerService myOutliningManagerService;

    public VsTextControlCaretDevTen([NotNull] VsTextControlDevTen textcontrol, IOutliningManagerService outliningManagerService) :
      base(textcontrol)
    {
      myVsTextControl = textcontrol;
      myOutliningManagerService = outliningManagerService;
      // Tracking is hooked up first, so Visual Studio caret moves already reach the control before
      // Position changes start being rebroadcast.
      InitTrackCaret();
      InitChangeManager();
    }

    [Guard(Rgc.Invalidated)]
    internal void SyncToVsGuarded()
    {
      // Once the Visual Studio side is gone, it is neither read nor written.
      if (myVsTextControl.IsVsDead)
        return;

      DocOffsetAndVirtual docpos = myVsTextControl.VsTextView.Caret.Position.VirtualBufferPosition
        .AssertValid().AsDocOffsetAndVirtual();

      Position.SetValue(
        TextControl.Coords.FromDocOffsetAndVirtual(docpos),
        myReadonly);
    }

    private void InitChangeManager()
    {
      // The subscription is bound to the control's lifetime, so rebroadcasting stops when the
      // control ends.
      Position.Change.Advise_NoAcknowledgement(myVsTextControl.Lifetime, args =>
        {
          myVsTextControl.FireTextControlChange.Fire(new TextControlChange(myVsTextControl) {
            CaretChange = new CaretMovedEventArgs(myVsTextControl, args.Old, args.New)
          });
        });
    }

    private void InitTrackCaret()
    {
      IWpfTextView view = myVsTextControl.VsTextView;

      // The handler is kept in a local variable so that the same delegate instance can be removed
      // later.
      EventHandler<CaretPositionChangedEventArgs> FOnVsCaretPosChanged =
        (sender, args) => myVsTextControl.SyncToVsUnguarded();

      // AddBracket subscribes now and runs the unsubscribe when DisposablesUnguarded terminates.
      myVsTextControl.DisposablesUnguarded.AddBracket(
        () => { view.Caret.PositionChanged += FOnVsCaretPosChanged; },
        () => { view.Caret.PositionChanged -= FOnVsCaretPosChanged; });
    }

    public override void MoveTo(ITextControlPos position, CaretVisualPlacement visualplace)
    {
      if (myVsTextControl.IsVsDead)
        return;

      base.MoveTo(position, visualplace);

      // This re-reads the Visual Studio caret afterwards, so Position reflects where Visual Studio
      // actually left it.
      myVsTextControl.SyncToVsGuarded();
    }

    protected override void MoveToCore(ITextControlPos position, bool bAdvancedScrollMode)
    {
      VirtualSnapshotPoint virtpos = position.ToDocVsVirtualSnapshotPoint();

      // A negative offset is logged rather than thrown, and the caret goes to 0; for example, -5
      // becomes 0.
      if (virtpos.Position < 0)
      {
        var exn = new ArgumentOutOfRangeException("position", "Document position offset must be nonnegative.");
        Logger.LogException(exn);
        virtpos = new VirtualSnapshotPoint(virtpos.Position.Snapshot, 0);
      }

      // An offset past the end is pulled back to the end; for example, with a document length of
      // 100, an offset of 120 becomes 100 and the error is only logged.
      if (virtpos.Position > myVsTextControl.Document.GetTextLength())
      {
        var exn = new ArgumentOutOfRangeException("position", "Document position offset cannot go beyond the document end.");
        Logger.LogException(exn);
        virtpos = new VirtualSnapshotPoint(virtpos.Position.Snapshot, myVsTextControl.Document.GetTextLength());
      }

      if (virtpos.Position > virtpos.Position.Snapshot.Length)
        virtpos = new VirtualSnapshotPoint(virtpos.Position.Snapshot, virtpos.Position.Snapshot.Length - 1);

      // When caret is moved try to expand outline node if it is collapsed
      myVsTextControl.VsTextView.EnsureOutliningExpanded(virtpos.Position, myOutliningManagerService);

      // Selecting an empty span at the target clears any existing selection before the caret
      // moves.
      myVsTextControl.VsTextView.Selection.Select(virtpos, virtpos);
      // Successor affinity attaches the caret to the text that follows when the point lies on a
      // boundary.
      myVsTextControl.VsTextView.Caret.MoveTo(virtpos, PositionAffinity.Successor);
    }
  }
}
