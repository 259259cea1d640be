/*
 * Restricts the run to fixtures whose full name the ordering strategy accepts, then applies an
 * optional sub-filter. Other suites and test cases always pass the name check, so only fixtures
 * can be cut by the strategy.
 */
using System;
using NUnit.Core;

namespace JetBrains.SyneLio.NUnitLauncher
{
  [Serializable]
  public class StrategyFilter : IFilter
	{
    readonly ITestOrderingStrategy myStrategy;
    readonly IFilter mySubFilter;

    public StrategyFilter(ITestOrderingStrategy strategy, IFilter subFilter)
    {
      myStrategy = strategy;
      // A null sub-filter means no restriction beyond the strategy.
      mySubFilter = subFilter;
    }

    #region Implementation of IFilter

    public bool Exclude
    {
      get
      {
        return false;
      }
    }

    public bool Pass(TestSuite suite)
    {
      return MatchName(suite) && (mySubFilter == null || mySubFilter.Pass(suite));
    }

    public bool Pass(TestCase test)
    {
      return MatchName(test) && (mySubFilter == null || mySubFilter.Pass(test));
    }

    private bool MatchName(ITest test)
    {
      if (test is TestFixture)
      {
        return myStrategy.RunClass(test.FullName);
      }
      return true;
    }
    #endregion
  }
}
