// Stand-in (stubs/ReSharperEngine): solution-wide analysis. Loads when the analysis scope setting is the solution; reads the
// solution's C# files (not generated, not excluded) into the file images cache (the usage checker: which names each file
// declares and uses) and keeps the solution-wide inspections' issues of each file in the issue set.
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Application.Settings;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.DataContext;
using JetBrains.ReSharper.Daemon.UsageChecking;
using JetBrains.ReSharper.ProjectModel;
using JetBrains.ReSharper.Psi;
using JetBrains.ReSharper.Psi.GeneratedCode;
using JetBrains.Util;

namespace JetBrains.ReSharper.Daemon.SolutionAnalysis
{
  [SolutionComponent]
  public class SolutionAnalysisService
  {
    /// <summary>Where a daemon run for global warnings finds the solution's usage checker.</summary>
    public static readonly Key<GlobalUsageChecker> UsageCheckerInDaemonProcessKey = new Key<GlobalUsageChecker>("UsageCheckerInDaemonProcess");

    private readonly ISolution mySolution;
    private readonly SolutionAnalysisManager myManager;
    private readonly SolutionAnalysisIndicator myIndicator;
    private readonly ISettingsStore mySettingsStore;
    private GlobalUsageChecker myUsageChecker;
    private bool myAnalyzing;

    public SolutionAnalysisService(ISolution solution, SolutionAnalysisManager manager, SolutionAnalysisIndicator indicator, ISettingsStore settingsStore)
    {
      mySolution = solution;
      myManager = manager;
      myIndicator = indicator;
      mySettingsStore = settingsStore;
    }

    public bool Loaded { get; private set; }

    public bool Load()
    {
      myIndicator.EnsureInitialized();
      Loaded = mySettingsStore.GetValue(mySolution.ToDataContext(), HighlightingSettingsAccessor.AnalysisEnabled) == AnalysisScope.SOLUTION;
      return Loaded;
    }

    /// <summary>Starts an empty file images cache; false when the analysis is not loaded.</summary>
    public bool InitializeFileImagesCache()
    {
      if (!Loaded)
        return false;
      myUsageChecker = new GlobalUsageChecker();
      myIndicator.CacheNotLocked();
      return true;
    }

    /// <summary>The usage checker filled by the analysis (null before the file images cache is initialized).</summary>
    [CanBeNull] public GlobalUsageChecker UsageChecker { get { return myUsageChecker; } }

    [NotNull]
    public IEnumerable<IProjectFile> GetFilesToAnalyze([NotNull] IInterruptable interruptable)
    {
      var excluded = DaemonExcludedFilesManager.GetInstance(mySolution);
      var result = new List<IProjectFile>();
      foreach (var project in mySolution.GetAllProjects())
      {
        foreach (var file in project.GetAllProjectFiles(file => file.ToSourceFile() != null && !file.IsGeneratedFile() && !excluded.IsToSkip(file)))
        {
          if (interruptable.IsInterrupted)
          {
            myIndicator.AnalyzingFilesInterrupted();
            return result;
          }
          result.Add(file);
        }
      }
      return result;
    }

    public void AnalyzeInvisibleFile([NotNull] IProjectFile file)
    {
      var sourceFile = file.ToSourceFile();
      if (sourceFile == null || myUsageChecker == null)
        return;
      if (!myAnalyzing)
      {
        myAnalyzing = true;
        myIndicator.StartAnalyzingChanges();
      }
      myIndicator.AnalyzingFile(file);
      var text = new CSharpText(sourceFile.GetText());
      myUsageChecker.SetFile(file, text);
      myManager.StoreAnalysis(file, text);
    }

    public void AllFilesAnalyzed()
    {
      myAnalyzing = false;
      myIndicator.AnalyzingFilesCompleted();
    }
  }
}
