/*
 * Builds the positions of one text control. Each From method wraps its coordinates, together with
 * the conversion core, in the position kind that matches them, so no conversion happens until the
 * position is asked for another kind. Screen points are the exception: they are taken onto the
 * canvas at once, using the viewport location of that moment.
 */
using System;
using JetBrains.Annotations;
using JetBrains.DocumentModel;
using JetBrains.TextControl.Coords.PositionKinds;
using JetBrains.TextControl.Graphics;

namespace JetBrains.TextControl.Coords
{
  /// <summary>
  /// Creates the positions of a text control over its coordinate conversion core.
  /// </summary>
  public sealed class TextControlCoords : ITextControlCoords
  {
    /// <summary>
    /// Handed to every position made here, so all of them convert through the same core.
    /// </summary>
    [NotNull]
    private readonly TextControlCoordinateConversionCore myConversionCore;

    public TextControlCoords([NotNull] TextControlCoordinateConversionCore conversionCore)
    {
      if (conversionCore == null)
        throw new ArgumentNullException("conversionCore");
      myConversionCore = conversionCore;
    }

    [NotNull]
    public TextControlCoordinateConversionCore ConversionCore
    {
      get { return myConversionCore; }
    }

    public ITextControlPos FromCanvas(PointEx ptCanvas)
    {
      return new TextControlPosCanvas(myConversionCore, ptCanvas);
    }

    public ITextControlPos FromDocLineColumn(DocumentCoords doccoords)
    {
      return new TextControlPosDocLineColumn(myConversionCore, doccoords);
    }

    public ITextControlPos FromDocOffset(int docoffset)
    {
      // A plain offset becomes an offset-and-virtual position, the same kind that
      // FromDocOffsetAndVirtual makes.
      return new TextControlPosDocOffset(myConversionCore, new DocOffsetAndVirtual(docoffset));
    }

    public ITextControlPos FromDocOffsetAndVirtual(DocOffsetAndVirtual docoffs)
    {
      return new TextControlPosDocOffset(myConversionCore, docoffs);
    }

    /// <summary>
    /// A screen point is taken onto the canvas at once, as the screen place of the canvas moves with
    /// the window.
    /// </summary>
    public ITextControlPos FromScreen(System.Drawing.Point ptScreen)
    {
      return new TextControlPosCanvas(myConversionCore, myConversionCore.Screen_To_Canvas(ptScreen));
    }

    public ITextControlPos FromScreen(System.Windows.Point ptScreen)
    {
      // WPF coordinates are doubles, and Math.Round rounds halves to even, so 10.5 gives 10 and
      // 11.5 gives 12. The rounded point then goes to the Windows Forms overload.
      return FromScreen(new System.Drawing.Point((int)Math.Round(ptScreen.X), (int)Math.Round(ptScreen.Y)));
    }

    public ITextControlPos FromTextControlLineColumn(TextControlLineColumn textcoords)
    {
      return new TextControlPosTextControlLineColumn(myConversionCore, textcoords);
    }
  }
}
