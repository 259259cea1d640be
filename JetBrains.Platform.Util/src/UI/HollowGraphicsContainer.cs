/*
 * Stands in where no drawing may happen: reading Graphics always throws, and Dispose does nothing.
 */
using System;
using System.Drawing;

namespace JetBrains.UI
{
  internal sealed class HollowGraphicsContainer: IGraphicsContainer
  {
    #region IGraphicsContainer Members

    public Graphics Graphics
    {
      get { throw new InvalidOperationException(string.Format("This graphics container checks that the Graphics it incapsulates is actually never used.")); }
    }

    #endregion

    #region IDisposable Members

    public void Dispose()
    {
    }

    #endregion
  }
}
