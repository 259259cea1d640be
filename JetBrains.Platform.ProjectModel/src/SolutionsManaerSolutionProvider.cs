/*
 * Adds the solution to the shell-level SolutionsManager collection, with the entry tied to this
 * component's lifetime.
 */
using JetBrains.Application.Components;
using JetBrains.DataFlow;

namespace JetBrains.ProjectModel
{
  [SolutionComponent]
  public class SolutionsManaerSolutionProvider
  {
    public SolutionsManaerSolutionProvider(Lifetime lifetime, ISolution solution, SolutionsManager solutionsManager)
    {
      ((ViewableCollection<ISolution>)solutionsManager.Solutions).Add(lifetime, solution);
    }
  }
}
