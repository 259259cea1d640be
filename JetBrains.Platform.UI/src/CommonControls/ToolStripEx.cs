using System.Windows.Forms;

namespace JetBrains.CommonControls
{
  /// <summary>
  /// Toolstrip that can let the first click on an inactive window reach its items instead of only
  /// activating the window.
  /// </summary>
  public class ToolStripEx : ToolStrip
  {
    private bool myClickThrough;

    public ToolStripEx()
    {
      // Not selectable, so clicking the strip does not take focus away from the previously focused
      // control.
      this.SetStyle(ControlStyles.Selectable, false);
    }

    public bool ClickThrough {
      get { return myClickThrough; } set {
        myClickThrough = value;
      }
    }

    protected override void WndProc(ref Message m)
    {
      // The base handler sets m.Result first; only its answer is adjusted afterwards.
      base.WndProc(ref m);

      if (myClickThrough && m.Msg == NativeConstants.WM_MOUSEACTIVATE
        && m.Result == (System.IntPtr)NativeConstants.MA_ACTIVATEANDEAT)
      {
        // If the mouse click activates the window and would be swallowed,
        // return MA_ACTIVATE instead so the click is passed through.
        m.Result = (System.IntPtr)NativeConstants.MA_ACTIVATE;
      }
    }

    static class NativeConstants
    {
      public const uint WM_MOUSEACTIVATE = 0x21;
      public const uint MA_ACTIVATE = 1;
      public const uint MA_ACTIVATEANDEAT = 2;
      public const uint MA_NOACTIVATE = 3;
      public const uint MA_NOACTIVATEANDEAT = 4;
    }
  }
}
