/*
 * Joins icon theming, color theming, fonts, status bar colors and screen resolution into one shell
 * component that implements all four interfaces. It builds its own themed icon manager and
 * forwards each member to the icon manager, the color theme manager, the fonts manager or the
 * status bar colors manager it was given. Most members are explicit interface implementations, so
 * callers reach them only through those interface types. PopulateResourceDictionary links icons
 * and colors into a WPF resource dictionary and keeps the colors current while its lifetime lasts.
 */
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.UI.CommonControls.Fonts;
using JetBrains.UI.Icons;
using JetBrains.UI.Icons.Settings;
using JetBrains.UI.Theming;
using JetBrains.Util;
using JetBrains.Util.Interop;
using JetBrains.Threading;
using System;
using System.Windows;
using System.Runtime.InteropServices;
using JetBrains.UI.Components.Fonts;

namespace JetBrains.UI.Components.Theming
{
  /// <summary>
  /// Explicit implementations keep the members of the four interfaces apart; they are reached only
  /// through interface-typed references.
  /// </summary>
  [ShellComponent]
  public class ThemingAggregator : ITheming, IThemedIconManager, IScreenResolution, IFontsManager
  {
    private readonly IThemedIconManager myThemedIconManager;
    private readonly IColorThemeManager myColorThemeManager;
    private readonly FontsManager myFontsManager;
    private readonly IStatusBarColorsManager myStatusBarColorsManager;

    /// <summary>
    /// Every argument except the theme oracles is checked for null; the oracles may be absent and
    /// are passed on to the icon manager as they are.
    /// </summary>
    public ThemingAggregator(
        [NotNull] Lifetime lifetime,
        [NotNull] IThreading threading,
        [NotNull] ThemedIconManager.IconIdOwnersMap iconowners,
        [NotNull] ILogger logger,
        [Optional][CanBeNull] IViewable<IThemedIconThemeOracle> themeoracles,
        [NotNull] IStatusBarColorsManager statusBarColorsManager,
        [NotNull] IColorThemeManager colorThemeManager,
        [NotNull] FontsManager fontsman)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (threading == null) throw new ArgumentNullException("threading");
      if (iconowners == null) throw new ArgumentNullException("iconowners");
      if (logger == null) throw new ArgumentNullException("logger");
      if (statusBarColorsManager == null) throw new ArgumentNullException("statusBarColorsManager");
      if (colorThemeManager == null) throw new ArgumentNullException("colorThemeManager");
      if (fontsman == null) throw new ArgumentNullException("fontsman");

      // The icon manager is made here from the given parts, not injected, so this aggregator owns
      // it.
      myThemedIconManager = new ThemedIconManager(lifetime, threading, iconowners, logger, themeoracles);
      myStatusBarColorsManager = statusBarColorsManager;
      myColorThemeManager = colorThemeManager;
      myFontsManager = fontsman;
    }

    #region IColorThemeManager Members

    IProperty<EitherColor> ITheming.CreateLiveColor(Lifetime lifetime, ThemeColor themeColor)
    {
      return myColorThemeManager.CreateLiveColor(lifetime, themeColor);
    }

    ColorTheme ITheming.GetCurrentColorTheme()
    {
      return myColorThemeManager.GetCurrentColorTheme();
    }

    #endregion

    #region IThemedIconManager Members

    IThemedIconManagerRawApi IThemedIconManager.GetRawApi()
    {
      return myThemedIconManager.GetRawApi();
    }

    /// <summary>
    /// Fills the dictionary once and refreshes its colors on every theme change until the lifetime
    /// ends.
    /// </summary>
    void ITheming.PopulateResourceDictionary([NotNull] Lifetime lifetime, [NotNull] ResourceDictionary dictionary)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (dictionary == null) throw new ArgumentNullException("dictionary");

      // The icon manager is stored once under its key; theme changes do not replace it.
      dictionary[ThemedIconManagerResourceKey.Key] = myThemedIconManager;

      // The theme is fetched inside the action, so each run reads the theme current at that
      // moment, rebuilt after the cache was cleared.
      Action updateColors = () => myColorThemeManager.GetCurrentColorTheme().PopulateResourceDictionary(dictionary);
      // Subscribing before the first fill means no change is missed between the fill and the
      // subscription.
      myColorThemeManager.ColorThemeChanged.Advise(lifetime, updateColors);
      // The first call fills the colors right away instead of waiting for a change.
      updateColors();
    }

    /// <summary>
    /// Public, not explicit, so it can also be called on the aggregator type directly.
    /// </summary>
    public void PrepareWinForm(Lifetime handleLifetime, IntPtr handle)
    {
      myColorThemeManager.PrepareWinForm(handleLifetime, handle);
    }
    
    public void PrepareFrameworkElement(FrameworkElement element)
    {
      myColorThemeManager.PrepareFrameworkElement(element);
    }
    #endregion 


    ISimpleSignal ITheming.ColorThemeChanged
    {
      get { return myColorThemeManager.ColorThemeChanged; }
    }

    IProperty<IconTheme> IThemedIconManager.CurrentIconTheme
    {
      get { return myThemedIconManager.CurrentIconTheme; }
    }

    IProperty<EitherFont> IFontsManager.DefaultCodeFont
    {
      get { return myFontsManager.DefaultCodeFont; }
    }

    IProperty<EitherFont> IFontsManager.DialogFont
    {
      get { return myFontsManager.DialogFont; }
    }

    ThemedIconManagerIcons IThemedIconManager.Icons
    {
      get { return myThemedIconManager.Icons; }
    }


    IProperty<EitherFont> IFontsManager.MenuFont
    {
      get { return myFontsManager.MenuFont; }
    }

    /// <summary>
    /// Read on each access and not cached, so it always reports the current screen DPI.
    /// </summary>
    DpiResolution IScreenResolution.ScreenResolution
    {
      get
      {
        return DpiResolution.CurrentScreenDpi;
      }

    }

    /// <summary>
    /// Passed through as injected; the aggregator adds no behavior of its own.
    /// </summary>
    IStatusBarColorsManager ITheming.StatusBarColors
    {
      get { return myStatusBarColorsManager; }
    }


    IProperty<EitherFont> IFontsManager.TipFont
    {
      get { return myFontsManager.TipFont; }
    }
  }
}
