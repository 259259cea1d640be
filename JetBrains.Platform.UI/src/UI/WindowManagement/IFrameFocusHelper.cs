using System;
using JetBrains.Annotations;

namespace JetBrains.UI.WindowManagement
{
  /// <summary>
  /// Per InstantHandle, the nested action runs during the call and is not stored.
  /// </summary>
  public interface IFrameFocusHelper
  {
    // HACK. If the guest does SetFocus() operation on a window, this window gets activated (if belongs to a valid window frame).
    // This sometimes breaks workflow and here we introduce a method to do some stuff without any changes in active frame.
    void KeepCurrentFrame([InstantHandle, NotNull] Action nested);
  }
}
