/*
 * Wraps a progress indicator so that each change to it runs through the dispatcher of the given
 * threading object rather than on the caller's thread. The setters, Advance, Start and Stop each
 * go through Dispatcher.Invoke with their own name. IsCanceled, the TaskName getter and Dispose
 * reach the inner indicator directly from whatever thread calls them.
 */
using JetBrains.Application.Progress;
using JetBrains.DataFlow;
using JetBrains.Threading;

namespace JetBrains.Application.ExceptionReport
{
  public class UIProgressIndicatorWrapper : IProgressIndicator
  {
    readonly IProgressIndicator myProgressIndicator;
    readonly IThreading myThreading;

    public UIProgressIndicatorWrapper(IProgressIndicator progressIndicator, IThreading threading)
    {
      myProgressIndicator = progressIndicator;
      myThreading = threading;
    }

    public void Dispose()
    {
      myProgressIndicator.Dispose();
    }

    public string CurrentItemText
    {
      set
      {
        myThreading.Dispatcher.Invoke("PI.SetCurrentItemText", () => myProgressIndicator.CurrentItemText = value);
      }
    }

    public bool IsCanceled
    {
      get { return myProgressIndicator.IsCanceled; }
    }

    public string TaskName
    {
      get { return myProgressIndicator.TaskName; }
      set { myThreading.Dispatcher.Invoke("PI.SetTaskName", () => myProgressIndicator.TaskName = value); }
    }
    
    public void Advance(double units)
    {
      myThreading.Dispatcher.Invoke("PI.Advance", () => myProgressIndicator.Advance(units));
    }

    public void Start(int totalWorkUnits)
    {
      myThreading.Dispatcher.Invoke("PI.Start", () => myProgressIndicator.Start(totalWorkUnits));
    }

    public void Stop()
    {
      myThreading.Dispatcher.Invoke("PI.Stop", () => myProgressIndicator.Stop());
    }
  }
}
