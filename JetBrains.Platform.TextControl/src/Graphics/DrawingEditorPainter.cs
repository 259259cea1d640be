/*
 * Draws characters, underline effects and rectangles onto a Graphics in editor coordinates,
 * subtracting the scroll offset from each position before calling GDI+. Brushes, pens and fonts
 * arrive as editor interfaces and are cast to the Drawing* types, so only objects made by
 * DrawingEditorGraphics can be used. Characters are drawn one at a time, each placed at a position
 * advanced by the cached measured width of the previous ones. Wavy underlines are built from
 * 4-pixel zigzag segments aligned to a fixed grid.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using JetBrains.TextControl.Markup;
using IComponent = System.IDisposable;

namespace JetBrains.TextControl.Graphics
{
internal class DrawingEditorPainter : IEditorPainter, IComponent
  {
    private readonly System.Drawing.Graphics myGraphics;
    private readonly DrawingEditorGraphics myEditorGraphics;
    private readonly PointEx myScrollingOffset;
    private readonly StringFormat myStringFormat;
    private const float WAVE_HEIGHT = 2;
    private const float WAVE_SEGMENT_LENGTH = 4F;

    public DrawingEditorPainter(System.Drawing.Graphics graphics, DrawingEditorGraphics editorGraphics, PointEx scrollingOffset)
    {
      myGraphics = graphics;
      myEditorGraphics = editorGraphics;
      myScrollingOffset = scrollingOffset;
      // Copies GenericTypographic so the added flags do not change the shared default. FitBlackBox
      // lets glyphs overhang the layout box, and NoFontFallback keeps the chosen font even for
      // characters it lacks.
      myStringFormat = new StringFormat(StringFormat.GenericTypographic);
      myStringFormat.FormatFlags |= StringFormatFlags.FitBlackBox | StringFormatFlags.NoFontFallback;
    }

    public IEditorGraphics Graphics
    {
      get { return myEditorGraphics; }
    }

    public void PutChar(X x, Y y, IEditorFont font, IEditorBrush brush, char c)
    {
      // y is the baseline, but DrawString takes a top-left corner, so the ascent is subtracted
      // first: baseline 20, ascent 13 and no scroll draw at top 7.
      Y topOfTheLine = y - font.GetAscent();
      float x1 = x.Value - myScrollingOffset.X.Value;
      float y1 = topOfTheLine.Value - myScrollingOffset.Y.Value;
      DrawingEditorBrush editorBrush = (DrawingEditorBrush) brush;
      String s = myEditorGraphics.GetString(c);
      // Casting to int truncates fractional positions toward zero.
      myGraphics.DrawString(s, ((DrawingEditorFont) font).Font, editorBrush.Brush, (int)x1, (int) y1, myStringFormat);
    }

    public void PutChars(X x, Y y, IEditorFont font, IEditorBrush brush, char[] buffer, int startOffset, int endOffset)
    {
      // endOffset is exclusive, so startOffset >= endOffset draws nothing.
      for (int i = startOffset; i < endOffset; i++)
      {
        char c = buffer[i];
        // The advance comes from the font's measured size cache, not from what GDI+ drew, so the
        // spacing follows those measurements.
        Width width = font.GetCharacterSize(c).Width;
        PutChar(x, y, font, brush, c);
        x += width;
      }
    }

    public void Dispose()
    {
      myStringFormat.Dispose();
    }

    public void PutLine(Y baseline, X left, X right, EffectType effectType, IEditorPen brush)
    {
      float x0 = left.Value - myScrollingOffset.X.Value;
      float x1 = right.Value - myScrollingOffset.X.Value;
      // The effect line sits one pixel below the baseline. Effect types other than solid underline
      // and wave draw nothing.
      float y = baseline.Value - myScrollingOffset.Y.Value + 1;
      switch(effectType)
      {
        case EffectType.SOLID_UNDERLINE:
          PutUnderline(y, x0, x1, (DrawingEditorPen)brush);
          break;
        case EffectType.WAVE:
          PutWave(y, x0, x1, (DrawingEditorPen) brush);
          break;
      }
    }

    public void FillRect(Rect r, IEditorBrush brush)
    {
      myGraphics.FillRectangle(((DrawingEditorBrush)brush).Brush, r.Left.Value - myScrollingOffset.X.Value, r.Top.Value - myScrollingOffset.Y.Value, r.Width.Value, r.Height.Value);
    }

    public void PutRect(Rect r, IEditorPen pen)
    {
      myGraphics.DrawRectangle(((DrawingEditorPen)pen).Pen, r.Left.Value - myScrollingOffset.X.Value, r.Top.Value - myScrollingOffset.Y.Value, r.Width.Value, r.Height.Value);
    }

    private void PutUnderline(float y, float l, float r, DrawingEditorPen editorPen)
    {
      myGraphics.DrawLine(editorPen.Pen, l, y, r, y);
    }

    private void PutWave(float y, float l, float r, DrawingEditorPen drawingEditorPen)
    {
      // Segment indexes come from the screen x divided by 4 and truncated, so waves line up on a
      // fixed 4-pixel grid and may start left of l. With l=10 and r=27, segments 2 to 5 are drawn
      // at x=8, 12, 16 and 20, and the closing stroke is drawn at 24.
      int leftWaveSegment = (int) (l/WAVE_SEGMENT_LENGTH);
      int rightWaveSegment = (int) (r/WAVE_SEGMENT_LENGTH);
      for (int i = leftWaveSegment; i < rightWaveSegment; i++)
        DrawWaveSegment(WAVE_SEGMENT_LENGTH*i, y, drawingEditorPen);
      // A lone rising stroke closes the wave at the last grid point at or before r, so it ends at
      // most 2 px past r.
      float x = WAVE_SEGMENT_LENGTH * rightWaveSegment;
      myGraphics.DrawLine(drawingEditorPen.Pen, x, y + WAVE_HEIGHT, x + WAVE_HEIGHT, y);
    }

    /// <summary>
    /// One zigzag: it rises from y+2 to y over the first 2 px and falls back over the next 2 px.
    /// Screen y grows downward, so y+2 is the low point.
    /// </summary>
    private void DrawWaveSegment(float x, float y, DrawingEditorPen pen)
    {
      myGraphics.DrawLine(pen.Pen, x, y + WAVE_HEIGHT, x + WAVE_HEIGHT, y);
      myGraphics.DrawLine(pen.Pen, x + WAVE_HEIGHT, y, x + WAVE_SEGMENT_LENGTH, y + WAVE_HEIGHT);
    }
  }
}
