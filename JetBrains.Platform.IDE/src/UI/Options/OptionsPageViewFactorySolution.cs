/*
 * Registers, for the solution component's lifetime, an options page view factory entry built on
 * the parent component container, with priority 0.1.
 */
using JetBrains.Application.Components;
using JetBrains.DataFlow;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.DataContext;
using JetBrains.UI.Options;

namespace JetBrains.IDE.UI.Options
{
  [SolutionComponent]
  public sealed class OptionsPageViewFactorySolution
  {
    private static readonly double Priority = 0.1;

    public OptionsPageViewFactorySolution(Lifetime lifetime, ISolution solution, IComponentContainer containerParent, OptionsPageViewFactoryManager optionsPageViewFactoryManager)
    {
      // The predicate accepts only data contexts whose SOLUTION data is this solution; == on the
      // interface type compares references, so an equal but distinct instance does not match.
      optionsPageViewFactoryManager.Factories.Add(lifetime, new OptionsPageViewFactoryManager.FactoryEntry(containerParent, Priority, 
        dc => dc.GetData(DataConstants.SOLUTION) == solution));
    }
  }
}
