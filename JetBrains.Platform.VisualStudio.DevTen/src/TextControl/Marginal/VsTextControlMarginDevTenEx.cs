/*
 * Finds the product's margin of a WPF text view for a given dock side, by looking up the margin
 * stored in the view's property bag under a per-side name.
 */
using System;
using System.Windows.Controls;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;

namespace JetBrains.VsIntegration.DevTen.TextControl.Marginal
{
  public static class VsTextControlMarginDevTenEx
  {
    [NotNull]
    public static VsTextControlMarginDevTen GetMargin([NotNull] this IWpfTextView view, Dock dock)
    {
      if (view == null)
        throw new ArgumentNullException("view");

      // Each of the four Dock values maps to its own property name. Any other value throws.
      string namefull; switch (dock)
      {
        case Dock.Left:
          namefull = "SyneLio AddinMarginLeft";
          break;
        case Dock.Top:
          namefull = "SyneLio AddinMarginTop";
          break;
        case Dock.Right:
          namefull = "SyneLio AddinMarginRight";
          break;
        case Dock.Bottom:
          namefull = "SyneLio AddinMarginBottom";
          break;
        default:
          throw new ArgumentOutOfRangeException("dock", dock, "Go dock yourself!");
      }

      VsTextControlMarginDevTen margin;
      // The margin must already have been stored in the view's properties under that name. If it
      // is missing, the method throws instead of returning null.
      if (!view.Properties.TryGetProperty(new PropertyId<VsTextControlMarginDevTen>(namefull), out margin))
        throw new InvalidOperationException("No such margin in the view.");

      return margin;
    }
  }
}
