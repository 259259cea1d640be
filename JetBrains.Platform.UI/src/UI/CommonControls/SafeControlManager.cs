using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.UI.CommonControls
{
  /// <summary>
  /// Keeps account of the safe controls (SafeUserControl, SafeTableLayoutPanel and the like): each
  /// registers on construction and reports its disposal. A control that reaches its finalizer
  /// without having been disposed was leaked, and is logged.
  /// </summary>
  internal static class SafeControlManager
  {
    private static readonly ConditionalWeakTable<Control, object> ourLiveControls = new ConditionalWeakTable<Control, object>();

    private static int ourLiveCount;

    public static void Register([NotNull] Control control)
    {
      if (control == null) throw new ArgumentNullException("control");

      ourLiveControls.Add(control, null);
      Interlocked.Increment(ref ourLiveCount);
    }

    /// <summary>
    /// Called after the base disposal with its flag: true from Dispose (counted once however often
    /// it is called), false from the finalizer of a control nobody disposed.
    /// </summary>
    public static void ControlDisposed([NotNull] Control control, bool disposing)
    {
      if (control == null) throw new ArgumentNullException("control");

      if (disposing)
      {
        if (ourLiveControls.Remove(control))
          Interlocked.Decrement(ref ourLiveCount);
        return;
      }

      // The finalizer runs only for controls whose Dispose was never called (Dispose suppresses it).
      int live = Interlocked.Decrement(ref ourLiveCount);
      Logger.LogMessage(LoggingLevel.WARN, "The control {0} was not disposed before it was collected ({1} safe controls still alive).",
        control.GetType().FullName, live);
    }
  }
}
