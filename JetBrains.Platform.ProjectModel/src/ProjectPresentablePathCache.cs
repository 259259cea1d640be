/*
 * Caches each project item's presentable path in a lock-guarded dictionary and computes it on
 * first request. Any project model change for the solution reported by the change manager clears
 * the whole cache, so later calls recompute paths.
 */
using System.Collections.Generic;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.ProjectModel
{
  [SolutionComponent]
  public class ProjectPresentablePathCache : IProjectPresentablePathProvider
  {
    private readonly ISolution mySolution;

    public ProjectPresentablePathCache(Lifetime lifetime, ISolution solution, ChangeManager changeManager)
    {
      mySolution = solution;

      changeManager.Changed2.Advise(lifetime, OnChange);

    }

    private void OnChange(ChangeEventArgs changeEventArgs)
    {
      var changeMap = changeEventArgs.ChangeMap;

      // Only whether a ProjectModelChange exists for the solution matters; its contents are not
      // inspected.
      var projectDirectoryRootedChange = changeMap.GetChange<ProjectModelChange>(mySolution);

      if (projectDirectoryRootedChange != null)
        ClearCache();
    }

    private void ClearCache()
    {
      lock (myCache)
      {
        myCache.Clear();
      }      
    }

    private readonly Dictionary<IProjectItem, string> myCache = new Dictionary<IProjectItem, string>();

    public string GetPresentableProjectPath(IProjectItem projectItem)
    {
      string result;
      // The lookup, the computation and the insert all run under one lock, so concurrent callers
      // compute each item's path at most once between clears.
      lock (myCache)
      {
        if (!myCache.ContainsKey(projectItem))
        {
          myCache.Add(projectItem, projectItem.GetPresentableProjectPath());
        }
        result = myCache[projectItem];
        
      }

      return result;
    }
  }
}
