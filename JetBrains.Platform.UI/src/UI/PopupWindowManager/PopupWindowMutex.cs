using System.Collections.Generic;
using System.Linq;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.UI.PopupWindowManager
{
  /// <summary>
  /// Default <see cref="PopupWindowManager"/> mutex, which hides the existing similar window when new window is added.
  /// </summary>
  /// <remarks>
  /// Inherit from this class and override <see cref="WindowAdded"/> and <see cref="WindowRemoved"/>
  /// to change plug-in's mutex behavior.
  /// </remarks>
  public class PopupWindowMutex
  {
    /// <summary>
    /// Called when a new window is added into the specified mutex group.
    /// </summary>
    /// <param name="window">The added window.</param>
    /// <param name="arSameMutexWindows">Other windows in the same mutex group.</param>
    /// <param name="arAllWindows">All windows in the manager (for internal use only).</param>
    public virtual void WindowAdded(IPopupWindow window, IEnumerable<IPopupWindow> arSameMutexWindows, ICollectionEvents<IPopupWindow> arAllWindows)
    {
      // The sequence is copied with ToList first because hiding a window may remove it from the
      // group being enumerated. The new window is skipped, so only the other members of the group
      // get hidden.
      arSameMutexWindows.ToList().Where(other => other != window).ForEach(other => other.HideWindow());
    }

    /// <summary>
    /// Called when the specified window is removed from the mutex group.
    /// </summary>
    /// <param name="window">The removed window.</param>
    /// <param name="arSameMutexWindows">Other windows in the same mutex group.</param>
    /// <param name="arAllWindows">All windows in the manager (for internal use only).</param>
    public virtual void WindowRemoved(IPopupWindow window, IEnumerable<IPopupWindow> arSameMutexWindows, ICollectionEvents<IPopupWindow> arAllWindows)
    {
      // Do nothing by default;
    }
  }
}
