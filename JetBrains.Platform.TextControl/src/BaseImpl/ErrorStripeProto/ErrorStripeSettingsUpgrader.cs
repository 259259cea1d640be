/*
 * During a settings upgrade, carries two error stripe values from a legacy global settings table
 * into the current settings store.
 */
using JetBrains.Application.Configuration;
using static JetBrains.Application.Env.RunsProducts;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Upgrade;
using JetBrains.DataFlow;
using System.Windows.Forms;
using JetBrains.Application.Configuration.Upgrade;

namespace JetBrains.TextControl.BaseImpl.ErrorStripeProto
{
  [GlobalSettingsUpgrader]
  public class ErrorStripeSettingsUpgrader : SettingTablesUpgrader
  {
    public ErrorStripeSettingsUpgrader(ProductConfigurations productConfigurations)
      : base(productConfigurations)
    {
    }

    protected override void DoUpgrade(IComponentSettingsProvider legacySettingsProvider, IContextBoundSettingsStore boundSettingsStore,
      Lifetime upgradeLifetime,
      SettingsTableBase workspaceSettingsTable, SettingsTableBase globalSettingsTable)
    {
      // Legacy key for the editor-colors flag; true is passed as its default, matching the
      // SettingsEntry default on ErrorStripeSettings.
      UpgradeSettingsTableUtil.UpgradeBoolSetting<ErrorStripeSettings>(globalSettingsTable, "ErrorStripe.EditorColorsMode",
        true, boundSettingsStore, s => s.IsErrorStripeInEditorColorsMode);

      // The anchoring is read as an enum with Right as its default; the third setting,
      // RenderHighlightersViewportRange, is not carried over.
      UpgradeSettingsTableUtil.UpgradeEnumSetting<ErrorStripeSettings, AnchorStyles>(globalSettingsTable, "ErrorStripe.Anchoring",
        AnchorStyles.Right, boundSettingsStore, s => s.ErrorStripeAnchoring);
    }
  }
}
