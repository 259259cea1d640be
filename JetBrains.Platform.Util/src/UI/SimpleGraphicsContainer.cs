/*
 * Wraps a Graphics supplied by the caller and returns it unchanged. Dispose only drops the
 * reference and does not dispose the Graphics, so the caller keeps ownership. After Dispose,
 * Graphics returns null.
 */
using System;
using System.Drawing;

namespace JetBrains.UI
{
  internal sealed class SimpleGraphicsContainer : IGraphicsContainer
  {
    private Graphics myGraphics;

    public SimpleGraphicsContainer(Graphics graphics)
    {
      if (graphics == null)
        throw new ArgumentNullException("graphics");
      myGraphics = graphics;
    }

    #region IGraphicsContainer Members

    public void Dispose()
    {
      myGraphics = null;
    }

    public Graphics Graphics
    {
      get { return myGraphics; }
    }

    #endregion
  }
}
