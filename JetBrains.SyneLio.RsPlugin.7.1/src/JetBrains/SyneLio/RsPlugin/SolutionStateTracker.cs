/*
 * Keeps the open solution in a process-wide singleton: a nested solution component sets it when
 * created and clears it to null when disposed.
 */
using JetBrains.ProjectModel;

namespace JetBrains.SyneLio.RsPlugin
{
  using System;

  class SolutionStateTracker
  {
    public static readonly SolutionStateTracker Instance = new SolutionStateTracker();

    private SolutionStateTracker() {}

    [SolutionComponent]
    private class SolutionComponent : IDisposable
    {
      public SolutionComponent(JetBrains.ProjectModel.ISolution solution)
      {
        Instance.CurrentSolution = solution;
      }

      public void Dispose()
      {
        Instance.CurrentSolution = null;
      }
    }
    
    public ISolution CurrentSolution { get; private set; }
  }
}
