// Stand-in (stubs/ReSharperEngine): one daemon run over a source file: runs the inspections of the run's kind on the file's
// text and commits their findings. A run stops (ProcessCancelledException) when its interrupt flag is raised; unless a
// full rehighlighting is required, only findings in invalidated ranges are committed.
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application.Progress;
using JetBrains.DocumentManagers;
using JetBrains.DocumentModel;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Daemon.SolutionAnalysis;
using JetBrains.ReSharper.Psi;
using JetBrains.Util;

namespace JetBrains.ReSharper.Daemon
{
  public abstract class DaemonProcessBase
  {
    private readonly IPsiSourceFile mySourceFile;
    private readonly IDocument myDocument;
    private readonly UserDataHolder myCustomData = new UserDataHolder();

    /// <param name="document">The document shown for the file; null: the project file's document.</param>
    protected DaemonProcessBase([NotNull] IPsiSourceFile sourceFile, [CanBeNull] IDocument document)
    {
      mySourceFile = sourceFile;
      myDocument = document ?? sourceFile.ToProjectFile().GetDocument();
    }

    [NotNull] public IPsiSourceFile SourceFile { get { return mySourceFile; } }

    [NotNull] public IDocument Document { get { return myDocument; } }

    [NotNull] public ISolution Solution { get { return mySourceFile.ToProjectFile().GetSolution(); } }

    /// <summary>Data the run's inspections read (e.g. the solution's usage checker for global warnings).</summary>
    [NotNull] public UserDataHolder CustomData { get { return myCustomData; } }

    public abstract bool InterruptFlag { get; }
    public abstract bool IsRangeInvalidated(DocumentRange range);
    public abstract bool FullRehighlightingRequired { get; }

    protected void DoHighlighting(DaemonProcessKind kind, [NotNull] Action<DaemonCommitContext> committer)
    {
      var text = new CSharpText(myDocument.GetText());
      IEnumerable<HighlightingInfo> found;
      if (kind == DaemonProcessKind.GLOBAL_WARNINGS)
      {
        var usageChecker = myCustomData.GetData(SolutionAnalysisService.UsageCheckerInDaemonProcessKey);
        found = usageChecker == null ? Enumerable.Empty<HighlightingInfo>() : Inspections.RunGlobal(text, usageChecker);
      }
      else
        found = Inspections.RunLocal(text);

      var highlightings = new List<HighlightingInfo>();
      foreach (var info in found)
      {
        if (InterruptFlag)
          throw new ProcessCancelledException();
        if (FullRehighlightingRequired || IsRangeInvalidated(new DocumentRange(myDocument, info.Range)))
          highlightings.Add(info);
      }
      committer(new DaemonCommitContext(highlightings));
    }
  }
}
