using JetBrains.DataFlow;

namespace JetBrains.UI.Application.Progress
{
  // The condition defines where a task's processing can be started.
  public enum TaskThreadAffinity
  {
    // The task will be only started on the master thread.
    Primary,

    // The task will be only started on a background thread.
    Free
  }
}
