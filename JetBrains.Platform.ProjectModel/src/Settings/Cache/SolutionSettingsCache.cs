/*
 * Provides the solution-level settings cache, bound to the solution's data context and layered
 * over the global cache through SettingsCacheBase.
 */
using System;
using JetBrains.Application.DataContext;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Extentions;
using JetBrains.ProjectModel.DataContext;
using JetBrains.ProjectModel.Settings.Cache;
using JetBrains.DataFlow;

namespace JetBrains.ProjectModel.Settings.Cache
{
  [SolutionComponent]
  public class SolutionSettingsCache : SettingsCacheBase
  {
    public SolutionSettingsCache(Lifetime lifetime, ISolution solution, ISettingsStore settingsStore, GlobalSettingsCache globalSettingsCache)
      : base(lifetime, settingsStore, globalSettingsCache, solution.ToDataContext())
    {
    }

    protected override bool ContextsHaveDifferencesInternal(Func<Lifetime, DataContexts, IDataContext> dc1, Func<Lifetime, DataContexts, IDataContext> dc2, SettingsKey key)
    {
      // Every pair of contexts is reported as differing for any key, without inspecting either
      // delegate.
      return true;
    }
  }
}
