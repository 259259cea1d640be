/*
 * Runs solution-load tasks by posting them to the current thread's dispatcher at Background
 * priority, so each task runs later, after higher-priority work, instead of inline.
 */
using System;
using System.Windows.Threading;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.VsIntegration.ProjectModel;

namespace JetBrains.VsIntegration.DevEleven
{
  [ShellComponent]
  public class VsSolutionLoadTasksScheduler11 : VsSolutionLoadTasksScheduler
  {
    public VsSolutionLoadTasksScheduler11(IShellLocks locks, Lifetime lifetime)
      : base(locks)
    {
    }

    protected override void RunTask(Action actionToExecute)
    {
      Dispatcher.CurrentDispatcher.BeginInvoke(actionToExecute, DispatcherPriority.Background);
    }
  }
}
