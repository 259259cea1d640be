/*
 * Declares an empty settings key class whose parent key type is Missing.
 */
using System.Reflection;

namespace JetBrains.Application.Settings
{
  [SettingsKey(typeof (Missing), "Application housekeeping settings. Generally should not be shared with the solution within a team.")]
  public class HousekeepingSettings
  {
  }
}
