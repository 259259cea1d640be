/*
 * Mirrors a text view's selection as a selection model that holds one range. Writes
 * (RemoveSelection, SetRanges) go to the view first and then call the control's SyncToVsGuarded,
 * so stored ranges come from what the view reports instead of from the requested values. Every
 * entry point asserts that the reentrancy guard is held.
 */
namespace JetBrains.VsIntegration.Whidbey.TextControl
{
  using System;
  using JetBrains.Application;
  using JetBrains.DocumentModel;
  using JetBrains.TextControl;
  using JetBrains.TextControl.BaseImpl;
  using JetBrains.TextControl.Coords;
  using JetBrains.Threading;
  using JetBrains.Util;

  internal sealed class VsTextControlSelectionWhidbey : TextControlSelectionBase
  {
    private readonly VsTextControlWhidbey myVsTextControl;
    private readonly IThreading myInvocator; // used only for assertions, synchronizaion should be complete extrernally

    public VsTextControlSelectionWhidbey(VsTextControlWhidbey textControl, IThreading invocator, IShellLocks locks)
      : base(textControl, locks)
    {
      myVsTextControl = textControl;
      myInvocator = invocator;
    }

    /// <returns>
    /// <c>null</c> if we are dead or nothing has changed;
    /// <see langword="this"/> if we are alive and something is changed
    /// </returns>
    internal ISelectionChange SyncToVsGuarded()
    {
      myInvocator.ReentrancyGuard.AssertGuarded();
      if (myVsTextControl.IsVsDead)
        return null;

      // Captured before the overwrite so the equality check below can tell whether the view's
      // selection differs from the stored one.
      var oldSelections = Ranges.Value;

      var newSelection = TextControlPosRange.FromDocLineColumnRange(myVsTextControl, myVsTextControl.VsTextView.GetSelection());

      // Only one range is ever stored, built from the view's single selection.
      Ranges.SetValue(new EquatableList<TextControlPosRange>(new[] { newSelection.ToRetained() }), myReadonly);

      if (!Ranges.Value.Equals(oldSelections))
        return this;

      return null;
    }


    public override void RemoveSelection(bool bCollapseToAnchor)
    {
      myInvocator.ReentrancyGuard.AssertGuarded();
      myVsTextControl.VsTextView.ClearSelection(bCollapseToAnchor);
      myVsTextControl.SyncToVsGuarded();
    }

    public override void SetRanges(TextControlPosRange[] ranges)
    {
      myInvocator.ReentrancyGuard.AssertGuarded();

      var anchorOffsets = GetAnchorToActiveSpanForContinuousSelection(ranges);
      // Both span offsets become line/column positions because the view's SetSelection takes a
      // line/column range.
      var visible = new DocLineColumnRange(TextControl.Coords.FromDocOffsetAndVirtual(anchorOffsets.A).ToDocLineColumn(), TextControl.Coords.FromDocOffsetAndVirtual(anchorOffsets.B).ToDocLineColumn());

      myVsTextControl.VsTextView.SetSelection(visible);
      // Re-reads the view so that Ranges follow the view rather than the requested input.
      myVsTextControl.SyncToVsGuarded();
    }
  }
}
