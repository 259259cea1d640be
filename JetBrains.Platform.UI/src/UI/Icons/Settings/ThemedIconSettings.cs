/*
 * Declares the stored icon theme choice as a user-interface setting whose default, Automatic,
 * defers to the auto-selected theme.
 */
using JetBrains.Annotations;
using JetBrains.Application.Settings;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.UI.Icons.Settings
{
  [SettingsKey(typeof(UserInterfaceSettings), "Controls theme selection for themed icons.")]
  public class ThemedIconSettings
  {
    [SettingsEntry(IconThemeSelection.Automatic, "Selects the icon theme to use when rendering application icons.")]
    public IconThemeSelection IconThemeSelection;
  }
}
