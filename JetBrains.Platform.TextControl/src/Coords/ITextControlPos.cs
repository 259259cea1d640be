using JetBrains.Annotations;
using JetBrains.DocumentModel;
using JetBrains.TextControl.Graphics;

namespace JetBrains.TextControl.Coords
{
  /// <summary>
  /// A position in a text control, given in one kind of coordinates and convertible to all the
  /// others (canvas, screen, document line/column and offset, text control line/column).
  /// </summary>
  public interface ITextControlPos
  {
    /// <summary>
    /// The text control whose coordinates the position is in.
    /// </summary>
    [NotNull]
    ITextControl TextControl { get; }

    /// <summary>
    /// The character cell of the position on the editor canvas.
    /// </summary>
    Rect ToCanvas();

    DocumentCoords ToDocLineColumn();

    int ToDocOffset();

    DocOffsetAndVirtual ToDocOffsetAndVirtual();

    /// <summary>
    /// A position whose conversions are all taken now, so it keeps its values when the view
    /// changes.
    /// </summary>
    [NotNull]
    ITextControlPos ToRetainedPos();

    /// <summary>
    /// The character cell of the position on the screen.
    /// </summary>
    System.Drawing.Rectangle ToScreen();

    TextControlLineColumn ToTextControlLineColumn();
  }
}
