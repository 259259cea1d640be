/*
 * Shortcut that passes the solution's file path and its file name without extension to the
 * configuration's two-argument GetSolutionCacheFolder.
 */
using JetBrains.Util;

namespace JetBrains.ProjectModel.Caches
{
  public static class SolutionCachesConfigurationExtensions
  {
    public static FileSystemPath GetSolutionCacheFolder(this ISolutionCachesConfiguration configuration, ISolution solution)
    {
      return configuration.GetSolutionCacheFolder(solution.SolutionFilePath, solution.SolutionFilePath.NameWithoutExtension);
    }
  }
}
