/*
 * Paints the background colour of text runs and of the area past a row's end. GoToOffset loads the
 * markup's background attributes for an offset into a pending slot and reports whether they equal
 * the current ones. DoPaint fills from currentLeft to x with the current colour, then promotes the
 * pending attributes, so each fill uses the attributes current when its span began.
 */
using JetBrains.TextControl.Graphics;

namespace JetBrains.TextControl.Impl.Painting
{
  internal class BackgroundPainter : ILinePainter
  {
    private TextControlImpl myTextControl;
    private BackgroundAttributes myCurrentAttributes;
    private BackgroundAttributes myNewAttributes;

    public BackgroundPainter(TextControlImpl textControl)
    {
      myTextControl = textControl;
    }

    public void DoPaint(IEditorPainter painter, Y yRow, Y baselineRow, X currentLeft, X x, Height rowHeight)
    {
      // Default backgrounds draw nothing, but the attributes below still advance.
      if (!myCurrentAttributes.isDefaultBackground)
        painter.FillRect(
          new Rect(currentLeft, yRow, x - currentLeft, rowHeight),
          painter.Graphics.GetBrush(myCurrentAttributes.backgroundColor)
          );
      myCurrentAttributes = myNewAttributes;
    }

    public bool GoToOffset(TextControlMarkup markup, int offset, bool updateCurrent)
    {
      markup.GetBackgroundAttributes(offset, ref myNewAttributes);
      if (updateCurrent)
      {
        bool result = myCurrentAttributes.Same(ref myNewAttributes);
        myCurrentAttributes = myNewAttributes;
        return result;
      }

      return myCurrentAttributes.Same(ref myNewAttributes);
    }

    public void PaintInvisibleEOL(IRow row, Rect bounds, IEditorPainter painter)
    {
      ITextControlCanvas canvas = myTextControl.Canvas;
      X markRight = X.Zero + canvas.GetRowWidth(row);
      // The fill starts at whichever is further right, the end of the row's text or the bounds'
      // left edge; e.g. text width 120 and bounds.Left 200 start at 200.
      X left = X.Max(markRight, bounds.Left);
      BackgroundAttributes attributes = default(BackgroundAttributes);
      myTextControl.DocumentModel.Markup.GetBackgroundAttributes(row.EndOffset, ref attributes);
      if (!attributes.isDefaultBackground)
        painter.FillRect(
          new Rect(left, canvas.GetRowY(row), bounds.Width, canvas.GetRowHeight(row)),
          painter.Graphics.GetBrush(attributes.backgroundColor)
          );
    }

    public bool ShouldExtendBeyondEOL
    {
      get { return true; }
    }

    public bool NeedExactColumns
    {
      get { return false; }
    }
  }
}
