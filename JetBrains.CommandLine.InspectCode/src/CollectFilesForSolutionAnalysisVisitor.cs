/*
 * Gathers project files for solution-wide analysis as a recursive project walk reaches them. A
 * file is kept only if the caller's filter accepts it, it is not generated, and one of its source
 * files has a daemon behavior that runs in solution analysis.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Daemon;
using JetBrains.ReSharper.Psi;
using JetBrains.ReSharper.Psi.GeneratedCode;

namespace JetBrains.CommandLine.InspectCode
{
  public class CollectFilesForSolutionAnalysisVisitor : RecursiveProjectVisitor
  {
    private readonly List<IProjectFile> myFiles = new List<IProjectFile>();
    private readonly Predicate<IProjectFile> myFilter;

    public CollectFilesForSolutionAnalysisVisitor(Predicate<IProjectFile> filter)
    {
      myFilter = filter;
    }

    public List<IProjectFile> Files { get { return myFiles; } }

    public override void VisitProjectFile(IProjectFile projectFile)
    {
      // A file with no source files fails the Any check and is skipped.
      if (!myFilter(projectFile) ||
          projectFile.IsGeneratedFile() ||
          !projectFile.ToSourceFiles().SelectMany(file => file.GetLanguageSpecificDaemonBehaviors()).Any(behavior => behavior.RunInSolutionAnalysis))
        return;
      myFiles.Add(projectFile);
    }
  }
}
