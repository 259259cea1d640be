// Stand-in (stubs/ReSharperEngine): what solution-wide analysis tells about its work (a program shows it its own way).
using JetBrains.Application.Progress;
using JetBrains.ProjectModel;

namespace JetBrains.ReSharper.Daemon.SolutionAnalysis
{
  public abstract class SolutionAnalysisIndicator
  {
    public abstract void EnsureInitialized();
    public abstract void CacheLocked();
    public abstract void CacheNotLocked();
    public abstract void CacheIOProblem();
    public abstract IProgressIndicator ShowLoadingProgress(string taskName);
    public abstract void StartAnalyzingChanges();
    public abstract void AnalyzingFile(IProjectFile file);
    public abstract void AnalyzingFilesCompleted();
    public abstract void AnalyzingFilesInterrupted();
  }
}
