/*
 * Keeps the caret position in step with the RichTextBox. Reading uses the box's SelectionStart,
 * converted through the control's coordinates. Moving calls Select at the target offset and then
 * syncs at once. Any SelectionChanged in the box schedules a sync of the whole control.
 */
using System;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.TextControl.BaseImpl;
using JetBrains.TextControl.Coords;

namespace JetBrains.TextControl.EditBoxTextControl
{
  internal class EditBoxTextControlCaret : TextControlCaretBase
  {
    private readonly EditBoxTextControl myEditBoxTextControl;

    public EditBoxTextControlCaret([NotNull] EditBoxTextControl textControl) : base(textControl)
    {
      myEditBoxTextControl = textControl;
      myEditBoxTextControl.EditBox.SelectionChanged += (_, __) => myEditBoxTextControl.SyncToViewUnguarded();
    }

    [CanBeNull]
    public CaretMovedEventArgs SyncToViewGuarded()
    {
      ITextControlPos oldpos = Position.Value;
      Position.SetValue(TextControl.Coords.FromDocOffset(myEditBoxTextControl.EditBox.SelectionStart).ToRetainedPos(), myReadonly);
      ITextControlPos newpos = Position.Value;
      // Null means the caret did not move, which lets the combined change stay empty.
      if (!newpos.Equals(oldpos)) return new CaretMovedEventArgs(TextControl, oldpos, newpos);
      return null;
    }

    protected override void MoveToCore(ITextControlPos position, bool bAdvancedScrollMode)
    {
      int doc_offset = position.ToDocOffset();
      // A zero-length selection places the caret at the offset and drops any existing selection.
      myEditBoxTextControl.EditBox.Select(doc_offset, 0);
      myEditBoxTextControl.SyncToViewGuarded();
    }
  }
}
