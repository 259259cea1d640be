/*
 * Wraps a WPF UIElement as a tooltip element, so the shared tooltip base can check that the
 * element is still displayed and map the hover point into its coordinates.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.UI.CrossFramework;
using JetBrains.UI.Tooltips;
using JetBrains.UI.Utils;
using JetBrains.Util;

namespace JetBrains.UI.Avalon.Tooltips
{
  public class AvalonTooltipElement
    :
      TooltipElement
  {
    [NotNull] public readonly UIElement UIElement;

    public AvalonTooltipElement([NotNull] Lifetime lifetime, [NotNull] UIElement element,
                                System.Drawing.Point ptScreen, [NotNull] ITooltipInfo tooltipInfo)
      :
        base(lifetime, ptScreen, tooltipInfo)
    {
      if (element == null) throw new ArgumentNullException("element");

      UIElement = element;
    }

    public override void AddExceptionData(Exception ex)
    {
      base.AddExceptionData(ex);
    }

    public override bool IsValid()
    {
      // Valid only while the element is rooted in an HwndSource; a detached element has no
      // presentation source and gives false.
      return PresentationSource.FromVisual(UIElement) as HwndSource != null;
    }

    public override Point ScreenToClient(System.Drawing.Point ptScreen)
    {
      // Screen pixels are first converted to 96-DPI units; if no point comes back, the default
      // (0,0) is returned.
      return UIElement.TryPointFromScreen(ptScreen.ToAvalonPoint96()).GetValueOrDefault();
    }    
  }
}
