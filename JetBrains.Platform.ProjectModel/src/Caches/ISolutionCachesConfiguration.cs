using JetBrains.Util;

namespace JetBrains.ProjectModel.Caches
{
  /// <summary>
  /// Where the solution's caches live, and whether they are kept between sessions.
  /// </summary>
  public interface ISolutionCachesConfiguration
  {
    bool PersistCaches { get; }
    FileSystemPath GetSolutionCacheFolder(FileSystemPath solutionFilePath, string name);
  }
}
