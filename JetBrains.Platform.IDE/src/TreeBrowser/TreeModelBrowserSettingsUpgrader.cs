/*
 * Carries the legacy WPF tree flag into the new settings store during the global settings upgrade.
 */
using JetBrains.Annotations;
using JetBrains.Application.Configuration;
using JetBrains.Application.Configuration.Upgrade;
using static JetBrains.Application.Env.RunsProducts;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Upgrade;
using JetBrains.DataFlow;

namespace JetBrains.IDE.TreeBrowser
{
  [GlobalSettingsUpgrader]
  public class TreeModelBrowserSettingsUpgrader : SettingTablesUpgrader
  {
    public TreeModelBrowserSettingsUpgrader(ProductConfigurations productConfigurations)
      : base(productConfigurations)
    {
    }

    protected override void DoUpgrade([NotNull] IComponentSettingsProvider legacySettingsProvider,
                                      [NotNull] IContextBoundSettingsStore boundSettingsStore,
                                      Lifetime upgradeLifetime,
                                      [NotNull] SettingsTableBase workspaceSettingsTable,
                                      [NotNull] SettingsTableBase globalSettingsTable)
    {
      // UpgradeBoolSetting receives the workspace table's legacy key UseWPFTreeOptionKey, a
      // default of false, the bound store, and the UseWPFTree entry as its target; the global
      // table and the legacy provider play no part here.
      workspaceSettingsTable.UpgradeBoolSetting<TreeModelBrowserSettings>(
        "UseWPFTreeOptionKey", false, boundSettingsStore, s => s.UseWPFTree);
    }
  }
}
