using System;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using JetBrains.Annotations;

namespace JetBrains.UI.Avalon.Controls.ColorPickerDialog
{
  /// <summary>
  /// Follows the mouse over the whole screen for the colour picker's eyedropper. Once started it reports each move,
  /// and ends on a left click (picked) or on a right click or Escape (canceled). The mouse is polled, so no window
  /// needs the capture.
  /// </summary>
  public class MouseTracker
  {
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(30);

    private readonly Action myOnStart;
    private readonly Action myOnMove;
    private readonly Action<bool> myOnEnd;

    private DispatcherTimer myTimer;
    private System.Drawing.Point myLastPosition;

    /// <param name="onStart">Called when tracking starts.</param>
    /// <param name="onMove">Called when tracking starts and after each move of the mouse.</param>
    /// <param name="onEnd">Called once when tracking ends, with true if it was canceled.</param>
    public MouseTracker([NotNull] Action onStart, [NotNull] Action onMove, [NotNull] Action<bool> onEnd)
    {
      if (onStart == null) throw new ArgumentNullException("onStart");
      if (onMove == null) throw new ArgumentNullException("onMove");
      if (onEnd == null) throw new ArgumentNullException("onEnd");

      myOnStart = onStart;
      myOnMove = onMove;
      myOnEnd = onEnd;
    }

    public void StartTracking()
    {
      if (myTimer != null)
        return;

      myOnStart();
      myLastPosition = System.Windows.Forms.Control.MousePosition;
      myOnMove();

      myTimer = new DispatcherTimer(PollInterval, DispatcherPriority.Input, (sender, args) => Poll(), Dispatcher.CurrentDispatcher);
      myTimer.Start();
    }

    private void Poll()
    {
      // The click that starts the tracking is over by the first poll: buttons act on their release.
      System.Windows.Forms.MouseButtons buttons = System.Windows.Forms.Control.MouseButtons;
      if ((buttons & System.Windows.Forms.MouseButtons.Left) != 0)
      {
        StopTracking(false);
        return;
      }
      if ((buttons & System.Windows.Forms.MouseButtons.Right) != 0 || Keyboard.IsKeyDown(Key.Escape))
      {
        StopTracking(true);
        return;
      }

      System.Drawing.Point position = System.Windows.Forms.Control.MousePosition;
      if (position == myLastPosition)
        return;
      myLastPosition = position;
      myOnMove();
    }

    private void StopTracking(bool canceled)
    {
      myTimer.Stop();
      myTimer = null;
      myOnEnd(canceled);
    }

    /// <summary>
    /// The screen pixels around the mouse pointer, <paramref name="radius"/> on each side, as an array indexed by
    /// [column, row]: radius 8 gives 17 by 17, with the pixel under the pointer at [8, 8].
    /// </summary>
    [NotNull]
    public static Color[,] GetPixelColor(int radius)
    {
      if (radius < 0)
        throw new ArgumentOutOfRangeException("radius");

      int size = 2 * radius + 1;
      System.Drawing.Point position = System.Windows.Forms.Control.MousePosition;
      var pixels = new Color[size, size];

      using (var bitmap = new System.Drawing.Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
      {
        using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bitmap))
          g.CopyFromScreen(position.X - radius, position.Y - radius, 0, 0, new System.Drawing.Size(size, size));

        for (int x = 0; x < size; x++)
          for (int y = 0; y < size; y++)
          {
            System.Drawing.Color pixel = bitmap.GetPixel(x, y);
            pixels[x, y] = Color.FromArgb(pixel.A, pixel.R, pixel.G, pixel.B);
          }
      }

      return pixels;
    }
  }
}
