// Stand-in for the other IDE product: the tests handed to a run (those to run even when marked explicit are not told
// apart here: the stand-in runs all it is given).
using System.Collections.Generic;
using System.Linq;

namespace JetBrains.ReSharper.UnitTestFramework
{
  public class UnitTestElements
  {
    public readonly IList<IUnitTestElement> All;

    public UnitTestElements(IEnumerable<IUnitTestElement> elements, IEnumerable<IUnitTestElement> explicitElements)
    {
      All = elements.ToList();
    }
  }
}
