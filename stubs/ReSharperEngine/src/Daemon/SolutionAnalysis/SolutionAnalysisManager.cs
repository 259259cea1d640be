// Stand-in (stubs/ReSharperEngine): the solution's issue set. Turns a daemon run's findings into issues (with their lines) and
// keeps what solution-wide analysis found in each file, with the file's modification stamps at the time: results of a file
// changed since are computed again.
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application.Settings;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Daemon.Impl.ProjectModelWrapper;
using JetBrains.ReSharper.Psi;

namespace JetBrains.ReSharper.Daemon.SolutionAnalysis
{
  [SolutionComponent]
  public class SolutionAnalysisManager
  {
    private readonly IssueSet myIssueSet = new IssueSet();
    private readonly Dictionary<IProjectFile, KeyValuePair<int, int>> myStamps = new Dictionary<IProjectFile, KeyValuePair<int, int>>();

    [NotNull]
    public static SolutionAnalysisManager GetInstance([NotNull] ISolution solution)
    {
      return solution.GetComponent<SolutionAnalysisManager>();
    }

    [NotNull] public IssueSet IssueSet { get { return myIssueSet; } }

    [NotNull]
    public IssueData[] BuildIssues([NotNull] IEnumerable<HighlightingInfo> highlightings, [NotNull] IProjectFile file, [NotNull] IContextBoundSettingsStore settingsStore, out IProjectFileWrapper fileWrapper)
    {
      fileWrapper = new ProjectFileWrapper(file);
      var sourceFile = file.ToSourceFile();
      var text = new CSharpText(sourceFile == null ? "" : sourceFile.GetText());
      return highlightings
        .OrderBy(info => info.Range.StartOffset)
        .Select(info => new IssueData(info.InspectionId, info.Severity, info.Message, info.Range, text.GetLine(info.Range.StartOffset)))
        .ToArray();
    }

    public void ReanalyzeIfSettingsChanged([NotNull] IProjectFile file)
    {
      KeyValuePair<int, int> stamps;
      lock (myStamps)
        if (!myStamps.TryGetValue(file, out stamps) || stamps.Equals(Stamps(file)))
          return;
      var sourceFile = file.ToSourceFile();
      if (sourceFile != null)
        StoreAnalysis(file, new CSharpText(sourceFile.GetText()));
    }

    /// <summary>Runs the solution-wide inspections on a file's text and keeps their issues for the file.</summary>
    internal void StoreAnalysis([NotNull] IProjectFile file, [NotNull] CSharpText text)
    {
      var issues = Inspections.RunSolutionAnalysis(text)
        .Select(info => new IssueData(info.InspectionId, info.Severity, info.Message, info.Range, text.GetLine(info.Range.StartOffset)))
        .ToArray();
      myIssueSet.AllIssues.SetIssues(file, issues, new ProjectFileWrapper(file));
      lock (myStamps)
        myStamps[file] = Stamps(file);
    }

    private static KeyValuePair<int, int> Stamps(IProjectFile file)
    {
      return new KeyValuePair<int, int>(file.LastInMemoryModificationStamp, file.LastExternalModificationStamp);
    }
  }
}
