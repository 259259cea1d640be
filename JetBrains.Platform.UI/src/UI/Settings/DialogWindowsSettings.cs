/*
 * Empty settings key under LayoutSettings, described as holding remembered window positions and
 * sizes.
 */
using JetBrains.Application.Settings;

namespace JetBrains.UI.Settings {

  [SettingsKey(typeof(LayoutSettings), "MRU positions and sizes of application windows.")]
  public class DialogWindowsSettings {
  }
}
