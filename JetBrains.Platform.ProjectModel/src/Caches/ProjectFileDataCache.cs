/*
 * Abstract contract for registering per-project file data caches under a lifetime and reading
 * their values with a fallback default.
 */
using JetBrains.DataFlow;

namespace JetBrains.ProjectModel.Caches {
  public abstract class ProjectFileDataCache {
    public abstract void RegisterCache(Lifetime cachelifetime, IProjectFileDataCache cache);
    public abstract T GetData<T>(IProjectFileDataCache cache, IProject project, T defaultValue);
  }
}
