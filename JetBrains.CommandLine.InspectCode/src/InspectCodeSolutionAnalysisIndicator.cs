/*
 * Reports solution-wide analysis progress to the tool logger. Most callbacks only write debug
 * lines; loading progress goes to a ToolProgressIndicator and each analysed file is logged by
 * name. The "Analyzing solution" block is opened by the first StartAnalyzingChanges and closed
 * when analysis completes.
 */
using JetBrains.Application.Progress;
using JetBrains.CommandLine.Common.Logging;
using JetBrains.CommandLine.Common.Progress;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Daemon.Impl;
using JetBrains.ReSharper.Daemon.SolutionAnalysis;

namespace JetBrains.CommandLine.InspectCode
{
  [SolutionComponent]
  public class InspectCodeSolutionAnalysisIndicator : SolutionAnalysisIndicator
  {
    private const string ANALYSING_SOUTION_BLOCK_NAME = "Analyzing solution";

    private readonly IToolLogger myLogger;
    /// <summary>
    /// Set by the first start and never cleared, so later starts see it set and open no further
    /// block.
    /// </summary>
    private volatile bool myStartedAnalyzing;

    public InspectCodeSolutionAnalysisIndicator(IToolLogger logger)
    {
      myLogger = logger;
    }

    public override void EnsureInitialized()
    {
      myLogger.Debug("SWEA: EnsureInitialized");
    }

    public override void CacheLocked()
    {
      myLogger.Debug("SWEA: CacheLocked");
    }

    public override void CacheNotLocked()
    {
      myLogger.Debug("SWEA: CacheNotLocked");
    }

    public override void CacheIOProblem()
    {
      myLogger.Debug("SWEA: CacheIOProblem");
    }

    public override IProgressIndicator ShowLoadingProgress(string taskName)
    {
      return new ToolProgressIndicator(taskName, myLogger);
    }

    public override void StartAnalyzingChanges()
    {
      if (myStartedAnalyzing)
        return;
      myStartedAnalyzing = true;
      myLogger.OpenBlock(ANALYSING_SOUTION_BLOCK_NAME);
    }

    public override void AnalyzingFile(IProjectFile file)
    {
      myLogger.Info("Analyzing {0}", file.Name);
    }

    public override void AnalyzingFilesCompleted()
    {
      // Without a prior start no block was opened, so completion closes nothing.
      if (!myStartedAnalyzing)
        return;
      myLogger.CloseBlock(ANALYSING_SOUTION_BLOCK_NAME);
    }

    public override void AnalyzingFilesInterrupted()
    {
      myLogger.Debug("SWEA: Solution analysis interrupted");
    }
  }
}
