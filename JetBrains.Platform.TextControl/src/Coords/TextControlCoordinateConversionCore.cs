using System;
using System.Drawing;
using JetBrains.Annotations;
using JetBrains.DocumentModel;
using JetBrains.TextControl.Graphics;
using JetBrains.Util.dataStructures.TypedIntrinsics;

namespace JetBrains.TextControl.Coords
{
  /// <summary>
  /// The conversions between the coordinate kinds of one text control. Each text control
  /// implementation supplies the view-specific steps; the document steps are common.
  /// </summary>
  public abstract class TextControlCoordinateConversionCore
  {
    [NotNull]
    private readonly ITextControl myTextControl;

    protected TextControlCoordinateConversionCore([NotNull] ITextControl textcontrol)
    {
      if (textcontrol == null)
        throw new ArgumentNullException("textcontrol");
      myTextControl = textcontrol;
    }

    [NotNull]
    public ITextControl TextControl
    {
      get { return myTextControl; }
    }

    public abstract TextControlLineColumn Canvas_To_TextControlLineColumn(PointEx ptCanvas);

    public abstract TextControlLineColumn DocLineColumn_To_TextControlLineColumn(DocumentCoords doccoords);

    public abstract TextControlLineColumn DocOffset_To_TextControlLineColumn(DocOffsetAndVirtual docoffset);

    public abstract TextControlLineColumn Screen_To_TextControlLineColumn(Point ptScreen);

    public abstract Rect TextControlLineColumn_To_Canvas(TextControlLineColumn posTxt);

    public abstract DocumentCoords TextControlLineColumn_To_DocLineColumn(TextControlLineColumn posTxt);

    public abstract DocOffsetAndVirtual TextControlLineColumn_To_DocOffset(TextControlLineColumn posTxt);

    public abstract Rectangle TextControlLineColumn_To_Screen(TextControlLineColumn posText);

    protected abstract Point Screen_To_Viewport(Point ptScreen);

    protected abstract Point Viewport_To_Screen(Point ptViewport);

    /// <summary>
    /// The document line and column of an offset; virtual spaces past it are added to the column.
    /// </summary>
    public DocumentCoords DocOffset_To_DocLineColumn(DocOffsetAndVirtual docoffset)
    {
      DocumentCoords coords = myTextControl.Document.GetCoordsByOffset(docoffset.Offset);
      return new DocumentCoords(coords.Line, coords.Column + docoffset.DocVirtualDelta);
    }

    /// <summary>
    /// The offset of a document line and column. A column past the line end gives the line end
    /// offset, the rest of the column counted as virtual spaces.
    /// </summary>
    public DocOffsetAndVirtual DocLineColumn_To_DocOffset(DocumentCoords doccoords)
    {
      IDocument document = myTextControl.Document;
      Int32<DocColumn> linelength = document.GetLineLength(doccoords.Line);
      if (doccoords.Column <= linelength)
        return new DocOffsetAndVirtual(document.GetOffsetByCoords(doccoords));
      return new DocOffsetAndVirtual(document.GetLineStartOffset(doccoords.Line) + (int)linelength, doccoords.Column - linelength);
    }

    /// <summary>
    /// Where the top-left corner of the viewport lies on the canvas, as a shift from the canvas
    /// origin (viewport point plus this shift gives the canvas point).
    /// </summary>
    public System.Drawing.Size GetViewportLocation()
    {
      PointEx location = myTextControl.Scrolling.ViewportRect.Value.Location;
      return new System.Drawing.Size((int)Math.Round(location.X.Value), (int)Math.Round(location.Y.Value));
    }

    /// <summary>
    /// A screen point on the canvas: into the viewport, then shifted by the viewport location.
    /// </summary>
    public PointEx Screen_To_Canvas(Point ptScreen)
    {
      return new PointEx(Screen_To_Viewport(ptScreen) + GetViewportLocation());
    }
  }
}
