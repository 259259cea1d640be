/*
 * Holds the currently open solution in a process-wide singleton. A nested solution component sets
 * it when created and clears it on disposal.
 */
using System;
using JetBrains.Application;
using JetBrains.ProjectModel;

namespace JetBrains.SyneLio.RsPlugin
{
    internal class SolutionStateTracker
    {
        public static readonly SolutionStateTracker Instance = new SolutionStateTracker();
        private SolutionStateTracker() { }

        public ISolution CurrentSolution { get; private set; }

        /// <summary>
        /// Created per solution, it keeps CurrentSolution in step with the solution's lifetime; the
        /// value is null when no solution is open.
        /// </summary>
        [SolutionComponent]
        private class SolutionComponent : IDisposable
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
