/*
 * A disabled control with zero size that reports a zero preferred size, so an auto-sizing layout
 * gives it no space of its own.
 */
using System.Drawing;
using System.Windows.Forms;

namespace JetBrains.UI.CommonControls
{
  public class Spacer : Control
  {
    private readonly Size SpacerSize = new Size(0, 0);

    public Spacer()
    {
      AutoSize = true;
      Size = SpacerSize;
      Enabled = false;
      // Turns off the selection, click, double-click, transparency and double-buffering styles, so
      // the control takes no focus or clicks and paints without buffering.
      SetStyle(ControlStyles.ContainerControl |  
        ControlStyles.ResizeRedraw |  
        ControlStyles.StandardClick |  
        ControlStyles.Selectable |  
        ControlStyles.SupportsTransparentBackColor |  
        ControlStyles.StandardDoubleClick |  
        ControlStyles.EnableNotifyMessage |  
        ControlStyles.DoubleBuffer |  
        ControlStyles.OptimizedDoubleBuffer |  
        ControlStyles.UseTextForAccessibility, false);

    }

    /// <summary>
    /// Ignores the proposed size, so AutoSize keeps the control at 0×0.
    /// </summary>
    public override Size GetPreferredSize(Size proposedSize)
    {
      return SpacerSize;
    }

  }
}
