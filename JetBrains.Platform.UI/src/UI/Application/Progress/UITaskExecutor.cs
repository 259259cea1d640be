/*
 * Shell component that hands out task executors from the switching implementation, either
 * free-threaded or bound to the primary thread.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application.Progress;
using JetBrains.Application;

namespace JetBrains.UI.Application.Progress
{
  [ShellComponent]
  public class UITaskExecutor
  {
    readonly UITaskExecutorSwitchingImplementation mySwitchingImplementation;

    public UITaskExecutor([NotNull] UITaskExecutorSwitchingImplementation switchingImplementation)
    {
      if (switchingImplementation == null) throw new ArgumentNullException("switchingImplementation");
      mySwitchingImplementation = switchingImplementation;
    }

    [NotNull]
    public ITaskExecutor FreeThreaded
    {
      // Each access calls CreateExecutor again, with free thread affinity and null as its second
      // argument.
      get { return mySwitchingImplementation.CreateExecutor(TaskThreadAffinity.Free, null); }
    }

    [NotNull]
    public ITaskExecutor SingleThreaded
    {
      // Same as FreeThreaded, but with tasks bound to the primary thread.
      get { return mySwitchingImplementation.CreateExecutor(TaskThreadAffinity.Primary, null); }
    }
  }
}
