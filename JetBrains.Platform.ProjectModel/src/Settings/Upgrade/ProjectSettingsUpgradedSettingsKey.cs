/*
 * Declares a housekeeping settings key whose IsUpgraded flag, false by default, is read and
 * restored by ProjectSettingsUpgrade.
 */
using System;
using JetBrains.Application.Settings;

namespace JetBrains.ProjectModel.Settings.Upgrade
{
  [SettingsKey(typeof(HousekeepingSettings), "Project Settings Upgraded")]
  public class ProjectSettingsUpgradedSettingsKey
  {
    [SettingsEntry(false, "Project Settings Upgraded")]
    public Boolean IsUpgraded;
  }
}
