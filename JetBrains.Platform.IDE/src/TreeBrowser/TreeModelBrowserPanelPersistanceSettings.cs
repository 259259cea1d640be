/*
 * Settings key that keeps tree model browser panel layout under housekeeping settings. Each entry
 * is indexed by a string key, so every browser name has its own preview visibility, preview
 * orientation, and a splitter position for each orientation.
 */
using System.Windows.Forms;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Store;

namespace JetBrains.IDE.TreeBrowser
{
  [SettingsKey(typeof (HousekeepingSettings), "Tree model browser state settings")]
  public class TreeModelBrowserPanelPersistanceSettings
  {
    [SettingsIndexedEntry("Whether preview panel is visible")]
    public IIndexedEntry<string, bool> IsPreviewVisible;

    [SettingsIndexedEntry("Preview panel orientation")]
    public IIndexedEntry<string, Orientation> PreviewOrientation;

    [SettingsIndexedEntry("Preview panel splitter horizontal position")]
    public IIndexedEntry<string, int> PreviewSplitterHorizontalPosition;

    [SettingsIndexedEntry("Preview panel splitter vertical position")]
    public IIndexedEntry<string, int> PreviewSplitterVerticalPosition;
  }
}
