/*
 * Declares the global user interface settings, each with a default and a description given through
 * SettingsEntry, and an upgrader that carries seven legacy values into them. For each old key, the
 * upgrader reads the global table and writes into the bound store through the lambda that names
 * the target field. The default passed for each key equals the one its new entry declares.
 */
using System;
using System.Linq.Expressions;
using JetBrains.Application.Configuration;
using JetBrains.Application.Configuration.Upgrade;
using static JetBrains.Application.Env.RunsProducts;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Upgrade;
using JetBrains.DataFlow;

namespace JetBrains.UI
{
  [SettingsKey(typeof(EnvironmentSettings), "General settings of the application user interface.")]
  public class UserInterfaceSettings
  {
    /// <summary>
    /// The default string parses as a TimeSpan of 300 milliseconds, which matches the legacy
    /// integer default in the upgrader.
    /// </summary>
    [SettingsEntry("0:0:0.300", "Interval of time for which the text input changes are deferred before they are committed. Helps to process considerable amounts of user input, rather than react to each keystroke.")]
    public TimeSpan UserInputDeferTime;
    [SettingsEntry(true, "Whether keyboard selection in lists should wrap around ends: pressing Up Arrow on the first item selects the last one, and vice versa.")]
    public bool CyclicSelectionInLists;
    [SettingsEntry(false, "True: always show modal dialog when exception occurs. False: exception notification in status bar, collecting exceptions in background (if possible).")]
    public bool AlwaysShowExceptionReporterDialog;
    [SettingsEntry(true, "True: mouse wheel messages are forced to be processed by the control under cursor. False: no behavior enforced; usually, this means the focused control is scrolled instead of the hovered one.")]
    public bool IsFixingMouseWheel;
    /// <summary>
    /// NotSet is the default both here and for the legacy KeyboardScheme key.
    /// </summary>
    [SettingsEntry("NotSet", "Shortcuts scheme")]
    public string ShortcutSchemeName;
    [SettingsEntry(true, "Weather to use VS icons instead of R#. True: use VS icons, False: use R# icons.")]
    public bool UseVsIcons;
    [SettingsEntry(true, "Wheather to hide VS menus. True: hide.")]
    public bool HideVsMenus;
  }

  [GlobalSettingsUpgrader]
  public class UserInterfaceSettingsUpgrader : SettingTablesUpgrader
  {
    public UserInterfaceSettingsUpgrader(ProductConfigurations productConfigurations)
      : base(productConfigurations)
    {
    }

    protected override void DoUpgrade(IComponentSettingsProvider legacySettingsProvider, IContextBoundSettingsStore boundSettingsStore, Lifetime upgradeLifetime, SettingsTableBase workspaceSettingsTable, SettingsTableBase globalSettingsTable)
    {
      // Legacy key names differ from the new fields, for example KeyboardScheme feeds
      // ShortcutSchemeName and USE_VS_ICONS feeds UseVsIcons.
      UpgradeSettingsTableUtil.UpgradeStringSetting(globalSettingsTable, "KeyboardScheme", "NotSet", boundSettingsStore, (UserInterfaceSettings uis) => uis.ShortcutSchemeName);
      UpgradeSettingsTableUtil.UpgradeBoolSetting(globalSettingsTable, "USE_VS_ICONS", true, boundSettingsStore, (UserInterfaceSettings uis) => uis.UseVsIcons);
      UpgradeSettingsTableUtil.UpgradeBoolSetting(globalSettingsTable, "HideVsMenuItems", true, boundSettingsStore, (UserInterfaceSettings uis) => uis.HideVsMenus);
      UpgradeSettingsTableUtil.UpgradeBoolSetting(globalSettingsTable, "PopupListCyclicScroll", true, boundSettingsStore, (UserInterfaceSettings uis) => uis.CyclicSelectionInLists);
      // The -v2 suffix is part of the legacy key name and must match it exactly.
      UpgradeSettingsTableUtil.UpgradeBoolSetting(globalSettingsTable, "AlwaysShowDialogAboutException-v2", false, boundSettingsStore, (UserInterfaceSettings uis) => uis.AlwaysShowExceptionReporterDialog);
      UpgradeSettingsTableUtil.UpgradeBoolSetting(globalSettingsTable, "FixMouseWheel", true, boundSettingsStore, (UserInterfaceSettings uis) => uis.IsFixingMouseWheel);
      // The legacy value is an integer count of milliseconds, converted by the last lambda. For
      // example, 300 becomes TimeSpan.FromMilliseconds(300), that is 0.3 seconds, the same as the
      // entry's 0:0:0.300 default.
      UpgradeSettingsTableUtil.UpgradeIntSetting(globalSettingsTable, "UserInputDeferTime", 300, boundSettingsStore, (UserInterfaceSettings uis) => uis.UserInputDeferTime, ms => TimeSpan.FromMilliseconds(ms));
    }
  }
}
