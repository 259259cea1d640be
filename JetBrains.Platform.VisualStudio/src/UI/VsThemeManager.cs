/*
 * Builds the color theme used by the Visual Studio integration from three layers: the base
 * ThemeManager theme, a static table of defaults derived from Windows system colors, and colors
 * queried from the Visual Studio shell through IVsUIShell2. CreateTheme writes the defaults first.
 * It then walks an ordered list that maps each ThemeColor to a Visual Studio color id, and
 * overwrites an entry only when the shell query for that id succeeds. Because the list is
 * processed in order and may repeat a key, a later successful mapping replaces an earlier one. The
 * status bar background is tied to the foreground: it keeps its default unless the shell also
 * supplied the status bar foreground.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.Interop.WinApi;
using JetBrains.UI.Components.Theming;
using JetBrains.UI.Interop;
using JetBrains.UI.PopupMenu.Impl;
using JetBrains.Util;
using JetBrains.Util.Colors;
using Microsoft.VisualStudio.Shell.Interop;

namespace JetBrains.VsIntegration.UI {
  /// <summary>
  /// Registered as a shell component. It holds two static tables shared by every instance, both
  /// built once when the type is initialized. myFallback is filled through a dictionary collection
  /// initializer, whose Add throws on a repeated key, so each ThemeColor may appear there only
  /// once. myMapKnownColorsToTheme is a list, so a key may appear several times and order matters.
  /// Entries with a null Visual Studio id mark keys that keep their myFallback value. In myFallback
  /// the middle toolbar gradient stop mixes the begin and end expressions with weight 0.5.
  /// </summary>
  [ShellComponent]
  public class VsThemeManager : ThemeManager {
    /// <summary>
    /// Default colors, set before the Visual Studio theme colors are applied.
    /// If VS theme color is not set, these colors are used.
    /// </summary>
    private static readonly Dictionary<ThemeColor, Color> myFallback = new Dictionary<ThemeColor, Color>() {
      {ThemeColor.ToolbarSeparatorDark, SystemColors.ControlDark},
      {ThemeColor.ToolbarSeparatorLight, SystemColors.ControlLightLight},
      {ThemeColor.ToolbarItemHoveredBackgroundGradientBegin, ColorManagement.Mix(SystemColors.Window, SystemColors.Highlight, JetPopupMenuView.ColorSet.WindowToSelectionBody)},
      {ThemeColor.ToolbarItemHoveredBackgroundGradientEnd, ColorManagement.Mix(SystemColors.Window, SystemColors.Highlight, JetPopupMenuView.ColorSet.WindowToSelectionBody)},
      {ThemeColor.ToolbarItemPressedBorder, SystemColors.Highlight},
      {ThemeColor.ToolbarBackgroundGradientBegin, ColorManagement.Mix(SystemColors.Window, SystemColors.Control, JetPopupMenuView.ColorSet.WindowToMenuBack)},
      {ThemeColor.ToolbarBackgroundGradientMiddle, ColorManagement.Mix(ColorManagement.Mix(SystemColors.Window, SystemColors.Control, JetPopupMenuView.ColorSet.WindowToMenuBack), ColorManagement.Mix(SystemColors.Window, SystemColors.Control, JetPopupMenuView.ColorSet.WindowToGradientHigh), 0.5)},
      {ThemeColor.ToolbarBackgroundGradientEnd, ColorManagement.Mix(SystemColors.Window, SystemColors.Control, JetPopupMenuView.ColorSet.WindowToGradientHigh)},
      {ThemeColor.ToolbarItemPressedBackgroundGradientBegin, ColorManagement.Mix(ColorManagement.Mix(SystemColors.Window, SystemColors.Highlight, JetPopupMenuView.ColorSet.WindowToSelectionBody), SystemColors.Highlight, JetPopupMenuView.ColorSet.SelectionToChecked)},
      {ThemeColor.ToolbarItemPressedBackgroundGradientEnd, ColorManagement.Mix(ColorManagement.Mix(SystemColors.Window, SystemColors.Highlight, JetPopupMenuView.ColorSet.WindowToSelectionBody), SystemColors.Highlight, JetPopupMenuView.ColorSet.SelectionToChecked)},
      {ThemeColor.ToolbarItemCheckedBackgroundGradientBegin, ColorManagement.Mix(ColorManagement.Mix(SystemColors.Window, SystemColors.Highlight, JetPopupMenuView.ColorSet.WindowToSelectionBody), SystemColors.Highlight, JetPopupMenuView.ColorSet.SelectionToChecked)},
      {ThemeColor.ToolbarItemCheckedBackgroundGradientEnd, ColorManagement.Mix(ColorManagement.Mix(SystemColors.Window, SystemColors.Highlight, JetPopupMenuView.ColorSet.WindowToSelectionBody), SystemColors.Highlight, JetPopupMenuView.ColorSet.SelectionToChecked)},
      {ThemeColor.ContextMenuBorder, SystemColors.ControlDark},
      {ThemeColor.ContextMenuBackgroundGradientBegin, ColorManagement.Mix(SystemColors.Window, SystemColors.Control, JetPopupMenuView.ColorSet.WindowToMenuBack)},
      {ThemeColor.ContextMenuBackgroundGradientEnd, ColorManagement.Mix(SystemColors.Window, SystemColors.Control, JetPopupMenuView.ColorSet.WindowToMenuBack)},
      {ThemeColor.StatusBarBackground, SystemColors.Control},
      {ThemeColor.StatusBarForeground, SystemColors.ControlText},
      {ThemeColor.DialogFooterBackground, SystemColors.Control},
      {ThemeColor.DialogFooterForeground, SystemColors.ControlText},
    };

    /// <summary>
    /// List of theme colors which are taken from the VS theme colors, when the VS theme defines them
    /// </summary>
    private static readonly List<KeyValuePair<ThemeColor, VSSYSCOLOREX?>> myMapKnownColorsToTheme = new List<KeyValuePair<ThemeColor, VSSYSCOLOREX?>>() {
      // Toolbar color
      new KeyValuePair<ThemeColor, VSSYSCOLOREX?>(ThemeColor.ToolbarItemPressedBorder, VSSYSCOLOREX.VSCOLOR_08_COMMANDBAR_HOVEROVERSELECTEDICON_BORDER),
      new KeyValuePair<ThemeColor, VSSYSCOLOREX?>(ThemeColor.ToolbarBackgroundGradientBegin, VSSYSCOLOREX.VSCOLOR_08_COMMANDBAR_GRADIENT_BEGIN),
      new KeyValuePair<ThemeColor, VSSYSCOLOREX?>(ThemeColor.ToolbarBackgroundGradientMiddle, VSSYSCOLOREX.VSCOLOR_08_COMMANDBAR_GRADIENT_MIDDLE),
      new KeyValuePair<ThemeColor, VSSYSCOLOREX?>(ThemeColor.ToolbarBackgroundGradientEnd, VSSYSCOLOREX.VSCOLOR_08_COMMANDBAR_GRADIENT_END),
      new KeyValuePair<ThemeColor, VSSYSCOLOREX?>(ThemeColor.ToolbarForeground, VSSYSCOLOREX.VSCOLOR_08_COMMANDBAR_TEXT_ACTIVE),
      new KeyValuePair<ThemeColor, VSSYSCOLOREX?>(ThemeColor.ToolbarItemPressedForeground, VSSYSCOLOREX.VSCOLOR_08_COMMANDBAR_TEXT_ACTIVE),
      new KeyValuePair<ThemeColor, VSSYSCOLOREX?>(ThemeColor.ToolbarItemHoveredForeground, VSSYSCOLOREX.VSCOLOR_08_COMMANDBAR_TEXT_HOVER),
      new KeyValuePair<ThemeColor, VSSYSCOLOREX?>(ThemeColor.ToolbarItemCheckedForeground, VSSYSCOLOREX.VSCOLOR_08_COMMANDBAR_TEXT_SELECTED),
      new KeyValuePair<ThemeColor, VSSYSCOLOREX?>(ThemeColor.ToolbarItemPressedBackgroundGradientBegin, VSSYSCOLOREX.VSCOLOR_08_COMMANDBAR_HOVER),
      new KeyValuePair<ThemeColor, VSSYSCOLOREX?>(ThemeColor.ToolbarItemPressedBackgroundGradientEnd, VSSYSCOLOREX.VSCOLOR_08_COMMANDBAR_HOVER),
      new KeyValuePair<ThemeColor, VSSYSCOLOREX?>(ThemeColor.ToolbarItemHoveredBackgroundGradientBegin, VSSYSCOLOREX.VSCOLOR_08_COMMANDBAR_HOVER),
      new KeyValuePair<ThemeColor, VSSYSCOLOREX?>(ThemeColor.ToolbarItemHoveredBackgroundGradientEnd, VSSYSCOLOREX.VSCOLOR_08_COMMANDBAR_HOVER),
      new KeyValuePair<ThemeColor, VSSYSCOLOREX?>(ThemeColor.ToolbarItemHoveredBorder, VSSYSCOLOREX.VSCOLOR_08_COMMANDBAR_HOVEROVERSELECTEDICON_BORDER),
      new KeyValuePair<ThemeColor, VSSYSCOLOREX?>(ThemeColor.ToolbarItemCheckedBackgroundGradientBegin, VSSYSCOLOREX.VSCOLOR_08_COMMANDBAR_SELECTED),
      new KeyValuePair<ThemeColor, VSSYSCOLOREX?>(ThemeColor.ToolbarItemCheckedBackgroundGradientEnd, VSSYSCOLOREX.VSCOLOR_08_COMMANDBAR_SELECTED),
      new KeyValuePair<ThemeColor, VSSYSCOLOREX?>(ThemeColor.ToolbarItemCheckedBorder, VSSYSCOLOREX.VSCOLOR_08_COMMANDBAR_HOVEROVERSELECTEDICON_BORDER),
      new KeyValuePair<ThemeColor, VSSYSCOLOREX?>(ThemeColor.ToolbarComboBoxBackground, VSSYSCOLOREX.VSCOLOR_10_COMBOBOX_BACKGROUND),
      new KeyValuePair<ThemeColor, VSSYSCOLOREX?>(ThemeColor.ToolbarComboBoxForeground, VSSYSCOLOREX.VSCOLOR_08_COMMANDBAR_TEXT_ACTIVE),
      new KeyValuePair<ThemeColor, VSSYSCOLOREX?>(ThemeColor.ToolbarComboBoxBorder, VSSYSCOLOREX.VSCOLOR_10_COMBOBOX_BORDER),
      new KeyValuePair<ThemeColor, VSSYSCOLOREX?>(ThemeColor.ToolbarComboBoxPopupBackground, VSSYSCOLOREX.VSCOLOR_10_COMBOBOX_POPUP_BACKGROUND_BEGIN),
      new KeyValuePair<ThemeColor, VSSYSCOLOREX?>(ThemeColor.ToolbarComboBoxPopupBorder, VSSYSCOLOREX.VSCOLOR_10_COMBOBOX_POPUP_BORDER),
      new KeyValuePair<ThemeColor, VSSYSCOLOREX?>(ThemeColor.ToolbarComboBoxCheckedBackground, VSSYSCOLOREX.VSCOLOR_08_COMMANDBAR_SELECTED),
      new KeyValuePair<ThemeColor, VSSYSCOLOREX?>(ThemeColor.ToolbarComboBoxCheckedForeground, VSSYSCOLOREX.VSCOLOR_08_COMMANDBAR_TEXT_ACTIVE),
      new KeyValuePair<ThemeColor, VSSYSCOLOREX?>(ThemeColor.ToolbarComboBoxCheckedBorder, VSSYSCOLOREX.VSCOLOR_08_COMMANDBAR_HOVEROVERSELECTEDICON_BORDER),
      new KeyValuePair<ThemeColor, VSSYSCOLOREX?>(ThemeColor.ToolbarComboBoxHoveredBackground, VSSYSCOLOREX.VSCOLOR_10_COMBOBOX_MOUSEOVER_BACKGROUND_BEGIN),
      new KeyValuePair<ThemeColor, VSSYSCOLOREX?>(ThemeColor.ToolbarComboBoxHoveredForeground, VSSYSCOLOREX.VSCOLOR_08_COMMANDBAR_TEXT_ACTIVE),
      new KeyValuePair<ThemeColor, VSSYSCOLOREX?>(ThemeColor.ToolbarComboBoxHoveredBorder, VSSYSCOLOREX.VSCOLOR_10_COMBOBOX_MOUSEOVER_BORDER),
      new KeyValuePair<ThemeColor, VSSYSCOLOREX?>(ThemeColor.ToolbarComboBoxItemSelectedBackground, VSSYSCOLOREX.VSCOLOR_10_COMBOBOX_MOUSEDOWN_BACKGROUND),
      new KeyValuePair<ThemeColor, VSSYSCOLOREX?>(ThemeColor.ToolbarComboBoxItemSelectedForeground, VSSYSCOLOREX.VSCOLOR_08_COMMANDBAR_TEXT_ACTIVE),
      new KeyValuePair<ThemeColor, VSSYSCOLOREX?>(ThemeColor.ToolbarComboBoxItemSelectedBorder, VSSYSCOLOREX.VSCOLOR_10_COMBOBOX_MOUSEDOWN_BORDER),

      new KeyValuePair<ThemeColor, VSSYSCOLOREX?>(ThemeColor.TabStripBackground, VSSYSCOLOREX.VSCOLOR_10_COMMANDBAR_MENU_BACKGROUND_GRADIENTBEGIN),
      new KeyValuePair<ThemeColor, VSSYSCOLOREX?>(ThemeColor.TabStripDisabledBackground, VSSYSCOLOREX.VSCOLOR_10_COMMANDBAR_MENU_BACKGROUND_GRADIENTBEGIN),
      new KeyValuePair<ThemeColor, VSSYSCOLOREX?>(ThemeColor.TabStripDisabledForeground, VSSYSCOLOREX.VSCOLOR_08_TOOLWINDOW_TEXT),
      new KeyValuePair<ThemeColor, VSSYSCOLOREX?>(ThemeColor.TabStripDisabledBorder, VSSYSCOLOREX.VSCOLOR_10_COMMANDBAR_MENU_BORDER),
      new KeyValuePair<ThemeColor, VSSYSCOLOREX?>(ThemeColor.TabStripMouseOverBackground, VSSYSCOLOREX.VSCOLOR_10_COMMANDBAR_MENU_BACKGROUND_GRADIENTBEGIN),
      new KeyValuePair<ThemeColor, VSSYSCOLOREX?>(ThemeColor.TabStripMouseOverForeground, VSSYSCOLOREX.VSCOLOR_08_TOOLWINDOW_TEXT),
      new KeyValuePair<ThemeColor, VSSYSCOLOREX?>(ThemeColor.TabStripMouseOverBorder, VSSYSCOLOREX.VSCOLOR_10_COMMANDBAR_MENU_BORDER),
      new KeyValuePair<ThemeColor, VSSYSCOLOREX?>(ThemeColor.TabStripItemBackground, VSSYSCOLOREX.VSCOLOR_10_COMMANDBAR_MENU_BACKGROUND_GRADIENTBEGIN),
      new KeyValuePair<ThemeColor, VSSYSCOLOREX?>(ThemeColor.TabStripItemForeground, VSSYSCOLOREX.VSCOLOR_08_TOOLWINDOW_TEXT),
      new KeyValuePair<ThemeColor, VSSYSCOLOREX?>(ThemeColor.TabStripItemBorder, VSSYSCOLOREX.VSCOLOR_10_COMMANDBAR_MENU_BORDER),
      new KeyValuePair<ThemeColor, VSSYSCOLOREX?>(ThemeColor.TabStripItemActiveBackground, VSSYSCOLOREX.VSCOLOR_08_COMMANDBAR_GRADIENT_BEGIN),
      new KeyValuePair<ThemeColor, VSSYSCOLOREX?>(ThemeColor.TabStripItemActiveForeground, VSSYSCOLOREX.VSCOLOR_08_COMMANDBAR_TEXT_ACTIVE),
      new KeyValuePair<ThemeColor, VSSYSCOLOREX?>(ThemeColor.TabStripItemActiveBorder, VSSYSCOLOREX.VSCOLOR_10_COMMANDBAR_MENU_BORDER),

      new KeyValuePair<ThemeColor, VSSYSCOLOREX?>(ThemeColor.ToolbarSeparatorDark, null),
      new KeyValuePair<ThemeColor, VSSYSCOLOREX?>(ThemeColor.ToolbarSeparatorLight, null),

      // ContextMenu colors
      new KeyValuePair<ThemeColor, VSSYSCOLOREX?>(ThemeColor.ContextMenuBorder, VSSYSCOLOREX.VSCOLOR_10_COMMANDBAR_MENU_BORDER),
      new KeyValuePair<ThemeColor, VSSYSCOLOREX?>(ThemeColor.ContextMenuForeground, VSSYSCOLOREX.VSCOLOR_08_COMMANDBAR_TEXT_ACTIVE),
      new KeyValuePair<ThemeColor, VSSYSCOLOREX?>(ThemeColor.ContextMenuForegroundMouseOver, VSSYSCOLOREX.VSCOLOR_08_COMMANDBAR_TEXT_HOVER),
      new KeyValuePair<ThemeColor, VSSYSCOLOREX?>(ThemeColor.ContextMenuForegroundInactive, VSSYSCOLOREX.VSCOLOR_08_COMMANDBAR_TEXT_INACTIVE),
      new KeyValuePair<ThemeColor, VSSYSCOLOREX?>(ThemeColor.ContextMenuBackgroundGradientBegin, VSSYSCOLOREX.VSCOLOR_10_COMMANDBAR_MENU_BACKGROUND_GRADIENTBEGIN),
      new KeyValuePair<ThemeColor, VSSYSCOLOREX?>(ThemeColor.ContextMenuBackgroundGradientEnd, VSSYSCOLOREX.VSCOLOR_10_COMMANDBAR_MENU_BACKGROUND_GRADIENTEND),
      new KeyValuePair<ThemeColor, VSSYSCOLOREX?>(ThemeColor.ContextMenuSeparator, VSSYSCOLOREX.VSCOLOR_08_COMMANDBAR_BORDER),
      new KeyValuePair<ThemeColor, VSSYSCOLOREX?>(ThemeColor.ContextMenuSeparator, VSSYSCOLOREX.VSCOLOR_10_COMMANDBAR_MENU_SEPARATOR),
      new KeyValuePair<ThemeColor, VSSYSCOLOREX?>(ThemeColor.ContextMenuItemMouseOverBorder, VSSYSCOLOREX.VSCOLOR_08_COMMANDBAR_BORDER),
      new KeyValuePair<ThemeColor, VSSYSCOLOREX?>(ThemeColor.ContextMenuItemMouseOverBackgroundGradientBegin, VSSYSCOLOREX.VSCOLOR_08_COMMANDBAR_HOVER),
      new KeyValuePair<ThemeColor, VSSYSCOLOREX?>(ThemeColor.ContextMenuItemMouseOverBackgroundGradientMiddle1, VSSYSCOLOREX.VSCOLOR_08_COMMANDBAR_HOVER),
      new KeyValuePair<ThemeColor, VSSYSCOLOREX?>(ThemeColor.ContextMenuItemMouseOverBackgroundGradientMiddle2, VSSYSCOLOREX.VSCOLOR_08_COMMANDBAR_HOVER),
      new KeyValuePair<ThemeColor, VSSYSCOLOREX?>(ThemeColor.ContextMenuItemMouseOverBackgroundGradientEnd, VSSYSCOLOREX.VSCOLOR_08_COMMANDBAR_HOVER),
      new KeyValuePair<ThemeColor, VSSYSCOLOREX?>(ThemeColor.ContextMenuItemMouseOverBackgroundGradientBegin, VSSYSCOLOREX.VSCOLOR_10_COMMANDBAR_MOUSEOVER_BACKGROUND_BEGIN),
      new KeyValuePair<ThemeColor, VSSYSCOLOREX?>(ThemeColor.ContextMenuItemMouseOverBackgroundGradientMiddle1, VSSYSCOLOREX.VSCOLOR_10_COMMANDBAR_MOUSEOVER_BACKGROUND_MIDDLE1),
      new KeyValuePair<ThemeColor, VSSYSCOLOREX?>(ThemeColor.ContextMenuItemMouseOverBackgroundGradientMiddle2, VSSYSCOLOREX.VSCOLOR_10_COMMANDBAR_MOUSEOVER_BACKGROUND_MIDDLE2),
      new KeyValuePair<ThemeColor, VSSYSCOLOREX?>(ThemeColor.ContextMenuItemMouseOverBackgroundGradientEnd, VSSYSCOLOREX.VSCOLOR_10_COMMANDBAR_MOUSEOVER_BACKGROUND_END),
      new KeyValuePair<ThemeColor, VSSYSCOLOREX?>(ThemeColor.ContextMenuItemPressedBorder, VSSYSCOLOREX.VSCOLOR_08_COMMANDBAR_HOVEROVERSELECTEDICON_BORDER),
      new KeyValuePair<ThemeColor, VSSYSCOLOREX?>(ThemeColor.ContextMenuItemPressedBackgroundGradientBegin, VSSYSCOLOREX.VSCOLOR_08_COMMANDBAR_HOVEROVERSELECTEDICON),
      new KeyValuePair<ThemeColor, VSSYSCOLOREX?>(ThemeColor.ContextMenuItemPressedBackgroundGradientMiddle, VSSYSCOLOREX.VSCOLOR_08_COMMANDBAR_HOVEROVERSELECTEDICON),
      new KeyValuePair<ThemeColor, VSSYSCOLOREX?>(ThemeColor.ContextMenuItemPressedBackgroundGradientEnd, VSSYSCOLOREX.VSCOLOR_08_COMMANDBAR_HOVEROVERSELECTEDICON),
      new KeyValuePair<ThemeColor, VSSYSCOLOREX?>(ThemeColor.ContextMenuItemPressedBackgroundGradientBegin, VSSYSCOLOREX.VSCOLOR_10_COMMANDBAR_MOUSEDOWN_BACKGROUND_BEGIN),
      new KeyValuePair<ThemeColor, VSSYSCOLOREX?>(ThemeColor.ContextMenuItemPressedBackgroundGradientMiddle, VSSYSCOLOREX.VSCOLOR_10_COMMANDBAR_MOUSEDOWN_BACKGROUND_MIDDLE),
      new KeyValuePair<ThemeColor, VSSYSCOLOREX?>(ThemeColor.ContextMenuItemPressedBackgroundGradientEnd, VSSYSCOLOREX.VSCOLOR_10_COMMANDBAR_MOUSEDOWN_BACKGROUND_END),
      new KeyValuePair<ThemeColor, VSSYSCOLOREX?>(ThemeColor.ContextMenuIconBackgroundGradientBegin, VSSYSCOLOREX.VSCOLOR_08_COMMANDBAR_GRADIENT_BEGIN),
      new KeyValuePair<ThemeColor, VSSYSCOLOREX?>(ThemeColor.ContextMenuIconBackgroundGradientMiddle, VSSYSCOLOREX.VSCOLOR_08_COMMANDBAR_GRADIENT_MIDDLE),
      new KeyValuePair<ThemeColor, VSSYSCOLOREX?>(ThemeColor.ContextMenuIconBackgroundGradientEnd, VSSYSCOLOREX.VSCOLOR_08_COMMANDBAR_GRADIENT_END),
      new KeyValuePair<ThemeColor, VSSYSCOLOREX?>(ThemeColor.ContextMenuIconBackgroundGradientBegin, VSSYSCOLOREX.VSCOLOR_10_COMMANDBAR_MENU_ICONBACKGROUND),
      new KeyValuePair<ThemeColor, VSSYSCOLOREX?>(ThemeColor.ContextMenuIconBackgroundGradientMiddle, VSSYSCOLOREX.VSCOLOR_10_COMMANDBAR_MENU_ICONBACKGROUND),
      new KeyValuePair<ThemeColor, VSSYSCOLOREX?>(ThemeColor.ContextMenuIconBackgroundGradientEnd, VSSYSCOLOREX.VSCOLOR_10_COMMANDBAR_MENU_ICONBACKGROUND),

      new KeyValuePair<ThemeColor, VSSYSCOLOREX?>(ThemeColor.StatusBarBackground, VSSYSCOLOREX.VSCOLOR_08_ENVIRONMENT_BACKGROUND_GRADIENTEND),
      new KeyValuePair<ThemeColor, VSSYSCOLOREX?>(ThemeColor.StatusBarForeground, VSSYSCOLOREX.VSCOLOR_10_STATUSBAR_TEXT),
      new KeyValuePair<ThemeColor, VSSYSCOLOREX?>(VsThemeColor.QuickInfoForeground, VSSYSCOLOREX.VSCOLOR_08_SCREENTIP_TEXT),

      new KeyValuePair<ThemeColor, VSSYSCOLOREX?>(ThemeColor.DialogFooterBackground, VSSYSCOLOREX.VSCOLOR_08_COMMANDBAR_GRADIENT_BEGIN),
      new KeyValuePair<ThemeColor, VSSYSCOLOREX?>(ThemeColor.DialogFooterForeground, VSSYSCOLOREX.VSCOLOR_08_COMMANDBAR_TEXT_ACTIVE),
    };

    /// <summary>
    /// The only source of Visual Studio colors, read solely by CreateTheme.
    /// </summary>
    [NotNull] private readonly IVsUIShell2 myVSUiShell2;

    /// <summary>
    /// Passes lifetime, threading and fillers straight to ThemeManager. The shell interface is the
    /// only dependency this class keeps for itself.
    /// </summary>
    public VsThemeManager(Lifetime lifetime, [NotNull] IVsUIShell2 vsUiShell2, JetBrains.Threading.IThreading threading, IViewable<IThemeColorFiller> fillers) : base(lifetime, threading, fillers) {
      // This runs after the base constructor has finished, so until this line the field is null.
      // CreateTheme checks for that case.
      myVSUiShell2 = vsUiShell2;
    }

    /// <summary>
    /// Builds the theme in a fixed order: base theme, defaults, shell colors, then the status bar
    /// correction. Moving the defaults after the shell step would overwrite the shell colors with
    /// system-color defaults for every key present in both tables.
    /// </summary>
    protected override ColorTheme CreateTheme() {
      // Starting from the base theme means two kinds of key keep the base value: keys found in
      // neither table, and keys mapped only to the shell whose query fails, such as
      // ToolbarForeground.
      var theme = base.CreateTheme();
      // Writes every default before any shell lookup. Each key in myFallback then has a value even
      // when the shell is null or a query fails.
      myFallback.ForEach(pair => theme.SetGDIColor(pair.Key, pair.Value));
      // Captures the status bar background after the defaults are written. This is the value
      // restored at the end when the shell supplies no foreground. Reading it back from the theme,
      // rather than from myFallback, uses exactly what SetGDIColor stored.
      var defaultStatusBarBackgroundColor = theme.GetGDIColor(ThemeColor.StatusBarBackground);

      // Starts true and becomes false only after a successful query for StatusBarForeground. With
      // a null shell it stays true, which just rewrites the background with the value it already
      // holds.
      bool revertStatusBarBg = true;
      // A null field is logged as an exception but not thrown. The theme is still returned,
      // carrying only the base and default colors.
      if (myVSUiShell2 == null)
        Logger.LogException(new System.InvalidOperationException("The IVsUIShell2 instance has not been assigned to the field yet. Virtual call in constructor?"));
      else
        myMapKnownColorsToTheme.Where(pair => pair.Value.HasValue).ForEach(pair => {
          // Pairs with a null id are filtered out before this point, so ToolbarSeparatorDark and
          // ToolbarSeparatorLight keep their defaults. For a key listed twice, such as
          // ContextMenuSeparator or the context menu hover and pressed gradients, the later id
          // wins whenever its query succeeds. The earlier id's color remains when only the earlier
          // one succeeds.
          uint color;
          // GetVSSysColorEx returns an HRESULT. A failure code skips just this pair and leaves the
          // key at its current value, so one id the shell does not know does not stop the
          // remaining entries.
          if (HResultsEx.Succeeded((HResults)myVSUiShell2.GetVSSysColorEx((int)pair.Value.Value, out color))) {
            // The shell returns a Win32 COLORREF laid out as 0x00BBGGRR, and FromWin32 takes red
            // from the low byte. For example, 0x00FF8000 becomes R=0x00, G=0x80, B=0xFF at full
            // opacity.
            var resultColor = ColorTranslator.FromWin32((int)color);
            if (pair.Value.Value == VSSYSCOLOREX.VSCOLOR_10_DROPSHADOW_BACKGROUND)
              resultColor = Color.FromArgb(113, resultColor.R, resultColor.G, resultColor.B);
            // HACK: The color of VS status bar is defined in its VSPackage, the color does not exists in any VS theme-related resources.
            if (pair.Key == ThemeColor.StatusBarForeground) { revertStatusBarBg = false; }
            // Overwrites the default or an earlier list entry for the same key.
            // StatusBarBackground is written here as well, before the loop reaches
            // StatusBarForeground, so it may be undone after the loop.
            theme.SetGDIColor(pair.Key, resultColor);
          }
        });

      // Example: the shell returns a color for StatusBarBackground but fails for
      // StatusBarForeground. The flag stays true and the background goes back to the captured
      // default, SystemColors.Control. It then pairs with the default foreground,
      // SystemColors.ControlText, instead of putting system text color on a shell-themed
      // background.
      if (revertStatusBarBg)
        theme.SetGDIColor(ThemeColor.StatusBarBackground, defaultStatusBarBackgroundColor);

      // The method stores nothing on this instance, so each call repeats every shell query and
      // returns a theme built from the current shell colors.
      return theme;
    }
  }
}
