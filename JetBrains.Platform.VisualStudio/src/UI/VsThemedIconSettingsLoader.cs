/*
 * Supplies the base themed-icon settings loader with an icon theme choice that depends on whether
 * the Visual Studio color theme is dark. The constructor builds that choice as a property derived
 * from the theme manager's dark-theme flag, bound to the given lifetime. For the running Visual
 * Studio version, each flag value maps to one default generic icon theme.
 */
using System;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application.Settings;
using JetBrains.DataFlow;
using JetBrains.UI.Components.Theming;
using JetBrains.UI.Icons;
using JetBrains.UI.Icons.Settings;
using JetBrains.VsIntegration.Application;
using JetBrains.VsIntegration.Install;

namespace JetBrains.VsIntegration.UI
{
  public class VsThemedIconSettingsLoader : ThemedIconSettingsLoader
  {
    public VsThemedIconSettingsLoader(Lifetime lifetime, ISettingsStore store, IVsEnvironmentInformation vsEnvironment, IColorThemeManager thememan)
      : base(lifetime, store, CreateAutoSelection(lifetime, vsEnvironment, thememan))
    {
    }

    [NotNull]
    static IProperty<IconThemeAspect[]> CreateAutoSelection([NotNull] Lifetime lifetime, [NotNull] IVsEnvironmentInformation vsEnvironment, [NotNull] IColorThemeManager thememan)
    {
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");
      if (vsEnvironment == null)
        throw new ArgumentNullException("vsEnvironment");
      if (thememan == null)
        throw new ArgumentNullException("thememan");
      // The selector always yields a one-element array, so only a single icon theme aspect is ever
      // auto-selected.
      Func<bool, IconThemeAspect[]> selector = isDark => new[] {Install.VsPackageAssembly.VsPackageAssemblyConstants.GetDefaultGenericIconThemeForVs(vsEnvironment.VsVersion2, isDark)};
      IProperty<bool> isDarkTheme = thememan.IsDarkTheme(lifetime);
      return isDarkTheme.Select(lifetime, "IsDarkThemeToAutoSelectedIconTheme", selector);
    }
  }
}
