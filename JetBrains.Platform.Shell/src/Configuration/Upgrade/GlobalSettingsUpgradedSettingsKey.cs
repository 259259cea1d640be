/*
 * Boolean settings entry, false by default, that records whether global settings have already been
 * migrated.
 */
using JetBrains.Application.Settings;

namespace JetBrains.Application.Configuration.Upgrade
{
  [SettingsKey(typeof(HousekeepingSettings), "Global Settings Upgraded")]
  public class GlobalSettingsUpgradedSettingsKey
  {
    [SettingsEntry(false, "Global Settings Upgraded")]
    public bool IsUpgraded;
  }
}
