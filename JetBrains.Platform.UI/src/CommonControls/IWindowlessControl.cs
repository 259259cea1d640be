/*
 * A control without its own window: the host sets its bounds, paints it into the host's Graphics
 * and repaints it when GottenDirty fires.
 */
using System.Drawing;
using JetBrains.DataFlow;
using JetBrains.UI;

namespace JetBrains.CommonControls
{
  public interface IWindowlessControl : IConstrainableControl
  {
    Rectangle Bounds { get; }
    ISimpleSignal GottenDirty { get; }

    void Paint(Graphics g);

    void SetBounds(IGraphicsContainer gc, Rectangle bounds);
  }
}
