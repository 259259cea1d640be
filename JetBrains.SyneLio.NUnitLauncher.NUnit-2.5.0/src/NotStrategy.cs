/*
 * Ordering strategy that inverts another: RunClass negates the wrapped answer. ForAllOtherTests
 * returns the wrapped strategy, so inverting twice gives back the original.
 */
using System;
using JetBrains.SyneLio.NUnitCommon;

namespace JetBrains.SyneLio.NUnitLauncher
{
  [Serializable]
  public class NotStrategy : ITestOrderingStrategy
  {
    private readonly ITestOrderingStrategy myStrategy;

    public NotStrategy(ITestOrderingStrategy strategy)
    {
      myStrategy = strategy;
    }

    public ITestOrderingStrategy ForAllOtherTests()
    {
      return myStrategy;
    }

    public bool IsEmpty
    {
      get { return false; }
    }

    public bool RunClass(string name)
    {
      return !myStrategy.RunClass(name);
    }
  }
}
