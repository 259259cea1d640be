/*
 * Mirrors the RichTextBox selection as a single range running from SelectionStart for
 * SelectionLength characters. Any SelectionChanged in the box schedules a sync. Setting or
 * removing a selection writes to the box first and then syncs at once, so the Ranges property is
 * always rebuilt from the box.
 */
using System;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.TextControl.BaseImpl;
using JetBrains.TextControl.Coords;
using JetBrains.Util;

namespace JetBrains.TextControl.EditBoxTextControl
{
  internal class EditBoxTextControlSelection : TextControlSelectionBase
  {
    private readonly EditBoxTextControl myEditBoxTextControl;

    public EditBoxTextControlSelection(EditBoxTextControl textControl, IShellLocks locks) : base(textControl, locks)
    {
      myEditBoxTextControl = textControl;
      myEditBoxTextControl.EditBox.SelectionChanged += (_, __) => myEditBoxTextControl.SyncToViewUnguarded();
    }

    [CanBeNull]
    public ISelectionChange SyncToViewGuarded()
    {
      var oldsel = Ranges.Value;
      Ranges.SetValue(new EquatableList<TextControlPosRange>(new[] {
        TextControlPosRange.FromDocRange(myEditBoxTextControl, myEditBoxTextControl.EditBox.SelectionStart, myEditBoxTextControl.EditBox.SelectionStart + myEditBoxTextControl.EditBox.SelectionLength).ToRetained()
        }), myReadonly);
      // Null when the one-element list equals the previous ranges, so an unchanged selection adds
      // nothing to the combined change.
      return Ranges.Value.Equals(oldsel) ? null : this;
    }

    public override void RemoveSelection(bool bCollapseToAnchor)
    {
      // Collapsing to the anchor keeps SelectionStart. Otherwise the caret moves to the old end;
      // for start 4 and length 3 it lands at 7.
      if (bCollapseToAnchor)
      {
        myEditBoxTextControl.EditBox.SelectionLength = 0;
      }
      else
      {
        int end = myEditBoxTextControl.EditBox.SelectionStart + myEditBoxTextControl.EditBox.SelectionLength;
        myEditBoxTextControl.EditBox.SelectionLength = 0;
        myEditBoxTextControl.EditBox.SelectionStart = end;
      }
      myEditBoxTextControl.SyncToViewGuarded();
    }

    public override void SetRanges(TextControlPosRange[] ranges)
    {
      JetTuple<DocOffsetAndVirtual, DocOffsetAndVirtual> expanded = GetAnchorToActiveSpanForContinuousSelection(ranges);
      // The length is cleared before the start is set, so the old length is not carried over to
      // the new start. Only the offsets are used: virtual spaces are dropped, and the box
      // selection always begins at the lower end.
      myEditBoxTextControl.EditBox.SelectionLength = 0;
      myEditBoxTextControl.EditBox.SelectionStart  = Math.Min(expanded.A.Offset, expanded.B.Offset);
      // The lower of A and B is the start. For example, A=3 and B=10 select 7 characters starting at 3.
      myEditBoxTextControl.EditBox.SelectionLength = Math.Abs(expanded.B.Offset - expanded.A.Offset);
      myEditBoxTextControl.SyncToViewGuarded();
    }
  }
}
