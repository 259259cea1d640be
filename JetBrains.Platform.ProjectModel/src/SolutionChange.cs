/*
 * Root delta for a solution. Propagate returns the instance itself, which ends the upward chains
 * that item, reference and assembly deltas build.
 */
using System.Collections.Generic;
using JetBrains.ProjectModel;
using JetBrains.Util;

namespace JetBrains.ProjectModel
{
  public class SolutionChange : ProjectModelChange
  {
    public SolutionChange(IList<ProjectModelChange> childrenDeltas, ISolution solution, ProjectModelChangeType changeType)
      : base(childrenDeltas, solution, changeType)
    {
    }

    protected override void CollectAffectedSolutionFiles(JetHashSet<IProjectFile> affectedSolutionFiles)
    {
      // Here only a change to the solution's own properties marks the solution file as affected.
      if (IsPropertiesChanged)
      {
        var solutionFile = GetSolutionFile();
        if (solutionFile != null) affectedSolutionFiles.Add(solutionFile);
      }
    }

    public override ProjectModelChange Propagate()
    {
      return this;
    }

    public override void Accept(IProjectModelChangeDeltaVisitor visitor)
    {
      visitor.VisitSolutionDelta(this);
    }

    protected override string ElementPath
    {
      get
      {
        var solution = GetSolution();
        return solution.Name;
      }
    }

    protected override string ElementDescription
    {
      get { return "solution"; }
    }
  }
}
