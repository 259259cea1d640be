/*
 * Declares the application-wide boolean setting that turns on synchronization when the frame is
 * activated. It also provides an upgrader that carries the value over from the legacy global
 * settings table.
 */
using JetBrains.Application.Configuration;
using JetBrains.Application.Configuration.Upgrade;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Upgrade;
using System.Linq.Expressions;

namespace JetBrains.VsIntegration.ProjectModel
{
  /// <summary>
  /// Settings key nested under HousekeepingSettings. VsFileSystemSynchronizer reads it
  /// application-wide.
  /// </summary>
  [SettingsKey(typeof(HousekeepingSettings), "VsFileSystemSynchronizer settings")]
  public class VsFileSystemSynchronizerSettings
  {
    /// <summary>
    /// Defaults to true, so synchronization on frame activation is on unless it is turned off.
    /// </summary>
    [SettingsEntry(true, "When synchronization is performed")]
    public bool SynchronizeOnFrameActivation;
  }

  /// <summary>
  /// Global upgrader that migrates this setting from legacy settings tables.
  /// </summary>
  [GlobalSettingsUpgrader]
  public class VsFileSystemSynchronizerSettingsUpgrader : SettingTablesUpgrader
  {
    public VsFileSystemSynchronizerSettingsUpgrader(JetBrains.Application.Env.RunsProducts.ProductConfigurations productConfigurations)
      : base(productConfigurations)
    {
    }

    protected override void DoUpgrade(JetBrains.Application.Configuration.IComponentSettingsProvider legacySettingsProvider, 
      JetBrains.Application.Settings.IContextBoundSettingsStore boundSettingsStore, 
      JetBrains.DataFlow.Lifetime upgradeLifetime, 
      JetBrains.Application.Configuration.SettingsTableBase workspaceSettingsTable, 
      JetBrains.Application.Configuration.SettingsTableBase globalSettingsTable)
    {
      // Reads the legacy global entry named SynchronizeOnFrameActivation, with true as its
      // default, and writes it into the bound store under the new key. The workspace table is not
      // used.
      UpgradeSettingsTableUtil.UpgradeBoolSetting(globalSettingsTable, "SynchronizeOnFrameActivation", true, boundSettingsStore, (VsFileSystemSynchronizerSettings s) => s.SynchronizeOnFrameActivation);
    }
  }
}
