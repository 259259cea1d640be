/*
 * Pairs a GDI+ brush with the color it was made from, so painting code can read both, and
 * disposing the wrapper disposes the brush it holds.
 */
using System;
using IComponent=System.IDisposable;

namespace JetBrains.TextControl.Graphics
{
using System.Drawing;
    internal class DrawingEditorBrush : IEditorBrush
    {
    private readonly Brush myBrush;
    private readonly Color myColor;

    public DrawingEditorBrush(Brush brush, Color color)
      {
      myBrush = brush;
      myColor = color;
    }

    public Brush Brush
    {
      get { return myBrush; }
    }

    public Color Color
    {
      get { return myColor; }
    }

    public void Dispose()
    {
      // After this the Brush property still returns the disposed brush.
      myBrush.Dispose();
    }
  }
}
