/*
 * Provides the current color theme and a signal for theme changes, creates theme colors as
 * properties that stay live for a given lifetime, and prepares WinForms windows (by handle) and
 * WPF elements for theming.
 */
using System;
using System.Windows;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Util.Interop;

namespace JetBrains.UI.Components.Theming
{
  public interface IColorThemeManager
  {
    ISimpleSignal ColorThemeChanged { get; }
    ColorTheme GetCurrentColorTheme();
    IProperty<EitherColor> CreateLiveColor([NotNull] Lifetime lifetime, [NotNull] ThemeColor themeColor);
    void PrepareWinForm(Lifetime handleLifetime, IntPtr handle);
    void PrepareFrameworkElement(FrameworkElement element);
  }
}
