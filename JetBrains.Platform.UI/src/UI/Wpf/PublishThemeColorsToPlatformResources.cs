/*
 * Shell component that fills a private resource dictionary with the current colour theme's entries
 * and merges it into the platform resources, then keeps those entries in step with theme changes.
 */
using System;
using System.Windows;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.UI.Components.Theming;
using JetBrains.Util;

namespace JetBrains.UI.Wpf
{
  [ShellComponent]
  public class PublishThemeColorsToPlatformResources
  {
    public PublishThemeColorsToPlatformResources(
      [NotNull] Lifetime lifetime,
      [NotNull] IColorThemeManager themeManager,
      [NotNull] IPlatformResourceDictionary platformResourceDictionary)
    {
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");

      if (themeManager == null)
        throw new ArgumentNullException("themeManager");

      if (platformResourceDictionary == null)
        throw new ArgumentNullException("platformResourceDictionary");

      var colorResourceDictionary = new ResourceDictionary();
      // The dictionary is populated before it is merged, so it already holds colours when it
      // becomes reachable through the platform resources.
      themeManager.GetCurrentColorTheme().PopulateResourceDictionary(colorResourceDictionary);
      platformResourceDictionary.PlatformResources.MergedDictionaries.Add(lifetime, colorResourceDictionary);
      // On each theme change the same dictionary instance is repopulated in place, so it needs no
      // re-merging; the subscription is given the same lifetime as the merge.
      themeManager.ColorThemeChanged.Advise(lifetime, () =>
      {
        themeManager.GetCurrentColorTheme().PopulateResourceDictionary(colorResourceDictionary);
      });
    }
  }
}
