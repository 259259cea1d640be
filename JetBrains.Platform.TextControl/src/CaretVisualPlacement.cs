using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.TextControl.Coords;
using JetBrains.TextControl.Impl;

namespace JetBrains.TextControl
{
  /// <summary>
  ///  Specifies where to place the visible caret when calling functions such as <see cref="ITextControlCaret.MoveTo(ITextControlPos,CaretVisualPlacement)"/>.
  /// </summary>
  public enum CaretVisualPlacement
  {
    /// <summary>
    ///  Visual placement of the cursor should not
    ///  change the current scrolling position if the
    ///  cursor is already visible.
    /// </summary>
    DontScrollIfVisible,
    /// <summary>
    ///  Cursor placement is arbitrary.
    /// </summary>
    Generic,
    /// <summary>
    /// Cursor placement <b>should</b> scroll the caret to the directional up, if possible.
    /// If it's not possible to scroll it to the directional up (for instance, when going
    /// up with the arrow keys when the caret is on the top visible row), the normal scrolling
    /// algorithm should apply.
    /// </summary>
    DirectionalUp,
    /// <summary>
    /// Cursor placement <b>should</b> scroll the caret to the directional down, if possible.
    /// If it's not possible to scroll it to the directional down (for instance, when going
    /// down with the arrow keys when the caret is on the bottom visible row), the normal scrolling
    /// should apply.
    /// </summary>
    DirectionalDown
  }
}
