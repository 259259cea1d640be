/*
 * Declares an empty settings key for hierarchy settings, nested beneath EnvironmentSettings in the
 * key tree.
 */
using JetBrains.Application.Settings;

namespace JetBrains.ProjectModel.Settings.Schema
{
  [SettingsKey(typeof(EnvironmentSettings), "Environment hierarchy settings. In Visual Studio, this is the Solution/Project Model.")]
  public class HierarchySettings
  {
  }
}
