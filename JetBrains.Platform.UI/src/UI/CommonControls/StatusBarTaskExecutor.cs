/*
 * Runs one task on the calling thread while a StatusBarProgressIndicator shows its progress.
 * ExecuteTask creates the indicator on the dispatcher and binds it to the Disposables lifetime, so
 * the model's fraction and step name flow into it. Dispose terminates that lifetime on the
 * dispatcher, which releases the indicator and its bindings. Dispose is called when IsCanceled
 * changes and again after the task returns or throws. StateProperty lets each instance run only
 * once.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.CommonControls;
using JetBrains.DataFlow;
using JetBrains.UI.RichText;
using JetBrains.UI.Resources;
using JetBrains.Util;
using JetBrains.Application.Progress;
using JetBrains.Threading;
using JetBrains.UI.Application.Progress;
using static JetBrains.UI.Options.Helpers.Controls;
using JetBrains.UI.Icons;
using JetBrains.UI.StatusBar;
using WindowsFormsIntegration=System.Windows.Forms.Integration;


namespace JetBrains.UI.CommonControls
{
  /// <summary>
  /// Task executor that shows progress on a status bar.
  /// </summary>
  [Obsolete("Task executors are modal, this one does not seem to be. Just create a status-based progress and make use of it.")]
  public class StatusBarTaskExecutor : ITaskExecutor, IDisposable
  {
    [NotNull]
    private readonly ProgressIndicator myProgressIndicator;

    [NotNull]
    private readonly IProgressIndicatorModel myProgressIndicatorMarshalled;

    [NotNull]
    private readonly IThreading myThreading;

    [NotNull]
    private readonly IThemedIconManager myThemedIconManager;

    [NotNull]
    private readonly IStatusBar myStatusBar;

    [NotNull] private readonly IApplicationDescriptor myApplicationDescriptor;

    private static readonly bool OptionTrace = Defines.IsModeAssert && false;

    #region ITaskExecutor Members

    /// <summary>
    /// Only raises the flag; the task must observe it, and the IsCanceled subscription then
    /// disposes the UI.
    /// </summary>
    public void Cancel()
    {
      myProgressIndicator.IsCanceled.Value = true;
    }

    public bool ExecuteTask(string name, TaskCancelable cancelable, Action<IProgressIndicator> task)
    {
      // Any state other than Unstarted is refused, and nothing sets it back, so an instance cannot
      // be reused.
      if (StateProperty.Value != ExecutionState.Unstarted)
        throw new InvalidOperationException(
          "Cannot start a task on this task executor because it has already been used up.");

      StateProperty.Value = ExecutionState.Running;

      ((IProgressIndicator) myProgressIndicator).TaskName = name;
      // The indicator is created on the dispatcher thread and fed from the marshalled model.
      myThreading.Dispatcher.Invoke(
        "Attach UI", () => AttachUi(myProgressIndicatorMarshalled, myThemedIconManager, myStatusBar, myApplicationDescriptor));
      myProgressIndicator.IsCanceled.Change.Advise_RaisingFront(this.Dispose);
      try
      {
        // The cookie is pushed only around the task call and is popped even when the task throws.
        using (UITaskExecutorRun.PushProgressCanceledInterruptableCookie(myProgressIndicator, TaskThreadAffinity.Primary))
          task(myProgressIndicator);
      }
      catch (Exception ex)
      {
        // A failure counts as cancellation, so the method returns false; cancellation exceptions
        // are not logged.
        myProgressIndicator.IsCanceled.Value = true;

        if (!ex.ContainsProcessCancelledException())
          Logger.LogException(ex);
      }

      Dispose();

      // True only if the task completed without being cancelled and without throwing.
      return !myProgressIndicator.IsCanceled.Value;
    }

    #endregion

    public void Dispose()
    {
      myThreading.Dispatcher.Invoke(
        "Dispose", () => Disposables.Terminate());
    }

    /// <summary>
    /// Everything is bound to Disposables, so ending that lifetime releases the indicator and both
    /// bindings.
    /// </summary>
    private void AttachUi([NotNull] IProgressIndicatorModel progressIndicatorModel, IThemedIconManager themedIconManager, IStatusBar statusBar, IApplicationDescriptor applicationDescriptor)
    {
      var indicator = new StatusBarProgressIndicator(Disposables, themedIconManager, statusBar, applicationDescriptor);

      progressIndicatorModel.Fraction.FlowInto(this.Disposables, indicator.Value);
      progressIndicatorModel.StepName.FlowInto(this.Disposables, indicator.Text);
      indicator.IsVisible.SetValue(this.Disposables, true);
    }

    private readonly Property<ExecutionState> StateProperty = new Property<ExecutionState>("StateProperty", ExecutionState.Unstarted);

    private enum ExecutionState
    {
      Unstarted,
      Running,
      Finished
    }

    /// <summary>
    /// Our lifetime. Will always end.
    /// </summary>
    private readonly ObsoleteLifetimeAndDefinitionAtTheSameTime Disposables =
      (ObsoleteLifetimeAndDefinitionAtTheSameTime)Lifetimes.Define(EternalLifetime.Instance, "StatusBarTaskExecutor").EnsureEverTerminated_FreeThreaded("StatusBarTaskExecutor");
  }
}
