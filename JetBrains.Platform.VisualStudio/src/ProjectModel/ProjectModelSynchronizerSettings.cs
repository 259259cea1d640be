/*
 * Declares a settings section under the housekeeping settings with one boolean entry, true by
 * default, about using MSBuild to obtain project references.
 */
using JetBrains.Application.Settings;

namespace JetBrains.VsIntegration.ProjectModel
{
  [SettingsKey(typeof (HousekeepingSettings), "ProjectModelSynchronizer settings")]
  public class ProjectModelSynchronizerSettings
  {
    [SettingsEntry(true, "Whether to use MSBuild to obtain project references. Will be removed one VS11 fixes slowdon in References API")]
    public readonly bool UseMsBuildToObtainProjectReferences;
  }
}
