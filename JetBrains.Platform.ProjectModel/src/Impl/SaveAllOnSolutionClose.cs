/*
 * When a solution is about to close, saves all in-memory changes for it and lets the result of
 * that save decide whether the close may go ahead.
 */
using JetBrains.Application;
using JetBrains.Application.Components;

namespace JetBrains.ProjectModel.Impl
{
  [ShellComponent(ProgramConfigurations.ALL_TOOLS)]
  public class SaveAllOnSolutionClose : IQuerySolutionCloseHandler
  {
    private readonly InMemoryChangeManager myMemoryChangeManager;

    public SaveAllOnSolutionClose(InMemoryChangeManager memoryChangeManager)
    {
      myMemoryChangeManager = memoryChangeManager;
    }

    public bool QuerySolutionClose(ISolution solution)
    {
      return myMemoryChangeManager.SaveAll(solution, true);
    }
  }
}
