/*
 * Records a change to one assembly as a delta in the project model's change tree. Propagate wraps
 * it straight in a SUBTREE SolutionChange for the assembly's solution, with no delta in between,
 * and visitors reach it through VisitAssemblyDelta.
 */
using System.Collections.Generic;
using JetBrains.ProjectModel.Model2.Assemblies.Interfaces;

namespace JetBrains.ProjectModel
{
  public class AssemblyChange : ProjectModelChange
  {
    public AssemblyChange(IList<ProjectModelChange> deltas, IAssembly assembly, ProjectModelChangeType changeType)
      : base(deltas, assembly, changeType)
    {
    }
    /// <summary>
    /// Passes the base class's EMPTY_DELTAS for an assembly change that has no child deltas.
    /// </summary>
    public AssemblyChange(IAssembly assembly, ProjectModelChangeType changeType)
      : this(EMPTY_DELTAS, assembly, changeType)
    {
    }

    public IAssembly Assembly { get { return (IAssembly) ProjectModelElement; } }

    protected override string ElementPath { get { return Assembly.AssemblyName.FullName; } }
    protected override string ElementDescription { get { return "assembly"; } }

    public override void Accept(IProjectModelChangeDeltaVisitor visitor)
    {
      visitor.VisitAssemblyDelta(this);
    }

    public override ProjectModelChange Propagate()
    {
      return new SolutionChange(new ProjectModelChange[] { this }, ProjectModelElement.GetSolution(), ProjectModelChangeType.SUBTREE);
    }

    protected override string GetExtendedDump()
    {
      return string.Empty;
    }
  }
}
