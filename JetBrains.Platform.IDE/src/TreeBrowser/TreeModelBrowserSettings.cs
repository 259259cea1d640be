/*
 * Stores whether the tree browser uses the WPF tree, keyed under the housekeeping settings; the
 * default is off.
 */
using JetBrains.Application.Settings;

namespace JetBrains.IDE.TreeBrowser
{
  [SettingsKey(typeof (HousekeepingSettings), "TreeModelBrowser settings")]
  public class TreeModelBrowserSettings
  {
    [SettingsEntry(false, "Whether to use WPF tree")] public bool UseWPFTree;
  }
}
