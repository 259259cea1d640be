/*
 * Carries the text control and its caret's old and new positions for a caret-move notification;
 * all three are required and are rejected with ArgumentNullException when null.
 */
namespace JetBrains.TextControl
{
  using System;

  using JetBrains.Annotations;
  using JetBrains.TextControl.Coords;

  public sealed class CaretMovedEventArgs : EventArgs
  {
    [NotNull]
    public readonly ITextControlPos NewPosition;

    [NotNull]
    public readonly ITextControlPos OldPosition;

    [NotNull]
    public readonly ITextControl TextControl;

    public CaretMovedEventArgs([NotNull] ITextControl textControl, [NotNull] ITextControlPos posOld, [NotNull] ITextControlPos posNew)
    {
      if (textControl == null)
      {
        throw new ArgumentNullException("textControl");
      }
      if (posOld == null)
      {
        throw new ArgumentNullException("posOld");
      }
      if (posNew == null)
      {
        throw new ArgumentNullException("posNew");
      }
      this.TextControl = textControl;
      this.OldPosition = posOld;
      this.NewPosition = posNew;
    }

    /// <summary>
    /// Lists the new position first, then the old one, each in its own ToString form.
    /// </summary>
    public override string ToString()
    {
      return string.Format("CaretChange(NewPosition: {0}, OldPosition: {1})", this.NewPosition, this.OldPosition);
    }
  }
}
