/*
 * Runs the daemon highlighting pass on a single source file and turns the resulting highlightings
 * into solution-analysis issues. The constructor fixes the process kind and the issue consumer and
 * looks up the settings store and the solution analysis manager. DoHighlighting then binds
 * settings to the file's data context, builds the issues and passes each one to the consumer as an
 * IssuePointer made from the issue array, an index and the file wrapper.
 */
using System;
using JetBrains.Application;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Store.Implementation;
using JetBrains.DocumentModel;
using JetBrains.ProjectModel.DataContext;
using JetBrains.ReSharper.Daemon;
using JetBrains.ReSharper.Daemon.Impl;
using JetBrains.ReSharper.Daemon.Impl.ProjectModelWrapper;
using JetBrains.ReSharper.Daemon.SolutionAnalysis;
using JetBrains.ReSharper.Psi;

namespace JetBrains.CommandLine.InspectCode
{
  public class InspectCodeDaemon : DaemonProcessBase
  {
    private readonly DaemonProcessKind myDaemonProcessKind;
    private readonly Action<IssuePointer> myIssueConsumer;
    private readonly SettingsStore mySettingsStore;
    private readonly SolutionAnalysisManager mySolutionAnalysisManager;

    public InspectCodeDaemon(IPsiSourceFile sourceFile, DaemonProcessKind daemonProcessKind, Action<IssuePointer> issueConsumer)
      : base(sourceFile, null)
    {
      myDaemonProcessKind = daemonProcessKind;
      myIssueConsumer = issueConsumer;

      mySettingsStore = PlatformObsoleteStatics.Instance.GetComponent<SettingsStore>();
      mySolutionAnalysisManager = SolutionAnalysisManager.GetInstance(Solution);
    }

    public void DoHighlighting()
    {
      DoHighlighting(myDaemonProcessKind, context =>
      {
        var file = SourceFile.ToProjectFile();
        // Source files that have no project file produce no issues.
        if (file == null)
          return;
        var boundSettingsStore = mySettingsStore.BindToContext(file.ToDataContext(), true);
        var issues = mySolutionAnalysisManager.BuildIssues(context.HighlightingsToAdd, file, boundSettingsStore, out IProjectFileWrapper fileWrapper);
        // Locking on the consumer delegate makes daemons that share it call it one at a time.
        lock (myIssueConsumer)
          for (var index = 0; index < issues.Length; index++)
            myIssueConsumer(new IssuePointer(issues, index, fileWrapper));
      });
    }

    /// <summary>
    /// The pass never reports an interruption, treats every range as invalidated and always asks
    /// for full rehighlighting, so each file is analysed whole.
    /// </summary>
    public override bool InterruptFlag { get { return false; } }
    public override bool IsRangeInvalidated(DocumentRange range) { return true; }
    public override bool FullRehighlightingRequired { get { return true; } }
  }
}
