/*
 * Selects test classes whose names are not in the started list; ForAllOtherTests wraps it in
 * NotStrategy, whose RunClass inverts the result and so selects only the started classes.
 */
using System;
using System.Collections;
using JetBrains.SyneLio.NUnitCommon;

namespace JetBrains.SyneLio.NUnitLauncher
{
  [Serializable]
  public class ForAllOtherOrderingStrategy: ITestOrderingStrategy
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
      get { return false;  }
    }

    public bool RunClass(string name)
    {
      return !myStartedTests.Contains(name);
    }
  }
}
