/*
 * Declares a housekeeping settings key with an IsUpgraded flag that defaults to false, marking
 * solution settings upgrades.
 */
using System;
using JetBrains.Application.Settings;

namespace JetBrains.ProjectModel.Settings.Upgrade
{
  [SettingsKey(typeof(HousekeepingSettings), "Solution Settings Upgraded")]
  public class SolutionSettingsUpgradedSettingsKey
  {
    [SettingsEntry(false, "Solution Settings Upgraded")]
    public Boolean IsUpgraded;
  }
}
