/*
 * Makes the solution given to this component available under DataConstants.SOLUTION in data
 * contexts. It registers two rules for the given lifetime, one for ambient selection and one at
 * application level. Both ignore their input and return that same solution.
 */
using JetBrains.Application.DataContext;
using JetBrains.DataFlow;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.DataContext;
using DataConstants = JetBrains.ProjectModel.DataContext.DataConstants;

namespace JetBrains.VsIntegration.ProjectModel.DataContexts
{
  [SolutionComponent]
  public class VSSolutionDataRule
  {
    public VSSolutionDataRule(Lifetime lifetime, JetBrains.Application.DataContext.DataContexts contexts, ISolution solution)
    {
      contexts.RegisterDataRule(lifetime, new AmbientSelectionDataRule<ISolution>("SolutionManagersCurrentSolution",
        DataConstants.SOLUTION, _ => solution));

      contexts.RegisterDataRule(lifetime, new AmbientApplicationDataRule<ISolution>("SolutionManagersCurrentSolution",
        DataConstants.SOLUTION, _ => solution));
    }
  }
}
