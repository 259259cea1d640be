/*
 * Mirrors running progress indicators on the taskbar button. AddProgress follows the indicator's
 * fraction for a lifetime derived from this component's lifetime and the caller's, and ends that
 * lifetime once the indicator stops. When that lifetime ends, the bar shows full progress and is
 * cleared two seconds later.
 */
using System;
using JetBrains.Application;
using JetBrains.Application.Progress;
using JetBrains.DataFlow;
using JetBrains.Threading;

namespace JetBrains.UI.TaskBar
{
  [ShellComponent]
  public class TaskBarManager : ITaskBarManager
  {
    readonly Lifetime myLifetime;
    readonly IThreading myThreading;

    public TaskBarManager(Lifetime lifetime, IThreading threading)
    {
      myLifetime = lifetime;
      myThreading = threading;
    }

    public void AddProgress(Lifetime lifetime, IProgressIndicatorModel indicatorModel)
    {
      // An indicator that is not running is ignored.
      if (!indicatorModel.IsRunning.Value)
        return;

      var progressLifetimeDefinition = Lifetimes.CreateIntersection2(myLifetime, lifetime);

      progressLifetimeDefinition.Lifetime.AddAction(FinishProgress);

      indicatorModel.Fraction.Change.Advise(progressLifetimeDefinition.Lifetime, UpdateProgress);
      indicatorModel.IsRunning.Change.Advise(progressLifetimeDefinition.Lifetime, args =>
        {
        if (args.HasNew && args.New == false)        
            progressLifetimeDefinition.Terminate();        
        });      
    }

    public void SetProgressState(TaskBarProgressState state)
    {
      Win7TaskBarManager.SetProgressState(state);
    }

    void UpdateProgress(PropertyChangedEventArgs<double> propertyChangedEventArgs)
    {
      if (propertyChangedEventArgs.HasNew)      
        Win7TaskBarManager.SetProgressValue((int) (propertyChangedEventArgs.New*100000), 100000);      
    }

    void FinishProgress()
    {
      try
      {        
        Win7TaskBarManager.SetProgressValue(1, 1);

        // timeout to let user see in taskbar that all tests are finished
        myThreading.QueueAt(myLifetime, "UnitTestStatusPanel.UpdateTaskBar", TimeSpan.FromSeconds(2), DoFinishProgress);
      } catch
      {
        // If queuing fails, the bar is cleared at once.
        DoFinishProgress();
      }
    }

    static void DoFinishProgress()
    {
      Win7TaskBarManager.SetProgressValue(0, 0);
      Win7TaskBarManager.SetProgressState(TaskBarProgressState.NoProgress);
    }
  }
}
