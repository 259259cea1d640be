/*
 * Helpers around the HwndSource that hosts a WPF element. One maps the element's visual bounds to
 * screen pixels, falling back to a default instead of throwing; the other publishes the element's
 * current HwndSource as a property that stays current until a lifetime ends.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.UI.Avalon
{
  public static class HwndSourceEx
  {
#pragma warning disable 1591
    public static Rect GetElementBoundsInScreenPixels([NotNull] this UIElement uielement)
    {
      if (uielement == null)
        throw new ArgumentNullException("uielement");
      try
      {
        var hwndSource = PresentationSource.FromVisual(uielement) as HwndSource;
        // An element not shown in an HwndSource gives a zero-size Rect at the origin.
        if (hwndSource == null)
          return new Rect();

        var bounds = VisualTreeHelper.GetDescendantBounds(uielement);
        if (bounds.IsEmpty)
          bounds = new Rect();

        try
        {
          return uielement.RectToScreen(bounds);
        }
        catch (Exception ex)
        {
          Logger.LogException(ex);
          // If conversion fails, the local, unconverted bounds are returned.
          return bounds;
        }
      }
      catch (Exception ex)
      {
        // guarding against rare exceptions of uncertain origin thrown from WPF
        Logger.LogException(ex);
        return new Rect(0, 0, 16, 16);
      }
    }

    [NotNull]
    public static IProperty<HwndSource> GetHwndSourceLive([NotNull] Lifetime lifetime, [NotNull] UIElement element)
    {
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");
      if (element == null)
        throw new ArgumentNullException("element");

      var propHwndSource = new Property<HwndSource>(lifetime, "HwndSource");

      Action FUpdateSource = () =>
        propHwndSource.Value = PresentationSource.FromVisual(element) as HwndSource;

      SourceChangedEventHandler FSourceChangedHandler = (_, _1) =>
        FUpdateSource();

      // The handler is removed when the lifetime terminates.
      lifetime.AddBracket(
        () => PresentationSource.AddSourceChangedHandler(element, FSourceChangedHandler),
        () => PresentationSource.RemoveSourceChangedHandler(element, FSourceChangedHandler));

      // The handler reacts only to later source changes, so the current source is read once here.
      FUpdateSource();

      return propHwndSource;
    }
#pragma warning restore 1591
  }
}
