/*
 * Caret contract: the caret exposes its position both as an observable property and as a plain
 * value. It moves to a position with a chosen scroll placement and raises CaretMoved.
 */
using System;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.TextControl.Coords;

namespace JetBrains.TextControl
{
  /// <summary>
  /// Caret of a text control.
  /// </summary>
  public interface ITextControlCaret
  {
    [NotNull]
    IProperty<ITextControlPos> Position { get; }

    [NotNull]
    ITextControlPos PositionValue { get; }

    [NotNull]
    ITextControl TextControl { get; }

    void MoveTo(ITextControlPos position, CaretVisualPlacement visualplace);

    event EventHandler<CaretMovedEventArgs> CaretMoved;
  }
}
