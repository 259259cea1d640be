/*
 * Inverts another ordering strategy's class selection; ForAllOtherTests returns the wrapped
 * strategy, so negating twice gives back the original, and IsEmpty is always false.
 */
using System;

namespace JetBrains.SyneLio.NUnitLauncher
{
  [Serializable]
  public class NotStrategy: ITestOrderingStrategy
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
      get { return false;  }
    }

    public bool RunClass(string name)
    {
      return !myStrategy.RunClass(name);
    }
  }
}
