/*
 * Pairs a GDI+ pen with the color it was built from. Disposing the wrapper disposes the pen, so a
 * cached shared instance should be released only by the cache that owns it.
 */
using System.Drawing;
using IComponent=System.IDisposable;

namespace JetBrains.TextControl.Graphics
{
    internal class DrawingEditorPen : IEditorPen
    {
    private readonly Pen myPen;
    private readonly Color myColor;

    public Pen Pen
    {
      get { return myPen; }
    }

    public DrawingEditorPen(Pen pen, Color color)
      {
      myPen = pen;
      myColor = color;
    }

    public Color Color
    {
      get { return myColor; }
    }

    public void Dispose()
    {
      myPen.Dispose();
    }
  }
}
