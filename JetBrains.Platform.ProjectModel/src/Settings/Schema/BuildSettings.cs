/*
 * Declares an empty settings key for build configuration, nested under HierarchySettings.
 */
using JetBrains.Application.Settings;

namespace JetBrains.ProjectModel.Settings.Schema
{
  [SettingsKey(typeof(HierarchySettings), "Configures solution and project build.")]
  public class BuildSettings
  {
  }
}
