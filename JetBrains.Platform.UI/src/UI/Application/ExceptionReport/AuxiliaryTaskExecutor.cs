/*
 * Runs one task with its progress shown in a host window, and limits that window to one active
 * executor at a time. An executor moves from Unstarted to Running when its task starts, and to
 * Finished when its lifetime is terminated on Dispose. ExecuteTask disposes the executor when the
 * run ends, so each executor is used exactly once. The nested Manager creates executors whose
 * attach callback feeds the progress model into a TaskProgressControl. It records the active
 * executor and clears it when that executor's Disposing signal fires.
 */
using System;
using System.Windows.Forms;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.Threading;

namespace JetBrains.UI.Application.ExceptionReport
{
  using JetBrains.Annotations;
  using JetBrains.Application.Progress;
  using JetBrains.UI.Application.Progress;
  using StandardPreconditions = JetBrains.DataFlow.StandardPreconditions;

  public class AuxiliaryTaskExecutor : ITaskExecutor, IDisposable
  {
    public enum ExecutionState
    {
      Unstarted,
      Running,
      Finished
    }

    public readonly IProperty<ExecutionState> StateProperty;

    /// <summary>
    /// Passed on to UITaskExecutorRun.Run together with the progress indicator. The Manager's
    /// version connects the model to its progress control for the given lifetime and returns the
    /// owner window handle.
    /// </summary>
    [NotNull]private readonly Func<Lifetime, IProgressIndicatorModel, IntPtr> myAttachUI;
    [NotNull]private readonly ProgressIndicator myProgressIndicator;
    private readonly TaskThreadAffinity myTaskThreadAffinity;
    [NotNull] private readonly LifetimeDefinition myLifetimeDefinition;
    [NotNull] private readonly IWin32Window myParentWindow;
    [NotNull] private readonly IThreading myThreading;
    /// <summary>
    /// Fired after the lifetime has been terminated, so subscribers already see the Finished state;
    /// the Manager uses it to release its slot.
    /// </summary>
    public readonly ISimpleSignal Disposing = new SimpleSignal(nameof(Disposing));

    public AuxiliaryTaskExecutor(TaskThreadAffinity taskThreadAffinity, [NotNull] Func<Lifetime, IProgressIndicatorModel, IntPtr> funcAttachUi, IWin32Window parentWindow, IThreading threading)
    {
      if (funcAttachUi == null)
        throw new ArgumentNullException(nameof(funcAttachUi));
      myTaskThreadAffinity = taskThreadAffinity;
      myAttachUI = funcAttachUi;
      myParentWindow = parentWindow;
      myThreading = threading;
      // Rooted in the eternal lifetime, so it ends only when Dispose terminates it.
      myLifetimeDefinition = Lifetimes.Define(EternalLifetime.Instance, $"{nameof(AuxiliaryTaskExecutor)}");
      myProgressIndicator = new ProgressIndicator(myLifetimeDefinition.Lifetime);
      this.StateProperty = new Property<ExecutionState>(myLifetimeDefinition.Lifetime, nameof(StateProperty), ExecutionState.Unstarted).EnsureThisThread<ExecutionState>();
      // Any disposed executor reports Finished, including one whose task never started.
      myLifetimeDefinition.Lifetime.AddAction(() => StateProperty.Value = ExecutionState.Finished);
    }

    /// <summary>
    /// Only sets the IsCanceled flag on the shared progress indicator model.
    /// </summary>
    public void Cancel()
    {
      ((IProgressIndicatorModel)myProgressIndicator).IsCanceled.Value = true;
    }

    /// <summary>
    /// The executor is single-use: a second call, or a call after Dispose, throws because the state
    /// is no longer Unstarted.
    /// </summary>
    public bool ExecuteTask(string name, TaskCancelable cancelable, Action<IProgressIndicator> task)
    {
      if (StateProperty.Value != ExecutionState.Unstarted)
        throw new InvalidOperationException(String.Format("Cannot start a task on this task executor because it has already been used up."));
      // Disposing here runs whether Run returns or throws, which ends the lifetime, sets Finished
      // and fires Disposing.
      using (this)
      {
        StateProperty.Value = ExecutionState.Running;
        return UITaskExecutorRun.Run(myTaskThreadAffinity, task, myAttachUI, myProgressIndicator, myParentWindow, myThreading);
      }
    }

    public void Dispose()
    {
      myLifetimeDefinition.Terminate();
      Disposing.Fire();
    }

    /// <summary>
    /// Hands out executors one at a time and tracks the executor that is currently active.
    /// </summary>
    public class Manager : IDisposable
    {
      [NotNull]
      public TaskProgressControl ProgressControl { get; private set; }

      public Manager([NotNull] TaskProgressControl progressControl)
      {
        if (progressControl == null)
          throw new ArgumentNullException(nameof(progressControl));
        this.ProgressControl = progressControl;
        // Field initializers have already run, so both fields exist here; terminating
        // myDisposables in Dispose also disposes the property.
        myDisposables.Add(CurrentExecutorProperty);
      }

      /// <summary>
      /// Writable only with myReadonlyCookie. That static field is set before any instance is
      /// constructed, even though it is declared after this field.
      /// </summary>
      public readonly IProperty<AuxiliaryTaskExecutor> CurrentExecutorProperty = new Property<AuxiliaryTaskExecutor>(nameof(CurrentExecutorProperty)).EnsureThisThread<AuxiliaryTaskExecutor>().EnsureReadonly(myReadonlyCookie);

      private static readonly StandardPreconditions.ReadonlyToken myReadonlyCookie = new StandardPreconditions.ReadonlyToken("AuxTaskExecManager");

      /// <summary>
      /// Creates an executor.
      /// </summary>
      public AuxiliaryTaskExecutor CreateExecutor(TaskThreadAffinity threadAffinity, [NotNull] IWin32Window ownerWindow)
      {
        if (ownerWindow == null)
          throw new ArgumentNullException(nameof(ownerWindow));
        // Only one executor can be active; the slot is freed when the current one is disposed.
        if (CurrentExecutorProperty.Value != null)
          throw new InvalidOperationException("Another executor is currently active");
        // The fraction, task name and step name flow into the control only for the lifetime passed
        // in by the run.
        var executor = new AuxiliaryTaskExecutor(threadAffinity, (lifetime, model) =>
        {
          model.Fraction.FlowInto(lifetime, ProgressControl.Fraction);
          model.Name.FlowInto(lifetime, ProgressControl.TaskName);
          model.StepName.FlowInto(lifetime, ProgressControl.ItemText);
          return ownerWindow.Handle;
        }, ownerWindow, PlatformObsoleteStatics.Instance.GetComponent<IThreading>());

        CurrentExecutorProperty.SetValue(executor, myReadonlyCookie);
        // Clearing the slot on Disposing allows the next CreateExecutor call once the current task
        // has ended.
        executor.Disposing.Advise(() => CurrentExecutorProperty.SetValue(null, myReadonlyCookie));
        return executor;
      }

      private readonly ObsoleteLifetimeAndDefinitionAtTheSameTime myDisposables = (ObsoleteLifetimeAndDefinitionAtTheSameTime)Lifetimes.Define(EternalLifetime.Instance, "Manager").EnsureEverTerminated_FreeThreaded("Manager");

      public void Dispose()
      {
        myDisposables.Terminate();
      }
    }
  }
}
