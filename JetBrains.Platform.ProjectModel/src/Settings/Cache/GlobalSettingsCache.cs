/*
 * Declares two settings caches over one settings store: a shell-wide cache with no parent and an
 * empty data context, and a per-project cache whose parent is the solution's SettingsCacheBase
 * component and whose data context comes from the project.
 */
using JetBrains.Application;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Extentions;
using JetBrains.DataFlow;
using JetBrains.ProjectModel.DataContext;

namespace JetBrains.ProjectModel.Settings.Cache
{
  [ShellComponent]
  public class GlobalSettingsCache : SettingsCacheBase
  {
    public GlobalSettingsCache(Lifetime lifetime, ISettingsStore settingsStore)
      : base(lifetime, settingsStore, null, settingsStore.DataContexts.Empty)
    {
    }
  }

  [ProjectComponent]
  public class ProjectSettingsCache : SettingsCacheBase
  {
    public ProjectSettingsCache(Lifetime lifetime, IProject project, ISettingsStore settingsStore)
      : base(lifetime, settingsStore, project.GetSolution().GetComponent<SettingsCacheBase>(),
        project.ToDataContext())
    {
    }

  }
}
