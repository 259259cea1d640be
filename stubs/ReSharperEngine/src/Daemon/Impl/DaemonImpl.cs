// Stand-in (stubs/ReSharperEngine): the solution's background daemon. It holds the interrupt flag of daemon runs and can be
// suspended (nested: it runs again when the last suspension ends).
using System;
using JetBrains.DataFlow;
using JetBrains.ProjectModel;

namespace JetBrains.ReSharper.Daemon.Impl
{
  [SolutionComponent]
  public class DaemonImpl
  {
    private int mySuspendCount;

    public bool InterruptFlag { get; set; }

    public bool IsSuspended
    {
      get { return mySuspendCount > 0; }
    }

    public IDisposable Suspend()
    {
      mySuspendCount++;
      return Disposable.CreateAction(() => mySuspendCount--);
    }
  }
}
