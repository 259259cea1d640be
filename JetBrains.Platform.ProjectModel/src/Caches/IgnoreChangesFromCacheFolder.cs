/*
 * Asks the file-system tracker to ignore changes in the folder that GetSolutionCacheFolder returns
 * for this solution, for as long as the given lifetime lasts.
 */
using JetBrains.Application.FileSystemTracker;
using JetBrains.DataFlow;

namespace JetBrains.ProjectModel.Caches
{
  [SolutionInstanceComponent]
  public class IgnoreChangesFromCacheFolder
  {
    public IgnoreChangesFromCacheFolder(Lifetime lifetime,
      ISolution solution,
      ISolutionCachesConfiguration cachesConfiguration,
      IFileSystemTracker fileSystemTracker)
    {
      fileSystemTracker.IgnoreChangesInFolder(lifetime, cachesConfiguration.GetSolutionCacheFolder(solution));
    }
  }
}
