/*
 * Shows progress on the taskbar button, either tracked from a progress model for a lifetime or set
 * directly as a state.
 */
using JetBrains.Application.Progress;
using JetBrains.DataFlow;

namespace JetBrains.UI.TaskBar
{
  public interface ITaskBarManager
  {
    void AddProgress(Lifetime lifetime, IProgressIndicatorModel indicatorModel);

    void SetProgressState(TaskBarProgressState state);
  }
}
