/*
 * An empty settings key class whose parent key is HousekeepingSettings.
 */
using JetBrains.Application.Settings;

namespace JetBrains.UI.Settings
{
  [SettingsKey(typeof (HousekeepingSettings), "Layout of the customized user interface.")]
  public class LayoutSettings
  {
  }
}
