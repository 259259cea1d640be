/*
 * Per-solution component that, while its lifetime lasts, answers ComponentContainerForFactoring
 * with a wrapper around this solution's own component container. It answers only for contexts
 * whose SOLUTION is this very instance, so with several solutions open each rule serves only its
 * own contexts.
 */
using JetBrains.Application.Components;
using JetBrains.Application.DataContext;
using JetBrains.DataFlow;

namespace JetBrains.ProjectModel.DataContext
{
  [SolutionComponent]
  public class ProjectModelPerSolutionDataRules
  {
    public ProjectModelPerSolutionDataRules(Lifetime lifetime, DataContexts contexts, ISolution solutionMy, IComponentContainer containerSolution)
    {
      contexts.RegisterDataRule(lifetime, "SolutionComponentContainerForFactoring", JetBrains.Application.DataContext.DataConstants.ComponentContainerForFactoring, dc =>
                                                                                                                                  {
                                                                                                                                    var solution = dc.GetData(DataConstants.SOLUTION);
                                                                                                                                    // A reference check, so a context with no solution
                                                                                                                                    // or with another solution gets null from this rule.
                                                                                                                                    if (!ReferenceEquals(solution, solutionMy)) return null;
                                                                                                                                    return new ComponentContainerForFactoring(containerSolution);
                                                                                                                                  } );
    }
  }
}
