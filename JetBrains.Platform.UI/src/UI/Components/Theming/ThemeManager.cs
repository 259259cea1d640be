/*
 * Builds the application's default color theme from the Windows Forms professional color table and
 * the system colors, then lets each registered filler adjust it. The theme is built lazily on
 * first request and kept until a Windows user preference change clears the cache and fires the
 * change signal. Live colors made by CreateLiveColor listen to that signal and re-read their color
 * from the rebuilt theme, so every consumer follows system theme switches without polling. The
 * constructor ties the system event subscription and the signal to the given lifetime, so both end
 * when it ends.
 */
using JetBrains.Application;
using JetBrains.UI.Extensions;
using System;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Collections.Generic;
using JetBrains.Threading;
using System.Windows;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Util;
using JetBrains.Util.Colors;
using SystemColors = System.Drawing.SystemColors;

namespace JetBrains.UI.Components.Theming
{
  /// <summary>
  /// Default SyneLio colors and their initialization. Implements IColorThemeManager for to producte instance of ColorTheme
  /// </summary>
  [ShellComponent]
  public class ThemeManager : IColorThemeManager
  {
    /// <summary>
    /// Null until first requested and again after each preference change, so GetCurrentColorTheme
    /// rebuilds on the next call.
    /// </summary>
    [CanBeNull] private ColorTheme myCachedColorTheme;

    /// <summary>
    /// Live view of the registered fillers: fillers added or removed during the lifetime are seen
    /// by the next CreateTheme.
    /// </summary>
    private readonly IEnumerable<IThemeColorFiller> myFillersList;
    private readonly ISimpleSignal myColorThemeChanged;

    /// <summary>
    /// The cache is cleared before firing so that handlers calling GetCurrentColorTheme get a
    /// freshly built theme, not the stale one.
    /// </summary>
    protected void FireColorThemeChanged()
    {
      myCachedColorTheme = null;
      myColorThemeChanged.Fire();
    }

    public ThemeManager(Lifetime lifetime, [CanBeNull] IThreading threading, [NotNull] IViewable<IThemeColorFiller> fillers)
    {
      // Reading the fillers live, instead of taking a snapshot, keeps theme rebuilds in step with
      // fillers registered after construction.
      myFillersList = fillers.ToLiveEnumerable(lifetime);

      myColorThemeChanged = new SimpleSignal(lifetime, "ThemeChanged");

      // A null threading service skips the dispatcher access check rather than failing.
      if (threading != null)
        threading.Dispatcher.AssertAccess();
      // Any user preference change, whatever its category, invalidates the theme, because the
      // system colors read by CreateTheme may have changed.
      var preferenceChanged = new UserPreferenceChangedEventHandler((sender, args) => FireColorThemeChanged());

      // The bracket subscribes now and unsubscribes when the lifetime ends, so the static
      // SystemEvents event keeps no reference to this manager afterward.
      lifetime.AddBracket(
        () => SystemEvents.UserPreferenceChanged += preferenceChanged,
        () => SystemEvents.UserPreferenceChanged -= preferenceChanged);     
    }

    /// <summary>
    /// Runs on every cache miss, so system and renderer colors are read afresh after each
    /// preference change.
    /// </summary>
    protected virtual ColorTheme CreateTheme()
    {
      var result = new ColorTheme();

      // A new color table is made on each build, so its colors follow the current system settings.
      var renderer = new ProfessionalColorTable();
      
      // Toolbar colors

      result.SetGDIColor(ThemeColor.ToolbarBackgroundGradientBegin, renderer.ToolStripGradientBegin);
      result.SetGDIColor(ThemeColor.ToolbarBackgroundGradientMiddle, renderer.ToolStripGradientMiddle);
      result.SetGDIColor(ThemeColor.ToolbarBackgroundGradientEnd, renderer.ToolStripGradientEnd);

      result.SetGDIColor(ThemeColor.ToolbarSeparatorDark, renderer.SeparatorDark);
      result.SetGDIColor(ThemeColor.ToolbarSeparatorLight, renderer.SeparatorLight);

      result.SetGDIColor(ThemeColor.ToolbarItemPressedBackgroundGradientBegin, renderer.ButtonPressedGradientBegin);
      result.SetGDIColor(ThemeColor.ToolbarItemPressedBackgroundGradientEnd, renderer.ButtonPressedGradientEnd);
      result.SetGDIColor(ThemeColor.ToolbarItemPressedBorder, renderer.ButtonPressedBorder);

      result.SetGDIColor(ThemeColor.ToolbarItemHoveredBackgroundGradientBegin, renderer.ButtonSelectedGradientBegin);
      result.SetGDIColor(ThemeColor.ToolbarItemHoveredBackgroundGradientEnd, renderer.ButtonSelectedGradientEnd);
      result.SetGDIColor(ThemeColor.ToolbarItemHoveredBorder, renderer.ButtonSelectedHighlightBorder);

      result.SetGDIColor(ThemeColor.ToolbarItemCheckedBackgroundGradientBegin, renderer.ButtonCheckedGradientBegin);
      result.SetGDIColor(ThemeColor.ToolbarItemCheckedBackgroundGradientEnd, renderer.ButtonCheckedGradientEnd);
      result.SetGDIColor(ThemeColor.ToolbarItemCheckedBorder, renderer.ButtonCheckedHighlightBorder);
      
      // Foregrounds come from system colors, while backgrounds, borders and gradients come from
      // the renderer table.
      result.SetGDIColor(ThemeColor.ToolbarForeground, SystemColors.ControlText);
      result.SetGDIColor(ThemeColor.ContextMenuForeground, SystemColors.ControlText);      
      result.SetGDIColor(ThemeColor.ContextMenuForegroundInactive, SystemColors.GrayText);
      result.SetGDIColor(ThemeColor.ContextMenuForegroundMouseOver, SystemColors.ControlText);
      result.SetGDIColor(ThemeColor.ToolbarItemPressedForeground, SystemColors.ControlText);
      result.SetGDIColor(ThemeColor.ToolbarItemHoveredForeground, SystemColors.ControlText);
      result.SetGDIColor(ThemeColor.ToolbarItemCheckedForeground, SystemColors.ControlText);

      result.SetGDIColor(ThemeColor.ToolbarComboBoxBackground, renderer.ToolStripDropDownBackground);
      result.SetGDIColor(ThemeColor.ToolbarComboBoxForeground, SystemColors.ControlText);
      result.SetGDIColor(ThemeColor.ToolbarComboBoxBorder, renderer.ToolStripBorder);

      result.SetGDIColor(ThemeColor.ToolbarComboBoxPopupBackground, renderer.ToolStripDropDownBackground);
      result.SetGDIColor(ThemeColor.ToolbarComboBoxPopupForeground, SystemColors.ControlText);
      result.SetGDIColor(ThemeColor.ToolbarComboBoxPopupBorder, renderer.ToolStripBorder);

      // The combo box's checked and hovered states reuse the toolbar button colors, so combos and
      // buttons match in those states.
      result.SetGDIColor(ThemeColor.ToolbarComboBoxCheckedBackground, renderer.ButtonCheckedGradientBegin);
      result.SetGDIColor(ThemeColor.ToolbarComboBoxCheckedForeground, SystemColors.ControlText);
      result.SetGDIColor(ThemeColor.ToolbarComboBoxCheckedBorder, renderer.ButtonCheckedHighlightBorder);

      result.SetGDIColor(ThemeColor.ToolbarComboBoxHoveredBackground, renderer.ToolStripDropDownBackground);
      result.SetGDIColor(ThemeColor.ToolbarComboBoxHoveredForeground, SystemColors.ControlText);
      result.SetGDIColor(ThemeColor.ToolbarComboBoxHoveredBorder, renderer.ButtonSelectedHighlightBorder);

      result.SetGDIColor(ThemeColor.ToolbarComboBoxItemSelectedForeground, SystemColors.ControlText);
      result.SetGDIColor(ThemeColor.ToolbarComboBoxItemSelectedBackground, renderer.ButtonSelectedGradientBegin);
      result.SetGDIColor(ThemeColor.ToolbarComboBoxItemSelectedBorder, renderer.ButtonSelectedBorder);
      
      // Tool tips
      result.SetGDIColor(ThemeColor.TooltipBackground, SystemColors.Info);
      result.SetGDIColor(ThemeColor.TooltipForeground, SystemColors.InfoText);
      result.SetGDIColor(ThemeColor.TooltipBorder, SystemColors.ActiveBorder);

      result.SetGDIColor(ThemeColor.StatusBarBackground, SystemColors.Control);
      result.SetGDIColor(ThemeColor.StatusBarForeground, SystemColors.ControlText);
      
      // Context menus
      result.SetGDIColor(ThemeColor.ContextMenuBorder, renderer.MenuBorder);
      // This assignment and the next ones repeat keys already set in the toolbar group; they run
      // later in the sequence.
      result.SetGDIColor(ThemeColor.ContextMenuForeground, SystemColors.MenuText);
      result.SetGDIColor(ThemeColor.ContextMenuForegroundInactive, SystemColors.GrayText);
      result.SetGDIColor(ThemeColor.ContextMenuForegroundMouseOver, SystemColors.MenuText);
      result.SetGDIColor(ThemeColor.ContextMenuBackgroundGradientBegin, renderer.MenuStripGradientBegin);
      result.SetGDIColor(ThemeColor.ContextMenuBackgroundGradientEnd, renderer.MenuStripGradientEnd);
      result.SetGDIColor(ThemeColor.ContextMenuSeparator, renderer.SeparatorDark);
      result.SetGDIColor(ThemeColor.ContextMenuItemMouseOverBorder, renderer.MenuItemBorder);
      result.SetGDIColor(ThemeColor.ContextMenuItemMouseOverBackgroundGradientBegin, renderer.MenuItemSelectedGradientBegin);
      // Both middle gradient stops share one color, a blend of the selected-item begin and end
      // colors with weight 0.5, turning the table's two-stop gradient into the four stops the
      // theme expects.
      var border = ColorManagement.Mix(renderer.MenuItemSelectedGradientBegin, renderer.MenuItemSelectedGradientEnd, 0.5);
      result.SetGDIColor(ThemeColor.ContextMenuItemMouseOverBackgroundGradientMiddle1, border);
      result.SetGDIColor(ThemeColor.ContextMenuItemMouseOverBackgroundGradientMiddle2, border);
      result.SetGDIColor(ThemeColor.ContextMenuItemMouseOverBackgroundGradientEnd, renderer.MenuItemSelectedGradientEnd);
      result.SetGDIColor(ThemeColor.ContextMenuItemPressedBorder, renderer.MenuItemBorder);
      result.SetGDIColor(ThemeColor.ContextMenuItemPressedBackgroundGradientBegin, renderer.MenuItemPressedGradientBegin);
      result.SetGDIColor(ThemeColor.ContextMenuItemPressedBackgroundGradientMiddle, renderer.MenuItemPressedGradientMiddle);
      result.SetGDIColor(ThemeColor.ContextMenuItemPressedBackgroundGradientEnd, renderer.MenuItemPressedGradientEnd);
      result.SetGDIColor(ThemeColor.ContextMenuIconBackgroundGradientBegin, renderer.ImageMarginGradientBegin);
      result.SetGDIColor(ThemeColor.ContextMenuIconBackgroundGradientMiddle, renderer.ImageMarginGradientMiddle);
      result.SetGDIColor(ThemeColor.ContextMenuIconBackgroundGradientEnd, renderer.ImageMarginGradientEnd);

      // Tool window
      result.SetGDIColor(ThemeColor.ToolWindowBackground, SystemColors.Window);
      result.SetGDIColor(ThemeColor.ToolWindowForeground, SystemColors.WindowText);

      result.SetGDIColor(ThemeColor.ToolWindowTreeBackground, SystemColors.Window);
      result.SetGDIColor(ThemeColor.ToolWindowTreeForeground, SystemColors.WindowText);
      result.SetGDIColor(ThemeColor.ToolWindowSelectedActiveTreeItemBackground, SystemColors.Highlight);
      result.SetGDIColor(ThemeColor.ToolWindowSelectedActiveTreeItemBorder, SystemColors.Highlight);
      result.SetGDIColor(ThemeColor.ToolWindowSelectedActiveTreeItemForeground, SystemColors.HighlightText);
      result.SetGDIColor(ThemeColor.ToolWindowSelectedInactiveTreeItemBackground, SystemColors.Control);
      result.SetGDIColor(ThemeColor.ToolWindowSelectedInactiveTreeItemBorder, SystemColors.Control);
      result.SetGDIColor(ThemeColor.ToolWindowSelectedInactiveTreeItemForeground, SystemColors.ControlText);

      // Tab strip
      result.SetGDIColor(ThemeColor.TabStripBackground, renderer.MenuStripGradientBegin);
      result.SetGDIColor(ThemeColor.TabStripDisabledBackground, renderer.MenuStripGradientBegin);
      result.SetGDIColor(ThemeColor.TabStripDisabledForeground, SystemColors.ControlText);
      result.SetGDIColor(ThemeColor.TabStripDisabledBorder, renderer.MenuBorder);
      result.SetGDIColor(ThemeColor.TabStripMouseOverBackground, renderer.MenuStripGradientBegin);
      result.SetGDIColor(ThemeColor.TabStripMouseOverForeground, SystemColors.ControlText);
      result.SetGDIColor(ThemeColor.TabStripMouseOverBorder, renderer.MenuBorder);
      result.SetGDIColor(ThemeColor.TabStripItemBackground, renderer.MenuStripGradientBegin);
      result.SetGDIColor(ThemeColor.TabStripItemForeground, SystemColors.ControlText);
      result.SetGDIColor(ThemeColor.TabStripItemBorder, renderer.MenuBorder);
      result.SetGDIColor(ThemeColor.TabStripItemActiveBackground, renderer.ToolStripGradientBegin);
      result.SetGDIColor(ThemeColor.TabStripItemActiveForeground, SystemColors.ControlText);
      result.SetGDIColor(ThemeColor.TabStripItemActiveBorder, renderer.MenuBorder);

      // Solution-wide errors indicator
      result.SetGDIColor(ThemeColor.SolutionWideAnalysisErrorsIndicatorBackground, SystemColors.Control);      
      result.SetGDIColor(ThemeColor.SolutionWideAnalysisErrorsIndicatorForeground, SystemColors.ControlText);
      result.SetGDIColor(ThemeColor.SolutionWideAnalysisErrorsIndicatorSeparator, SystemColors.ControlDark);
      

      // Session status
      result.SetGDIColor(ThemeColor.UnitTestSessionStatusStripBackground, SystemColors.Control);
      result.SetGDIColor(ThemeColor.UnitTestSessionStatusStripForeground, SystemColors.ControlText);

      // Fillers run after every default is set, so a filler can overwrite any of the values above;
      // with no fillers the defaults stand as they are.
      foreach (var generator in myFillersList)
        generator.FillColorTheme(result);

      return result;
    }

    #region IColorThemeManager Members

    public ISimpleSignal ColorThemeChanged
    {
      get { return myColorThemeChanged; }
    }

    /// <summary>
    /// The null-coalescing assignment builds the theme on the first call and after each
    /// invalidation; other calls return the same cached instance.
    /// </summary>
    public virtual ColorTheme GetCurrentColorTheme()
    {
      return myCachedColorTheme ?? (myCachedColorTheme = CreateTheme());
    }

    /// <summary>
    /// The property starts with the current color and is updated in place, so bindings to it follow
    /// theme changes for as long as the given lifetime lasts.
    /// </summary>
    public IProperty<EitherColor> CreateLiveColor(Lifetime lifetime, ThemeColor themeColor)
    {
      var result = new Property<EitherColor>(lifetime, "LiveColor_" + themeColor, new EitherColor(GetCurrentARGBColor(themeColor)));

      // The handler is tied to the caller's lifetime, so the subscription ends together with the
      // property.
      ColorThemeChanged.Advise(lifetime, () =>
      {
        // Reading through GetCurrentColorTheme rebuilds the theme when the cache was just cleared.
        var r = GetCurrentARGBColor(themeColor);
        // Assignment happens only when Equals reports a difference, so a preference change that
        // leaves this color as it is does not touch the property.
        if (!result.Value.ARGB.Equals(r))
          result.Value = new EitherColor(r);
      });

      return result;
    }

    /// <summary>
    /// Empty hook for subclasses to adjust a native window handle for the theme; the lifetime
    /// covers the handle.
    /// </summary>
    public virtual void PrepareWinForm(Lifetime handleLifetime, IntPtr handle)
    {
    }

    /// <summary>
    /// Empty hook for subclasses to theme a WPF element.
    /// </summary>
    public virtual void PrepareFrameworkElement(FrameworkElement element)
    {
    }

    #endregion

    /// <summary>
    /// Goes through the cache, so it rebuilds the theme when it has been invalidated.
    /// </summary>
    private byte[] GetCurrentARGBColor(ThemeColor themeColor)
    {
      return GetCurrentColorTheme().GetARGBColor(themeColor);
    }
  }
}
