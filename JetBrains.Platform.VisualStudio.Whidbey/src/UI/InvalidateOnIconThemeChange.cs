/*
 * Repaints the windows of the UI thread after the icon theme changes. The constructor subscribes
 * to the theme's change signal for the given lifetime. Each change queues a job to run 0.7 seconds
 * later, which invalidates every top-level window of the thread running the job and then each of
 * its child windows, logging errors per window.
 */
using System;
using System.Windows.Forms;
using JetBrains.Application;
using static JetBrains.Application.Env.RunsProducts;
using JetBrains.UI.PopupMenu;
using JetBrains.UI.PopupWindowManager;
using JetBrains.Annotations;
using JetBrains.Threading;
using JetBrains.UI.Application;
using JetBrains.UI.StatusBar;
using JetBrains.DataFlow;
using JetBrains.Interop.WinApi;
using JetBrains.UI.Icons;
using JetBrains.Util;
using TimeSpan=System.TimeSpan;

namespace JetBrains.VsIntegration.Whidbey.UI
{
  [ShellComponent]
  public class InvalidateOnIconThemeChange
  {
    public unsafe InvalidateOnIconThemeChange(
      [NotNull] Lifetime lifetime,
      [NotNull] IThemedIconManager themedIconManager,
      [NotNull] IThreading threading)
    {
      // All three arguments are checked before subscribing, so a null argument throws and nothing
      // is advised.
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");
      if (themedIconManager == null)
        throw new ArgumentNullException("themedIconManager");
      if (threading == null)
        throw new ArgumentNullException("threading");

      // Both the subscription and the queued job are bound to the lifetime. Each theme change
      // queues its own delayed job.
      themedIconManager.CurrentIconTheme.Change.Advise_NoAcknowledgement(
        lifetime,
        () => threading.QueueAt(lifetime, "InvalidateHwndsOnThemeChange", TimeSpan.FromSeconds(0.7), () =>
          {
            // Only this thread's top-level windows and their child windows are invalidated, with
            // the background erased.
            foreach (IntPtr threadWindow in User32Dll.Helpers.GetThreadTopLevelWindowHandles(Kernel32Dll.GetCurrentThreadId()))
            {
              // If the top-level window or the enumeration of its children fails, that window's
              // remaining children are skipped, but the next top-level window is still processed.
              try
              {
                // A null rectangle invalidates the window's whole client area.
                User32Dll.InvalidateRect((void*) threadWindow, (RECT*) null, true.ToInt());

                foreach (var child in User32Dll.Helpers.GetChildWindowHandles(threadWindow))
                {
                  // A failure on one window is logged and the loop moves on, so the remaining
                  // windows still repaint.
                  try
                  {
                    User32Dll.InvalidateRect((void*) child, (RECT*) null, true.ToInt());
                  }
                  catch (Exception ex)
                  {
                    Logger.LogException(ex);
                  }
                }
              }
              catch (Exception ex)
              {
                Logger.LogException(ex);
              }
            }
          }));
    }
  }
}
