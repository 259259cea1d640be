using System;
using System.Windows;
using System.Windows.Interop;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.UI.Application;
using JetBrains.UI.Avalon;
namespace JetBrains.UI.PopupWindowManager
{
  /// <summary>
  /// The rectangle follows a WPF element's bounds in screen pixels.
  /// </summary>
  public class AvalonAnchoringRect : AnchoringRect
  {
    [NotNull]
    public readonly UIElement Element;

    public unsafe AvalonAnchoringRect([NotNull] Lifetime lifetime, [NotNull] UIElement element, [NotNull] WindowsMessageHookManager hookman)
      : base(lifetime)
    {
      if (element == null)
        throw new ArgumentNullException("element");
      if (hookman == null)
        throw new ArgumentNullException("hookman");

      Element = element;

      // Bounds are recomputed on layout updates and whenever the hosting window's rectangle
      // changes.
      Action FUpdateAnchor = () => { Rectangle.Value = element.GetElementBoundsInScreenPixels(); };
      EventHandler FLayoutUpdated = (s, e) => FUpdateAnchor();

      // The handler is detached when the lifetime ends, so the element stops calling back
      // afterwards.
      myLifetime.AddBracket(
        () =>
          {
        // Unfortunatelly LayoutUpdated is objectively fired in the most bizzare manner. It is definitively not a call in dispatcher's queue that follows the moment
        // the actual layout is finished. Experience shows that it is much sooner than that. For some reason WndProc already contains a new window location (that was
        // introduced as the result of layout). But the event is not yet fired. Which fires well within the 100ms after WM that I know the location has changed.
        // thus, I do use manual hooking for WindowPosChanged message. I do hope fiddling with the options of the form popups will be of some use.
              element.LayoutUpdated += FLayoutUpdated;
          },
        () =>
        {
          element.LayoutUpdated -= FLayoutUpdated;
        });

      // forward to popup anchor

      HwndSourceEx.GetHwndSourceLive(lifetime, element).ForEachValue_NotNull(lifetime, (lhwnds, hwnds) =>
        new WindowAnchoringRect(lhwnds, (void*) hwnds.Handle, hookman).Rectangle.Change.Advise(lhwnds, FUpdateAnchor));

      // Sets the first value at once, so Rectangle holds the bounds before any layout or window
      // move.
      FUpdateAnchor();
    }
  }
}
