/*
 * Reports the whole document as visible. The viewport range always spans offset 0 to the text
 * length, and the viewport rectangle is the box's client area placed at the origin. Resizing the
 * box schedules a sync. ScrollTo ignores the requested point and only scrolls the box to its
 * caret.
 */
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.TextControl.BaseImpl;
using JetBrains.TextControl.Coords;
using JetBrains.TextControl.Graphics;

namespace JetBrains.TextControl.EditBoxTextControl
{
  internal class EditBoxTextControlScrolling : TextControlScrollingBase
  {
    private readonly EditBoxTextControl myEditBoxTextControl;

    public EditBoxTextControlScrolling(EditBoxTextControl textControl) : base(textControl)
    {
      myEditBoxTextControl = textControl;
      myEditBoxTextControl.EditBox.SizeChanged += (_, __) => myEditBoxTextControl.SyncToViewUnguarded();
    }

    [CanBeNull]
    public IVisibleAreaChange SyncToViewGuarded()
    {
      TextControlPosRange oldRange = ViewportRange.Value;
      Rect oldRect = ViewportRect.Value;
      ViewportRange.SetValue(TextControlPosRange.FromDocRange(myEditBoxTextControl, 0, myEditBoxTextControl.Document.GetTextLength()), myReadonly);
      ViewportRect.SetValue(new Rect(new PointEx(), new Size(myEditBoxTextControl.EditBox.ClientRectangle.Size)), myReadonly);
      // Returns itself when either the range or the rectangle changed, and null otherwise, so an
      // unchanged view adds nothing to the combined change.
      return ViewportRange.Value != oldRange || ViewportRect.Value != oldRect ? this : null;
    }
    
    /// <inheritdoc />
    public override void ScrollTo(PointEx canvasPosition)
    {
      // The box can only scroll its caret into view, so the canvas position is not used.
      myEditBoxTextControl.EditBox.ScrollToCaret();
    }
  }
}
