/*
 * Declares conversions into a single ITextControlPos from several coordinate kinds: canvas points,
 * document line and column, document offsets with or without virtual space, screen points and text
 * control line and column.
 */
using JetBrains.Util.dataStructures.TypedIntrinsics;

namespace JetBrains.TextControl.Coords
{
  /// <summary>
  /// Translates various coordinates to text control positions.
  /// </summary>
  public interface ITextControlCoords
  {
    ITextControlPos FromCanvas(
      JetBrains.TextControl.Graphics.PointEx ptCanvas);

    ITextControlPos FromDocLineColumn(JetBrains.DocumentModel.DocumentCoords doccoords);

    ITextControlPos FromDocOffset(int docoffset);

    ITextControlPos FromDocOffsetAndVirtual(
      DocOffsetAndVirtual docoffs);

    ITextControlPos FromScreen(System.Drawing.Point ptScreen);

    /// <summary>
    /// This WPF point overload sits beside the System.Drawing overload above.
    /// </summary>
    ITextControlPos FromScreen(System.Windows.Point ptScreen);

    ITextControlPos FromTextControlLineColumn(TextControlLineColumn textcoords);
  }
}
