/*
 * Runs code inspections over a set of project files and writes the issues it finds to a report
 * file. Run can first perform solution-wide analysis on every file that the analysis service
 * reports as needing it. It then passes inspection to a dedicated worker thread and pumps the
 * dispatcher until that thread shuts down. On that thread, the daemon is suspended and, under a
 * read lock, up to three passes feed one list through a locking consumer delegate: stored
 * solution-wide results, global warnings, and per-file local inspections. The list is then written
 * out under a read lock, together with the inspect scope and the product version.
 */
#region

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Progress;
using JetBrains.CommandLine.Common.Logging;
using JetBrains.CommandLine.Common.Progress;
using JetBrains.DataFlow;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Daemon;
using JetBrains.ReSharper.Daemon.Impl;
using JetBrains.ReSharper.Daemon.SolutionAnalysis;
using JetBrains.ReSharper.Daemon.SolutionAnalysis.IssuesSerializer;
using JetBrains.ReSharper.Daemon.UsageChecking;
using JetBrains.ReSharper.Psi;
using JetBrains.Threading;
using JetBrains.UI.Application.Progress;
using JetBrains.Util;

#endregion

namespace JetBrains.CommandLine.InspectCode
{
	[SolutionComponent]
	public class InspectCodeRunner
	{
		#region Fields

		[NotNull] readonly Lifetime myLifetime;
		[NotNull] readonly IShellLocks myShellLocks;
		[NotNull] readonly WorkerThreadShop myWorkerThreadShop;
		[NotNull] readonly IApplicationDescriptor myAppDescriptor;

		[NotNull] readonly IToolLogger myLogger;
		[NotNull] readonly ITaskExecutorFactory myTaskExecutorFactory;
		[NotNull] readonly SolutionAnalysisService myAnalysisService;
		[NotNull] readonly SolutionAnalysisManager myAnalysisManager;
		[NotNull] readonly IssuesReportWriter myReportWriter;
		[NotNull] readonly DaemonImpl myDaemon;
		[NotNull] readonly UsageCheckingServiceManager myUsageCheckingServiceManager;

		#endregion

		public InspectCodeRunner(Lifetime lifetime, IShellLocks shellLocks, WorkerThreadShop workerThreadShop, IApplicationDescriptor appDescriptor,
			IToolLogger logger, ITaskExecutorFactory taskExecutorFactory, SolutionAnalysisService analysisService, SolutionAnalysisManager analysisManager,
			IssuesReportWriter reportWriter, DaemonImpl daemon, UsageCheckingServiceManager usageCheckingServiceManager)
		{
			myLifetime = lifetime;
			myShellLocks = shellLocks;
			myWorkerThreadShop = workerThreadShop;
			myAppDescriptor = appDescriptor;
			myLogger = logger;
			myTaskExecutorFactory = taskExecutorFactory;
			myAnalysisService = analysisService;
			myReportWriter = reportWriter;
			myDaemon = daemon;
			myUsageCheckingServiceManager = usageCheckingServiceManager;
			myAnalysisManager = analysisManager;
		}

		#region Impl
		/// <summary>
		/// The solution-wide pass runs first and to completion, so its analysis is finished before
		/// the global passes inside the inspection task begin. When runSolutionWideAnalysis is
		/// false, only local inspections run.
		/// </summary>
		public void Run([NotNull] IEnumerable<IProjectModelElement> inspectScope, [NotNull] IProjectFile[] files, [NotNull] FileSystemPath outputFile, bool runSolutionWideAnalysis)
		{
			if (runSolutionWideAnalysis)
				ExecuteSWEA();

			var issues = RunInspectionsInSeparateThread(files, runSolutionWideAnalysis);
			WriteIssuesToFile(inspectScope, outputFile, issues);
		}
		
		void WriteIssuesToFile(IEnumerable<IProjectModelElement> inspectScope, FileSystemPath outputFile, ICollection<IIssue> issues)
		{
			myLogger.Debug("Writing report to {0}", outputFile);
			// The report is written inside the reentrancy guard and under a read lock, so the
			// report writer reads the project model and issues while the lock is held.
			myShellLocks.ReentrancyGuard.Execute("InspectCodeRunner.ExecuteSWEA", 
				() => myShellLocks.ExecuteWithReadLock(() =>
					outputFile.WriteTextStream(sw => myReportWriter.WriteReport(sw, inspectScope, issues, myAppDescriptor.ProductVersion))));
		}

		void ExecuteSWEA()
		{
			// The task cannot be cancelled. Its progress indicator is passed through the
			// reentrancy guard and read lock to ExecuteSWEAUnderProgress.
			myTaskExecutorFactory.CreateExecutor().ExecuteTask("Run Solution-wide analysis", TaskCancelable.No,
				progress => myShellLocks.ReentrancyGuard.Execute("InspectCodeRunner.ExecuteSWEA", () => 
					myShellLocks.ExecuteWithReadLock(() => 
						ExecuteSWEAUnderProgress(progress))));
		}

		void ExecuteSWEAUnderProgress(IProgressIndicator progress)
		{
			// The 12 units break down as follows: 1 for loading the service, 1 for the file images
			// cache, and 10 handed to the sub-progress that covers per-file analysis.
			progress.StartStop(12, "Run Solution-wide analysis", () =>
			{
				myLogger.Debug("Starting SWEA");
				progress.CurrentItemText = "Loading analysis service";
				// The service is loaded only if it is not already loaded. A failed load is only
				// logged, and the steps below still run.
				if (!myAnalysisService.Loaded)
				{
					myLogger.Debug("Analysis service was not loaded. Let's do it now!");
					var result = myAnalysisService.Load();
					myLogger.Debug("Analysis service {0}", result ? "loaded" : "NOT loaded");
				}
				progress.Advance(1);
				
				progress.CurrentItemText = "Loading caches";
				myLogger.Debug("Initializing FileImagesCache");
				var initializationResult = myAnalysisService.InitializeFileImagesCache();
				myLogger.Debug("FileImagesCache initialization result - {0}", initializationResult);
				progress.Advance(1);

				// The daemon's interrupt flag is cleared for the duration of file analysis. Its
				// previous value is restored in the finally block, even if analysis throws.
				var daemonInterruptFlag = myDaemon.InterruptFlag;
				myDaemon.InterruptFlag = false;
				try
				{
					var subProgress = progress.CreateSubProgress(10);

					myLogger.Debug("Analysing files");
					// The files are materialized into a list so their count can size the
					// sub-progress. For example, 40 files become 40 steps that together map onto
					// the parent's 10 units.
					var filesToAnalyse = myAnalysisService.GetFilesToAnalyze(NullInterruptable.Instance).AsList();
					subProgress.StartStop(filesToAnalyse.Count, "Analysing files", () =>
					{
						foreach (var file in filesToAnalyse)
						{
							subProgress.CurrentItemText = string.Format("Analysing {0}", file.Name);
							myAnalysisService.AnalyzeInvisibleFile(file);
							subProgress.Advance(1);
						}
					});
				}
				finally
				{
					myDaemon.InterruptFlag = daemonInterruptFlag;
				}
				myLogger.Debug("All files analysied");
				// AllFilesAnalyzed is called only when every file was analysed without an
				// exception, because it sits outside the try block.
				myAnalysisService.AllFilesAnalyzed();
			});
		}

		/// <summary>
		/// A worker thread bound to myLifetime receives the inspection job followed by a shutdown
		/// request, so it stops after that one job. JetDispatcher.Run pumps the calling thread,
		/// with no practical timeout, until IsShutDown becomes true. Only after that is the issues
		/// list returned.
		/// </summary>
		ICollection<IIssue> RunInspectionsInSeparateThread(ICollection<IProjectFile> files, bool runSolutionWideAnalysis)
		{
			var issues = new List<IIssue>();

			var runInspectionThread = myWorkerThreadShop.Create(myLifetime, "RunInspection");
			runInspectionThread.BeginInvoke("RunInspection", () =>
				issues.AddRange(RunInspections(files, runSolutionWideAnalysis)));
			runInspectionThread.BeginInvokeShutdown();

			myLogger.Debug("Waiting for inspections execution to complete");
			JetDispatcher.Run(() => !runInspectionThread.IsShutDown, TimeSpan.MaxValue, bThrowOnTimeout: true);
			myLogger.Debug("Inspections execution completed");

			return issues;
		}

		IEnumerable<IIssue> RunInspections(ICollection<IProjectFile> files, bool runSolutionWideAnalysis)
		{
			var result = new List<IIssue>();
			// The consumer locks the list so the inspection passes can call it from any thread.
			// CollectGlobalInspectionResults, for instance, calls it inside
			// RunOperationFromNonPrimaryThread.
			Action<IssuePointer> issueConsumer = issue =>
			{
				lock (result)
				{
					result.Add(issue);
				}
			};
			myTaskExecutorFactory.CreateExecutor().ExecuteTask(
				"Run inspections",
				TaskCancelable.No,
				progress => RunInspectionsUnderProgress(files, runSolutionWideAnalysis, progress, issueConsumer));

			return result;
		}

		void RunInspectionsUnderProgress(ICollection<IProjectFile> files, bool runSolutionWideAnalysis, IProgressIndicator progress, Action<IssuePointer> issueConsumer)
		{
			// The daemon stays suspended for all passes. Taking and releasing the write lock with
			// an empty body waits until other lock holders are done, before the interrupt flag is
			// cleared and the read lock is taken.
			using (myDaemon.Suspend())
			{
				using (myShellLocks.UsingWriteLock())
				{
				}
				myDaemon.InterruptFlag = false;

				using (myShellLocks.UsingReadLock())
				{
					// Each pass gets its own sub-progress. The stored global results and global
					// warnings come before the local inspections.
					progress.StartStop(runSolutionWideAnalysis ? 3 : 2, "Run inspections", () =>
					{
						if (runSolutionWideAnalysis)
						{
							CollectGlobalInspectionResults(files.AsArray(), issueConsumer, progress.CreateSubProgress());
							RunGlobalWarningInspections(files, issueConsumer, progress.CreateSubProgress());
						}

						RunLocalInspections(files, issueConsumer, progress.CreateSubProgress());
					});
				}
			}
		}

		static void RunLocalInspections(IEnumerable<IProjectFile> files, Action<IssuePointer> issueConsumer, IProgressIndicator progress)
		{
			// Project files that do not map to a source file are dropped. Each remaining file is
			// highlighted as a visible document, and its issues go to issueConsumer.
			var sourceFiles = files.Select(file => file.ToSourceFile()).WhereNotNull().AsArray();

			progress.StartStop(sourceFiles.Length, "Run local inspections", () =>
			{
				foreach (var sourceFile in sourceFiles)
				{
					progress.CurrentItemText = string.Format("Inspecting {0}", sourceFile.DisplayName);
					new InspectCodeDaemon(sourceFile, DaemonProcessKind.VISIBLE_DOCUMENT, issueConsumer).DoHighlighting();

					progress.Advance(1);
				}
			});
		}

		void RunGlobalWarningInspections(IEnumerable<IProjectFile> files, Action<IssuePointer> issueConsumer, IProgressIndicator progress)
		{
			var globalUsageChecker = myAnalysisService.UsageChecker;
			// Only files accepted by GlobalAnalysisFileFilter are inspected. Each daemon receives
			// the analysis service's usage checker under UsageCheckerInDaemonProcessKey before
			// highlighting.
			var sourceFiles = files.Where(GlobalAnalysisFileFilter).Select(file => file.ToSourceFile()).WhereNotNull().AsArray();

			progress.StartStop(sourceFiles.Length, "Run global warnings", () =>
			{
				foreach (var sourceFile in sourceFiles)
				{
					progress.CurrentItemText = string.Format("Analysing {0}", sourceFile.DisplayName);

					var highlighter = new InspectCodeDaemon(sourceFile, DaemonProcessKind.GLOBAL_WARNINGS, issueConsumer);
					highlighter.CustomData.PutData(SolutionAnalysisService.UsageCheckerInDaemonProcessKey, globalUsageChecker);
					highlighter.DoHighlighting();

					progress.Advance(1);
				}
			});
		}

		/// <summary>
		/// Returns true only for a valid file that has a source file, where at least one of its
		/// possible PSI languages has a usage-checking service that supports unused-declaration
		/// checks for it.
		/// </summary>
		bool GlobalAnalysisFileFilter(IProjectFile file)
		{
			if (!file.IsValid())
				return false;

			var sourceFile = file.ToSourceFile();
			return sourceFile != null && sourceFile.GetAllPossiblePsiLanguages().Any(lang => myUsageCheckingServiceManager.GetService(lang).GetUnusedDeclarationsSupported(sourceFile));
		}

		/// <summary>
		/// For each file, the file is first reanalysed if settings changed. Then every stored issue
		/// for it is cloned into clonedIssues, and issueConsumer receives a pointer to that clone's
		/// slot rather than to the issue set's array.
		/// </summary>
		void CollectGlobalInspectionResults(IProjectFile[] files, Action<IssuePointer> issueConsumer, IProgressIndicator progress)
		{
			var issueSet = myAnalysisManager.IssueSet;
			progress.StartStop(files.Count(), "Collect global inspection results", () =>
			{
				foreach (var file in files)
				{
					var sourceFile = file.ToSourceFile();
					// Files without a source file are labelled by their project file name.
					progress.CurrentItemText = string.Format("Processing {0}", sourceFile != null ? sourceFile.DisplayName : file.Name);

					myAnalysisManager.ReanalyzeIfSettingsChanged(file);
					var allIssues = issueSet.AllIssues;
					var fileCopy = file;
					allIssues.RunOperationFromNonPrimaryThread(() =>
					{
						var issues = allIssues.GetIssues(fileCopy);
						var clonedIssues = new IssueData[issues.Count];
						int i = 0;
						foreach (var issue in issues)
						{
							clonedIssues[i] = issue.Array[issue.Index].Clone();
							issueConsumer(new IssuePointer(clonedIssues, i, issue.FileWrapper, null));
							i++;
						}
					});
					progress.Advance(1);
				}
			});
		}
		#endregion
	}
}
