/*
 * Runs the command-line inspection end to end and turns the outcome into an exit code. Run reads
 * the settings, then opens the solution under a write lock. It then either dumps the project
 * model, or builds the scope (the whole solution, or named and wildcard projects) and collects
 * inspectable files under read locks. It rejects solutions with unresolved assembly references and
 * hands the scope and files to the solution's InspectCodeRunner. Expected failures travel as
 * InspectCodeException and become exit code 1, and the finally block closes all open solutions on
 * every path through the try.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Progress;
using JetBrains.CommandLine.Common.Logging;
using JetBrains.CommandLine.InspectCode.Settings;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Psi.GeneratedCode;
using JetBrains.ProjectModel.Model2.Assemblies.Interfaces;
using JetBrains.ProjectModel.Model2.References;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.CommandLine.Common;

namespace JetBrains.CommandLine.InspectCode
{
  [ShellComponent]
  public class InspectCode
  {
    /// <summary>
    /// Each asterisk in a requested project name becomes the regex .* in Match; names without it
    /// are looked up exactly.
    /// </summary>
    private const string PROJECT_NAME_WILDCARD_CHAR = "*";

    [NotNull] private readonly IThreading myInvocator;
    [NotNull] private readonly IShellLocks myShellLocks;
    [NotNull] private readonly ISolutionManager mySolutionManager;
    [NotNull] private readonly IToolLogger myLogger;
    [NotNull] private readonly IInspectCodeSettings mySettings;

    public InspectCode([NotNull] IThreading invocator,
      [NotNull] IShellLocks shellLocks, [NotNull] ISolutionManager solutionManager,
      [NotNull] IToolLogger logger,
      IInspectCodeSettings settings)
    {
      myInvocator = invocator;
      myShellLocks = shellLocks;
      mySolutionManager = solutionManager;
      myLogger = logger;
      mySettings = settings;
    }

    /// <summary>
    /// Returns 0 on success or after a successful model dump, and 1 on invalid settings, a failed
    /// dump or an InspectCodeException; other exceptions propagate, though solutions are still
    /// closed.
    /// </summary>
    public int Run()
    {
      // Null, not an empty array, tells CollectInspectionsScope to inspect the whole solution.
      string[] specificProjects = null;
      if (mySettings.IncludedProjects.Length > 0)
        specificProjects = mySettings.IncludedProjects;

      if (mySettings.Debug)
      {
        myLogger.Info("Enabled verbose output");
        myLogger.LogDebug = true;
      }

      var runSolutionWideAnalysis = true;
      if (mySettings.NoSolutionWideAnalysis)
      {
        myLogger.Info("Disabled solution-wide analysis");
        runSolutionWideAnalysis = false;
      }
      else
        myLogger.Info("Solution-wide analysis is enabled");

      string error;
      // Validation runs after the log flags are applied but before the try, so invalid settings
      // return without opening or closing any solution.
      if (!mySettings.IsValid(out error))
      {
        myLogger.Error(error);
        return 1;
      }

      try
      {
        // Open solution.
        var solution = OpenSolution(new FileSystemPath(Directory.GetCurrentDirectory()).Combine(mySettings.SolutionFile));

        if (mySettings.DumpProjectModel)
        {
          FileSystemPath file = null;
          var isDumped = false;
          // The dump runs under the write lock and reports back through captured locals; success
          // needs both a true result and a path set through the ref argument.
          ExecuteWithWriteLock("DumpProjectModelToFile", delegate { isDumped = DumpUtils.DumpProjectModelToFile(solution, ref file); });
          if (isDumped && file != null)
          {
            myLogger.Info("Dumped project model to file {0}", file.QuoteIfNeeded());
            return 0;
          }
          myLogger.Error("Failed to dump project model.");
          return 1;
        }

        // Collect inspections scope.
        var scopeElements = CollectInspectionsScope(solution, specificProjects).AsArray();
        // AsArray materializes the scope once, so the check and the runner see the same elements;
        // the scope is empty when every named project is missing and no wildcard matches.
        if (scopeElements.IsEmpty())
          throw new InspectCodeException("No items to inspect were found.");

        // Collect files to inspect.
        var files = CollectFilesToInspect(solution, scopeElements).AsArray();
        // An empty list means every file was dropped by the exclusion manager, the generated-code
        // check or the lack of a solution-analysis behavior.
        if (files.IsEmpty())
          throw new InspectCodeException("No files to inspect were found.");

        // Check for unresolved references.
        CheckForUnresolvedReferences(solution);

        // Run InspectCodeRunner.
        solution.GetComponent<InspectCodeRunner>().Run(scopeElements, files, mySettings.OutputFile, runSolutionWideAnalysis);
        return 0;
      }
      catch (InspectCodeException ex)
      {
        myLogger.Error(ex.Message);
        return 1;
      }
      finally
      {
        // Closing runs even after an error, so the solution manager is left with no open
        // solutions.
        CloseAllSolutions();
      }
    }

    [NotNull]
    private ISolution OpenSolution(FileSystemPath solutionFilePath)
    {
      myLogger.Info("Opening solution {0}", solutionFilePath);
      ISolution solution = null;
      // The delegate writes the captured local, so the solution is only available once
      // ExecuteWithWriteLock has returned.
      ExecuteWithWriteLock("IncpectCode.OpenSolution", delegate { solution = mySolutionManager.OpenExistingSolution(solutionFilePath); });
      myLogger.Debug("Solution {0} opened", solutionFilePath);
      return solution;
    }

    private void CloseAllSolutions()
    {
      ExecuteWithWriteLock("IncpectCode.CloseAllSolutions", () =>
      {
        // The solutions are copied to an array first so that closing them does not alter the
        // sequence being enumerated.
        var solutions = mySolutionManager.GetSolutions().AsArray();
        foreach (var solution in solutions)
        {
          myLogger.Debug("Closing solution {0}", solution.SolutionFilePath);
          // Logger.Catch keeps one failing close from stopping the loop, so the remaining
          // solutions are still closed.
          Logger.Catch(() => mySolutionManager.CloseSolution(solution));
          myLogger.Debug("Solution {0} closed", solution.SolutionFilePath);
        }
      });
    }

    /// <summary>
    /// The HashSet removes duplicates: a project named exactly and also matched by a wildcard is
    /// added once. With null names the scope is the solution itself; otherwise it holds only
    /// projects, possibly none.
    /// </summary>
    private IEnumerable<IProjectModelElement> CollectInspectionsScope(ISolution solution, [CanBeNull] string[] specificProjects)
    {
      var result = new HashSet<IProjectModelElement>();
      myLogger.Info("Collecting inspection scope");
      if (specificProjects == null)
      {
        myLogger.Info("Will inspect entire solution");
        result.Add(solution);
      }
      else
      {
        myShellLocks.ExecuteOrQueueReadLock("InspectCode.CollectInspectionsScope", delegate
        {
          // Entries are split by the asterisk: Core.* goes to the patterns, Core.Tests to the
          // exact names.
          var projectNames = EnumerableExJet.ToHashSet(specificProjects.Where(projectName => !projectName.Contains(PROJECT_NAME_WILDCARD_CHAR)));
          var projectNameWildCards = EnumerableExJet.ToHashSet(specificProjects.Where(projectName => projectName.Contains(PROJECT_NAME_WILDCARD_CHAR)));

          foreach (var projectName in projectNames)
          {
            var project = solution.GetProjectByName(projectName);
            // A missing exact name is only a warning; the run fails later only if the whole scope
            // is empty.
            if (project == null)
              myLogger.Warn("Can't find project by name {0}", projectName);
            else
              result.Add(project);
          }

          foreach (var project in solution.GetAllProjects().Where(project => projectNameWildCards.Any(wildcard => Match(project.Name, wildcard))))
            result.Add(project);
        });
        // For example, two matched projects A and B log "Will inspect 2 projects: A; B".
        if (!result.IsEmpty())
          myLogger.Info("Will inspect {0} {1}: {2}", result.Count, result.CountIs(1) ? "project" : "projects", result.AggregateString("; ", (StringBuilder sb, IProjectModelElement element) => sb.Append(element.Name)));
      }
      myLogger.Debug("Inspection scope collected");
      return result;
    }

    private void ExecuteWithWriteLock(string name, Action action)
    {
      // The shell write lock is taken inside the threading reentrancy guard, under the given name.
      myInvocator.ReentrancyGuard.Execute(name, () => myShellLocks.ExecuteWithWriteLock(action));
    }

    /// <summary>
    /// Only the asterisk is translated; other characters keep their regex meaning and the pattern
    /// is unanchored, so Core* matches Core, Core.Tests and MyCore.
    /// </summary>
    private static bool Match([NotNull] string name, [NotNull] string wildcard)
    {
      return Regex.IsMatch(name, wildcard.Replace(PROJECT_NAME_WILDCARD_CHAR, ".*"));
    }

    private IEnumerable<IProjectFile> CollectFilesToInspect(ISolution solution, IEnumerable<IProjectModelElement> scope)
    {
      var daemonExcludedFilesManager = DaemonExcludedFilesManager.GetInstance(solution);
      // The filter passes files the daemon exclusion manager does not skip; the generated-file and
      // behavior checks happen in the visitor.
      var visitor = new CollectFilesForSolutionAnalysisVisitor(delegate(IProjectFile file) { return !daemonExcludedFilesManager.IsToSkip(file); });

      myShellLocks.ExecuteOrQueueReadLock("InspectCode.CollectFilesToInspect", () =>
      {
        myLogger.Debug("Collecting files in specified projects.");
        foreach (var element in scope)
        {
          element.Accept(visitor);
        }
      });
      return visitor.Files;
    }

    private void CheckForUnresolvedReferences(ISolution solution)
    {
      // Each pair holds an unresolved assembly name and the name of the project referencing it.
      var unresolvedReferences = new List<Pair<string, string>>();
      myShellLocks.ExecuteOrQueueReadLock("InspectCodeRunner.CheckForUnresolvedReferences", delegate
      {
        foreach (var project in solution.GetAllProjects())
        {
          foreach (var reference in project.GetAssemblyReferences())
            if (!reference.IsResolved())
              unresolvedReferences.Add(Pair.Of(reference.Name, project.Name));
        }
      });
      // For example, an unresolved Foo in project App adds the line "assembly 'Foo' in project
      // 'App'" under the header; several entries are joined with newlines.
      if (!unresolvedReferences.IsEmpty())
        throw new InspectCodeException("Solution has unresolved references:\n" + unresolvedReferences.Select(pair => string.Format("assembly '{0}' in project '{1}'", pair.First, pair.Second)).AggregateString(System.Environment.NewLine));
    }
  }

  /// <summary>
  /// Marks expected failures, which Run logs as errors and turns into exit code 1.
  /// </summary>
  public class InspectCodeException : ApplicationException
  {
    public InspectCodeException(string message)
      : base(message)
    {
    }
  }
}
