/*
 * Combines two NUnit filters so a suite or test case passes only when both accept it; the second
 * constructor argument is checked first, and the first only if that one passes.
 */
using System;
using NUnit.Core;

namespace JetBrains.SyneLio.NUnitLauncher
{
  [Serializable]
  public class AndFilter : IFilter
	{
    readonly IFilter mySubFilter;
    readonly IFilter myFilter;

    public AndFilter(IFilter subFilter, IFilter filter)
    {
      mySubFilter = subFilter;
      myFilter = filter;
    }

    public bool Exclude
    {
      get
      {
        return false;
      }
    }

    public bool Pass(TestSuite suite)
    {
      return myFilter.Pass(suite) && mySubFilter.Pass(suite);
    }

    public bool Pass(TestCase test)
    {
      return myFilter.Pass(test) && mySubFilter.Pass(test);
    }
  }
}
