/*
 * Chooses the settings cache for a caller from the project, the solution or the global cache. The
 * data-context overload checks the project's cache, then the solution's, then falls back to the
 * global cache given at construction. The project overload asks the project alone and has no
 * fallback. The delegate overload builds a short-lived data context inside a lifetime and resolves
 * it through the data-context overload.
 */
using System;
using JetBrains.Application.DataContext;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Extentions;
using JetBrains.Application.Settings.Store.Implementation;
using JetBrains.ProjectModel.DataContext;
using JetBrains.DataFlow;
using JetBrains.Annotations;
using JetBrains.Application;

namespace JetBrains.ProjectModel.Settings.Cache
{
  [ShellComponent]
  public class SettingsCacheManager
  {
    /// <summary>
    /// Final fallback when the context carries neither a project nor a solution that owns a cache
    /// component.
    /// </summary>
    [NotNull] private readonly ISettingsCache myGlobalSettingsCache;
    [NotNull] private readonly DataContexts myDataContexts;

    public SettingsCacheManager([NotNull] ISettingsCache globalSettingsCache, [NotNull] DataContexts dataContexts)
    {
      myGlobalSettingsCache = globalSettingsCache;
      myDataContexts = dataContexts;
    }

    [NotNull]
    public ISettingsCache GetCache(IDataContext dataContext)
    {
      IProject project = dataContext.GetData(JetBrains.ProjectModel.DataContext.DataConstants.Project);
      if (project != null) {
         // A project without an ISettingsCache component does not end the search; control falls
         // through to the solution check.
         ISettingsCache cache = project.TryGetComponent<ISettingsCache>();
         if (cache != null) return cache;
      }

      ISolution solution = dataContext.GetData(JetBrains.ProjectModel.DataContext.DataConstants.SOLUTION);
      if (solution != null)
      {
        ISettingsCache cache = solution.TryGetComponent<ISettingsCache>();
        if (cache != null) return cache;
      }

      return myGlobalSettingsCache;

    }

    [NotNull]
    public ISettingsCache GetCache([NotNull] IProject project)
    {
      if (project == null)
      {
        throw new ArgumentNullException("project");
      }
      // Unlike the data-context overload, this never falls back to the solution or global cache.
      return project.GetComponent<ISettingsCache>();
    }


    [NotNull]
    public ISettingsCache GetCache(Func<Lifetime, DataContexts, IDataContext> func)
    {
      ISettingsCache cache = null;
      // The data context built by func exists only within this lifetime scope, but the resolved
      // cache is captured in a local and returned after the scope ends.
      Lifetimes.Using(lifetime =>
                        cache = GetCache(func(lifetime, myDataContexts))
        );
      return cache;
    }
  }
}
