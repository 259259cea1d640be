// Stand-in for the other IDE product: the tests handed to a run, with those to run even when marked explicit.
using System.Collections.Generic;
using System.Linq;

namespace JetBrains.ReSharper.UnitTestFramework
{
  public class UnitTestElements
  {
    public readonly IList<IUnitTestElement> All;
    public readonly IList<IUnitTestElement> Explicit;

    public UnitTestElements(IEnumerable<IUnitTestElement> elements, IEnumerable<IUnitTestElement> explicitElements)
    {
      All = elements.ToList();
      Explicit = (explicitElements ?? Enumerable.Empty<IUnitTestElement>()).ToList();
    }
  }
}
