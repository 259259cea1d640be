/*
 * Holds the currently open solution for code outside solution scope, set by a nested solution
 * component when it is created and cleared when it is disposed.
 */
using JetBrains.ProjectModel;

namespace JetBrains.SyneLio.RsPlugin
{
  internal class SolutionStateTracker
  {
    public static readonly SolutionStateTracker Instance = new SolutionStateTracker();

    private SolutionStateTracker()
    {}

    public ISolution CurrentSolution { get; private set; }

    /// <summary>
    /// Created with each solution, so CurrentSolution follows whichever solution the container
    /// built last.
    /// </summary>
    [SolutionComponent]
    private class SolutionComponent: System.IDisposable
    {
      public SolutionComponent(ISolution solution)
      {
        Instance.CurrentSolution = solution;
      }

      public void Dispose()
      {
        Instance.CurrentSolution = null;
      }
    }
  }
}
