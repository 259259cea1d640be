using System;
using System.Windows;
using JetBrains.UI.Components.Theming;
using JetBrains.DataFlow;
using JetBrains.Annotations;
using JetBrains.UI.CommonControls.Fonts;
using JetBrains.UI.Icons;
using JetBrains.UI.RichText;

namespace JetBrains.UI.Theming
{
  /// <summary>
  /// Aggregates IThemedIconManager, IScreenResolution and IFontsManager, so one dependency covers
  /// icons, screen resolution and fonts as well as colours.
  /// </summary>
  public interface ITheming : IThemedIconManager, IScreenResolution, IFontsManager
  {
    ISimpleSignal ColorThemeChanged { get; }

    ColorTheme GetCurrentColorTheme();

    /// <summary>
    /// Creates a live property that can be wired both to XAML and used in non-XAML scenarios
    /// </summary>
    IProperty<EitherColor> CreateLiveColor([NotNull] Lifetime lifetime, [NotNull] ThemeColor themeColor);

    IStatusBarColorsManager StatusBarColors { get; }

    void PopulateResourceDictionary([NotNull] Lifetime lifetime, [NotNull] ResourceDictionary dictionary);
    /// <summary>
    /// Takes a raw Win32 handle plus a lifetime for that handle; WPF elements are prepared without
    /// one.
    /// </summary>
    void PrepareWinForm(Lifetime handleLifetime, IntPtr handle);
    void PrepareFrameworkElement(FrameworkElement element);
  }
}
