/*
 * Ordering strategy that runs every class whose name is not in the given started set.
 * ForAllOtherTests returns a NotStrategy that runs exactly those names.
 */
using System;
using System.Collections;
using JetBrains.SyneLio.NUnitCommon;

namespace JetBrains.SyneLio.NUnitLauncher
{
  [Serializable]
  public class ForAllOtherOrderingStrategy : ITestOrderingStrategy
  {
    private readonly TestNamesSet myStartedTests;

    public ForAllOtherOrderingStrategy(ArrayList startedTestNames)
    {
      myStartedTests = new TestNamesSet(startedTestNames);
    }

    public ITestOrderingStrategy ForAllOtherTests()
    {
      return new NotStrategy(this);
    }

    public bool IsEmpty
    {
      get { return false; }
    }

    public bool RunClass(string name)
    {
      return !myStartedTests.Contains(name);
    }
  }
}
