/*
 * Layout contract where a control reports its desired size within a limit, receives the
 * LayoutResult and raises WantsResize to ask for a new layout.
 */
using System.Drawing;
using JetBrains.DataFlow;
using JetBrains.UI;

namespace JetBrains.CommonControls
{
  public interface IConstrainableControl
  {
    bool AutoActivate { get; set; }
    ISimpleSignal WantsResize { get; }

    Size GetDesiredSize(IGraphicsContainer gc, Size limit);

    void SetLayout(LayoutResult layout);
  }
}
