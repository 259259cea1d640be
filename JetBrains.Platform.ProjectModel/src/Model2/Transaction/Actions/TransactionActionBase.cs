/*
 * Shared base for transaction actions: keeps the shell locks and maps a project item to the
 * project or solution file that a change touches.
 */
using JetBrains.Application;

namespace JetBrains.ProjectModel.Model2.Transaction.Actions
{
  public abstract class TransactionActionBase
  {
    private readonly IShellLocks myLocks;

    protected TransactionActionBase(IShellLocks locks)
    {
      myLocks = locks;
    }

    public IShellLocks Locks
    {
      get { return myLocks; }
    }

    /// <summary>
    /// Returns the owning project's file, falling back to the solution file when there is no
    /// project or the project has no file. A null or invalid item gives null.
    /// </summary>
    protected IProjectFile GetAffectedProject(IProjectItem item)
    {
      if (item != null && item.IsValid())
      {
        var project = item.GetProject();

        if (project != null)
          return project.ProjectFile ?? item.GetSolution().SolutionFile;
        else
          return item.GetSolution().SolutionFile;
      }

      return null;
    }

    protected IProjectFile GetAffectedSolution(IProjectItem item)
    {
      if (item != null && item.IsValid())
        return item.GetSolution().SolutionFile;

      return null;
    }
  }
}
