/*
 * Holds the shell-wide, observable collection of solutions, exposed read-only as IViewable.
 * Solution returns the first entry, or null when the collection is empty.
 */
using System.Linq;
using JetBrains.Application;
using JetBrains.DataFlow;

namespace JetBrains.ProjectModel
{
  [ShellComponent]
  public class SolutionsManager
  {
    private readonly ViewableCollection<ISolution> mySolutions;

    public IViewable<ISolution> Solutions => mySolutions;

    public ISolution Solution => mySolutions.FirstOrDefault();

    public SolutionsManager(Lifetime lifetime)
    {
      mySolutions = new ViewableCollection<ISolution>(lifetime);
    }
  }
}
