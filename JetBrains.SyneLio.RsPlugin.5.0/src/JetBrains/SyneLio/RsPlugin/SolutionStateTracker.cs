/*
 * Holds the open solution in a process-wide singleton so code such as RsFacade can reach it
 * without the solution's component container. The nested solution component sets CurrentSolution
 * in AfterSolutionOpened and clears it in BeforeSolutionClosed.
 */
using JetBrains.Application;
using JetBrains.ComponentModel;
using JetBrains.ProjectModel;

// ReSharper disable once CheckNamespace

namespace JetBrains.SyneLio.RsPlugin
{
  internal class SolutionStateTracker
  {
    public static readonly SolutionStateTracker Instance = new SolutionStateTracker();

    private SolutionStateTracker()
    {
    }

    /// <summary>
    /// Null while no solution is open. The setter is private, so only code inside this class, such
    /// as the nested component, can change it.
    /// </summary>
    public ISolution CurrentSolution { get; private set; }

    [SolutionComponentImplementation]
    // ReSharper disable once ClassNeverInstantiated.Local
    private class SolutionComponent : ISolutionComponent
    {
      private readonly ISolution mySolution;

      public SolutionComponent(ISolution solution)
      {
        mySolution = solution;
      }

      public void Dispose()
      {
      }

      public void Init()
      {
      }

      public void AfterSolutionOpened()
      {
        Instance.CurrentSolution = mySolution;
      }

      public void BeforeSolutionClosed()
      {
        Instance.CurrentSolution = null;
      }
    }
  }
}
