/*
 * Runs a one-shot hover delay for a single CheckButton. Start arms a WinForms timer set to the
 * system mouse hover time; the first tick disarms it and calls the button's UpdateTooltip. Cancel
 * drops the pending button.
 */
using System;
using System.Windows.Forms;
using JetBrains.Util;

namespace JetBrains.CommonControls
{
  internal class MouseHoverTimer : IDisposable
  {
    private const int SPI_GETMOUSEHOVERTIME_WIN9X = 400;

    public MouseHoverTimer()
    {
      int interval = SystemInformation.MouseHoverTime;

      // A reported hover time of 0 falls back to 400 milliseconds.
      if (interval == 0)
        interval = SPI_GETMOUSEHOVERTIME_WIN9X;

      myTimer.Interval = interval;
      myTimer.Tick += OnTick;
    }

    public void Dispose()
    {
      if (myTimer != null)
      {
        Cancel();
        myTimer.Dispose();
        myTimer = null;
      }
    }

    public void Start(CheckButton button)
    {
      // Starting for a different button first cancels the pending one; passing a null button only
      // cancels.
      if (!ReferenceEquals(button, myButton))
        Cancel(myButton);

      myButton = button;
      if (myButton != null)
        myTimer.Enabled = true;
    }

    private void Cancel()
    {
      myTimer.Enabled = false;
      myButton = null;
    }

    public void Cancel(CheckButton button)
    {
      if (ReferenceEquals(button, myButton))
        Cancel();
    }

    private void OnTick(object sender, EventArgs e)
    {
      try
      {
        myTimer.Enabled = false;
        if (myButton != null && !myButton.IsDisposed)
          myButton.UpdateTooltip();
      }
      catch (Exception ex)
      {
        Logger.LogException(ex);
      }
    }
    private CheckButton myButton;
    private Timer myTimer = new Timer();
  }
}
