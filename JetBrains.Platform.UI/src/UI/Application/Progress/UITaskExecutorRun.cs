/*
 * Runs a progress-reporting task while the calling UI thread stays blocked, then reports whether
 * the task finished without being canceled. RunCore creates a lifetime-scoped indicator and a done
 * flag, attaches progress UI through a caller callback, and then either starts the task from
 * inside a nested loop of invisible modal ModalityForm dialogs or runs it directly. The task is
 * dispatched to the primary dispatcher or to a shared worker thread, and runs under a cookie that
 * polls cancellation and pumps messages. When it ends, the done flag is set back on the primary
 * dispatcher, which closes the modal loop. UITaskExecutorRuns picks a system or custom progress
 * dialog for that UI, and UITaskExecutorSwitchingImplementation builds such executors.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Progress;
using JetBrains.DataFlow;
using StandardPreconditions = JetBrains.DataFlow.StandardPreconditions;
using JetBrains.Interop.WinApi;
using JetBrains.UI.Interop;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.Util.Concurrency;
using JetBrains.Util.Special;

namespace JetBrains.UI.Application.Progress
{
  /// <summary>
  /// Run an operation in an UI thread.
  /// UI thread is blocked until the operation is finished.
  /// </summary>
  public static class UITaskExecutorRun
  {
    // ReSharper disable once InconsistentNaming
    private static readonly StandardPreconditions.ReadonlyToken myReadonlyToken = new StandardPreconditions.ReadonlyToken("UITaskExecutorRun");
    // ReSharper disable once InconsistentNaming
    private static JetDispatcher myFreeAffinityWorker;

// ReSharper disable once InconsistentNaming
    public static bool Run(
      TaskThreadAffinity taskThreadAffinity,
      [NotNull] Action<IProgressIndicator> task, 
      [NotNull] Func<Lifetime, IProgressIndicatorModel, IntPtr> FAttachUi, 
      [NotNull] ProgressIndicator indicator,
      [CanBeNull] IWin32Window parentWindow,
      IThreading threading, 
      bool enforceModalityState = true)
    {
      if (task == null) throw new ArgumentNullException("task");
      if (FAttachUi == null) throw new ArgumentNullException("FAttachUi");
      // Unlike RunCore, this public entry requires an indicator; threading is not checked and is
      // used unguarded later, so it must not be null.
      if (indicator == null) throw new ArgumentNullException("indicator");

      return RunCore(taskThreadAffinity, task, FAttachUi, indicator, parentWindow, threading, enforceModalityState);
    }

// ReSharper disable once InconsistentNaming
    internal static bool RunCore(
// ReSharper disable once InconsistentNaming
      TaskThreadAffinity taskThreadAffinity,
      [NotNull] Action<IProgressIndicator> FTask,
      [NotNull] Func<Lifetime, IProgressIndicatorModel, IntPtr> FAttachUi,
      [CanBeNull] ProgressIndicator progressIndicator,
      [CanBeNull] IWin32Window parentWindow,
      IThreading threading, 
      bool enforceModalityState = true)
    {
      if (FTask == null) throw new ArgumentNullException("FTask");
      if (FAttachUi == null) throw new ArgumentNullException("FAttachUi");

      // Everything below lives on a lifetime that ends when this lambda returns, so the created
      // indicator, the done flag, the attached UI and queued callbacks are torn down once the task
      // is done.
      return Lifetimes.Using(lifetime =>
        {
          {
            if (progressIndicator == null)
              progressIndicator = new ProgressIndicator(lifetime);

            // The flag is tied to the creating thread and can only be written with
            // myReadonlyToken, which is why completion is marshalled back through the primary
            // dispatcher in RunStartTaskCallTaskAction.
            var isDone = new Property<bool>(lifetime, "UITaskExecutor.IsDone").EnsureThisThread().EnsureReadonly(myReadonlyToken);

            // An empty indicator name is replaced with DefaultTaskName so the progress UI always
            // has a caption.
            if (StringUtil.IsEmpty(((IProgressIndicatorModel)progressIndicator).Name.Value))
              ((IProgressIndicatorModel)progressIndicator).Name.Value = DefaultTaskName;

            // Push nested modality loop.
            threading.Dispatcher.AssertAccess();
            if (enforceModalityState)
            {
              // The UI attach and task start are only queued here; they run once ShowDialog below
              // starts pumping messages, so the task begins inside the nested modal loop rather
              // than before it exists.
              JetDispatcher.CurrentDispatcher.BeginInvoke(lifetime,
                "ContinueStartingProgress",
                () =>
                {
                  Run_AttachUI(lifetime, progressIndicator, threading, FAttachUi);
                  RunStartTask(FTask, taskThreadAffinity, progressIndicator, isDone, threading.Dispatcher);
                });

              // Push fake modality window
              ModalityForm modalform = null;
              // Fires on the primary thread when the flag flips to true; modalform is still null
              // if completion comes before the first dialog is created, in which case the while
              // condition alone stops the loop.
              isDone.Change.Advise_RaisingFront(lifetime, () =>
              {
                // Break the loop safely.
                if (modalform != null)
                {
                  modalform.Activate();
                  modalform.Close();
                }
              });
              // Any dialog that closes before the task is done is replaced by a fresh one, so the
              // caller stays blocked until isDone is true.
              while (!isDone.Value)
              {
                using (modalform = new ModalityForm())
                  modalform.ShowDialog();
              }
            }
            else
            {
              // No modality loop
              Run_AttachUI(lifetime, progressIndicator, threading, FAttachUi);
              // Without the modal loop the task body runs synchronously on this thread whatever
              // the affinity, which only picks the message-pumping interval of the cookie; isDone
              // is still set asynchronously through the dispatcher.
              RunStartTaskCallTaskAction(isDone, progressIndicator, taskThreadAffinity, FTask, threading.Dispatcher);
            }
          }

          // True unless the indicator was canceled, either by the user or because the task threw,
          // which also sets IsCanceled.
          return !((IProgressIndicatorModel)progressIndicator).IsCanceled.Value;
        });
    }

    public static string DefaultTaskName
    {
      get { return "Please wait"; }
    }

    [NotNull]
    public static IDisposable PushProgressCanceledInterruptableCookie(IProgressIndicator pi, TaskThreadAffinity threadAffinity)
    {
      var isCanceledCached = false;
      const int nCallsBetweenChecks = 50;
      var nCalls = 0;

      // With Primary affinity the check pumps messages at most every 0.2 s; for other affinities
      // the interval stays zero and pumping is skipped.
      var intervalPump = threadAffinity == TaskThreadAffinity.Primary
        ? TimeSpan.FromSeconds(0.2) // only pump messages in UI threads
        : default(TimeSpan);

      var timeLastPump = DateTime.UtcNow;

      return new InterruptableActivityCookie(new CheckForInterrupt(() =>
      {
        // Off-load intensive checks: the checks are often called many times.
        if (isCanceledCached) 
          return true;
        // Cancellation is read only on every 51st call: calls 1 to 50 see nCalls 0 to 49 and
        // return false, call 51 sees 50, resets the counter and queries the indicator.
        if (nCalls++ < nCallsBetweenChecks)
          return false;

        nCalls = 0;
        // Once cancellation is seen it is cached, so every later call returns true at once without
        // querying the indicator again.
        isCanceledCached = pi.IsCanceled;
        // UI freeze prevention.
        if (intervalPump != default(TimeSpan))
        {
          var time = DateTime.UtcNow;
          // Elapsed time is measured only on these periodic checks, so the real pumping gap can be
          // longer than 0.2 s if the checks are called rarely.
          if ((time - timeLastPump) >= intervalPump)
          {
            JetDispatcher.PumpMessagesOnce();
            timeLastPump = time;
          }
        }
        return isCanceledCached;
      }));
    }

    /// <summary>
    /// Saves the focused window and its parents; on dispose, restores focus to the first of them that still exists.
    /// </summary>
    // ReSharper disable once InconsistentNaming
    private unsafe static IDisposable Run_KeepFocus()
    {
      // Store all windows in the chain that are in focus chain.
      var hwnds = new Queue<IntPtr>();

      var hwndFocused = new IntPtr(User32Dll.GetFocus());
      Logger.LogMessage("[FOCUS] Keep: saved {0:X08}.", (uint)(int)hwndFocused);
      // The chain is walked from the focused window up through its parents, so the queue holds the
      // innermost window first.
      for (var hwnd = hwndFocused; hwnd != IntPtr.Zero; hwnd = Win32Declarations.GetParent(hwnd))
      {
        hwnds.Enqueue(hwnd);
      }
      return Disposable.CreateAction(() =>
      {
        // Windows are tried in saved order and the first one that is still a valid window gets
        // focus; destroyed ones are skipped, and if none survives focus is left unchanged.
        while (hwnds.Count != 0)
        {
          var hwnd = hwnds.Dequeue();
          if (User32Dll.IsWindow(hwnd.ToPointer()) != 0)
          {
            Logger.LogMessage("[FOCUS] Keep: restore-OK {0:X08}.", (uint)(int)hwnd);
            Win32Declarations.SetFocus(hwnd);
            break;
          }
          Logger.LogMessage("[FOCUS] Keep: restore-skip {0:X08}.", (uint)(int)hwnd);
        }
      });
    }

    [NotNull]
    private static JetDispatcher GetTaskAffinedThread(TaskThreadAffinity taskThreadAffinity, JetDispatcher dispatcherPrimary)
    {
      switch (taskThreadAffinity)
      {
        case TaskThreadAffinity.Primary:
          return dispatcherPrimary;
        case TaskThreadAffinity.Free:
          // A single worker thread is shared by all Free-affinity tasks and is created lazily, and
          // created again if its thread has died, on an eternal lifetime so it outlives any one
          // task.
          if (myFreeAffinityWorker == null || !myFreeAffinityWorker.Thread.IsAlive)
          {
            var shop = PlatformObsoleteStatics.Instance.GetComponent<WorkerThreadShop>();
            return myFreeAffinityWorker = shop.Create(EternalLifetime.Instance, "UiTaskExecutorWorker");
          }
          return myFreeAffinityWorker;
        default:
          // Any affinity other than Primary or Free is rejected with an exception.
          throw new InvalidOperationException(string.Format("Invalid thread affinity {0}.", taskThreadAffinity));
      }
    }

    private static void RunStartTask(
      Action<IProgressIndicator> FTask, 
      TaskThreadAffinity taskThreadAffinity, 
      ProgressIndicator progressIndicator,
      IProperty<bool> isDone,
      JetDispatcher dispatcherPrimary)
    {
      // Only queues the task on the chosen dispatcher; RunStartTaskCallTaskAction then reports
      // completion back to dispatcherPrimary.
      GetTaskAffinedThread(taskThreadAffinity, dispatcherPrimary).BeginInvoke("UITaskExecutor.CallTask", () =>
        RunStartTaskCallTaskAction(isDone, progressIndicator, taskThreadAffinity, FTask, dispatcherPrimary));
    }

    private static void RunStartTaskCallTaskAction(IProperty<bool> isDone, ProgressIndicator progressIndicator, TaskThreadAffinity taskThreadAffinity, Action<IProgressIndicator> FTask, JetDispatcher dispatcherPrimary)
    {
      // Guards against starting a task whose run has already been marked done, since isDone can
      // only move from false to true.
      if (isDone.Value)
        throw new InvalidOperationException("The task is about to be called, but IsDone is already true.");

      try
      {
        // The cookie makes interrupt checks inside the task poll this indicator's cancellation
        // and, with Primary affinity, keep the UI responsive.
        using (UITaskExecutorRun.PushProgressCanceledInterruptableCookie(progressIndicator, taskThreadAffinity))
          FTask(progressIndicator);
      }
      catch (Exception exception)
      {
        ((IProgressIndicatorModel)progressIndicator).IsCanceled.Value = true;
        // Any exception is swallowed and turned into cancellation; it is logged only when it is
        // not a process cancellation.
        if (!exception.ContainsProcessCancelledException())
          Logger.LogException(exception);
      }
      finally
      {
        // Always runs, even on failure, so the waiting loop in RunCore ends; the value is set
        // through the primary dispatcher because the flag belongs to that thread and needs the
        // token to be written.
        isDone.BeginSetValue(EternalLifetime.Instance, dispatcherPrimary, true, myReadonlyToken);
      }
    }

    // ReSharper disable once InconsistentNaming
    private static void Run_AttachUI(Lifetime lifetime, IProgressIndicatorModel progressIndicator, IThreading threading, Func<Lifetime, IProgressIndicatorModel, IntPtr> fAttachUi)
    {
      try
      {
        // The callback receives a marshalled wrapper of the indicator rather than the indicator
        // itself, so the UI can watch a model that the task updates from another thread.
        var impl = ProgressIndicatorMarshalled.Create(lifetime, progressIndicator, threading);
        fAttachUi(lifetime, impl);
      }
      catch (Exception exception)
      {
        // A failure to build the progress UI is only logged, so the task still runs without
        // visible progress.
        Logger.LogException("Task executor UI failed to initialize.", exception);
      }
    }

    /// <summary>
    /// Disable all visible windows but ours.
    /// </summary>
    private static void Run_DisableWindowsButOne(Lifetime lifetime, IntPtr hwndModal)
    {
      WindowUtil.PushDisableWindowsButOne(lifetime, hwndModal);
    }

    // ReSharper disable once InconsistentNaming
    private static void Run_PushFocusedWindowState(Lifetime lifetime, IWin32Window parentWindow)
    {
      WindowUtil.PushFocusedWindowState(lifetime, parentWindow);
    }

    private static void Run_WaitUntilDone(Lifetime lifetime, IProperty<bool> isDone)
    {
      // Pumps messages on this thread while isDone is false, with no effective timeout.
      JetDispatcher.Run(isDone.Invert(lifetime), TimeSpan.MaxValue, true);
      JetDispatcher.PumpMessagesOnce(); // let the window processing close
    }


    /// <summary>
    /// Invisible modal window for task execution. This window prevents any changes to active top window.
    /// </summary>
    private class ModalityForm : Form
    {
      private unsafe void* myHwndParent;

      public ModalityForm()
      {
        ShowInTaskbar = false;
      }

      protected override unsafe CreateParams CreateParams
      {
        get
        {
          var result = base.CreateParams;
          // The window that is active when the handle is created becomes the owner of this
          // invisible dialog, and its handle is kept for sizing in OnVisibleChanged.
          myHwndParent = User32Dll.GetActiveWindow();

          result.Parent = new IntPtr(myHwndParent);
          result.Style = unchecked((int) 0x80000000);
          result.Caption = "Modality Frame";

          // WS_EX_LAYERED | WS_EX_TRANSPARENT: don't receive any mouse messages.
          result.ExStyle = 0x00080000 | 0x00000020;
          return result;
        }
      }

      protected override unsafe void OnVisibleChanged(EventArgs e)
      {
        if (Visible)
        {
          // A 10 by 10 rectangle is the fallback when the captured owner is no longer a valid
          // window.
          var rect = new Rectangle {Width = 10, Height = 10};
          if (User32Dll.IsWindow(myHwndParent) != 0)
          {
            rect = User32Dll.Helpers.GetWindowRect(new IntPtr(myHwndParent));
          }
          // The layered window covers the owner's rectangle with a fully transparent fill, so it
          // stays invisible while the modal dialog is open.
          Helpers.ShowLayered(Handle, rect, graphics => GeneralUtil.WithDispose(new SolidBrush(Color.FromArgb(0, 0, 0, 0)), brush => graphics.FillRectangle(brush, rect)));
        }
      }
    }
  }

  /// <summary>
  /// Shell wrapper of <see cref="UITaskExecutorRun"/>
  /// </summary>
  public class UITaskExecutorRuns : ITaskExecutor
  {
    // ReSharper disable once InconsistentNaming
    private readonly TaskThreadAffinity myThreading;
    // ReSharper disable once InconsistentNaming
    private readonly IThreading myInvocator;
    // ReSharper disable once InconsistentNaming
    private readonly IApplicationDescriptor myProduct;
    // ReSharper disable once InconsistentNaming
    private readonly IWin32Window myParentWindow;

    /// <summary>
    /// Create the task executor instance.
    /// </summary>
    /// <param name="threading"></param>
    /// <param name="invocator"></param>
    public UITaskExecutorRuns(TaskThreadAffinity threading, [NotNull] IThreading invocator, [NotNull] IApplicationDescriptor product, IWin32Window parentwin = null)
    {
      if (invocator == null) throw new ArgumentNullException("invocator");
      if (product == null) throw new ArgumentNullException("product");

      myInvocator = invocator;
      // The executor has to be constructed on the dispatcher thread of the given threading object.
      myInvocator.Dispatcher.AssertAccess();
      myThreading = threading;
      myProduct = product;
      myParentWindow = parentwin;
    }

    /// <summary>
    /// Returns true if the system progress dialog should be used.
    /// </summary>
    private static bool IsUsingSystemProgressDialog
    {
      get
      {
        // The system dialog is chosen only when the OS major version is 6 or higher and the
        // process is not in a terminal server session; otherwise the custom dialog is used.
        return Environment.OSVersion.Version.Major >= 6
          && !SystemInformation.TerminalServerSession;
      }
    }

    [NotNull]
    private static void OnAttachProgressWindowUI(
      [NotNull] Lifetime lifetime,
      [NotNull] string name,
      [NotNull] IProgressIndicatorModel indicator,
      TaskCancelable taskcancelable,
      [NotNull] IThreading invocator,
      [NotNull] IApplicationDescriptor product,
      [CanBeNull] IWin32Window parentwin)
    {
      if (IsUsingSystemProgressDialog)
      {
        OnAttachProgressWindowUI_SystemDialog(lifetime, name, indicator, taskcancelable, invocator, parentwin);
      }
      else
      {
        OnAttachProgressWindowUI_CustomDialog(name, indicator, taskcancelable, lifetime, product, parentwin);
      }
    }

    [NotNull]
    private static void OnAttachProgressWindowUI_CustomDialog(
      [NotNull] string name,
      [NotNull] IProgressIndicatorModel indicator,
      TaskCancelable taskcancelable,
      [NotNull] Lifetime DisposablesUI, 
      [NotNull] IApplicationDescriptor product,
      [CanBeNull] IWin32Window parentwin)
    {
      // An empty name is rejected as well as a null one, because it becomes the dialog caption.
      if (StringUtil.IsEmpty(name)) throw new ArgumentNullException("name");
      if (indicator == null) throw new ArgumentNullException("indicator");
      if (DisposablesUI == null) throw new ArgumentNullException("DisposablesUI");
      if (product == null) throw new ArgumentNullException("product");

      bool cancancel;
      // Only No and Yes are valid; any other value, for example a cast integer, throws before a
      // dialog is built.
      switch (taskcancelable)
      {
        case TaskCancelable.No:
          cancancel = false;
          break;
        case TaskCancelable.Yes:
          cancancel = true;
          break;
        default:
          throw new ArgumentOutOfRangeException(string.Format("{0} is not a valid TaskCancelable value.",
                                                              StringUtil.QuoteIfNeeded(taskcancelable.ToString())), new Exception());
      }


      var dialog = new CustomProgressDialog(product, parentwin)
        {
          Title = {Value = WindowUtil.PrependCaptionWithProductName(name)},
          IsCancelable = {Value = cancancel},
          IsRunning = {Value = true}
        };
      // The dialog is disposed when the task lifetime ends, which closes it once RunCore finishes.
      DisposablesUI.AddDispose(dialog);

      // From here the dialog mirrors the indicator and forwards user cancellation to it for as
      // long as DisposablesUI lives.
      CustomProgressDialogEx.BindToProgressIndicator(dialog, DisposablesUI, indicator);
    }

    /// <summary>
    /// Show the system progress dialog
    /// </summary>
    private static void OnAttachProgressWindowUI_SystemDialog(
      [NotNull] Lifetime lifetime,
      [NotNull] string name,
      [NotNull] IProgressIndicatorModel indicator,
      TaskCancelable taskcancelable,
      IThreading invocator,
      [CanBeNull] IWin32Window parentwin)
    {
      if (StringUtil.IsEmpty(name)) throw new ArgumentNullException("name");
      if (indicator == null) throw new ArgumentNullException("indicator");
      if (lifetime == null) throw new ArgumentNullException("lifetime");

      bool iscancelable;
      switch (taskcancelable)
      {
        case TaskCancelable.No:
          iscancelable = false;
          break;
        case TaskCancelable.Yes:
          iscancelable = true;
          break;
        default:
          throw new ArgumentOutOfRangeException(string.Format("{0} is not a valid TaskCancelable value.",
                                                              StringUtil.QuoteIfNeeded(taskcancelable.ToString())), new Exception());
      }

      // Defer showing the system progress dialog.
      invocator.GroupingEvents[Rgc.Invariant]
        .QueueAtShort(lifetime, "DeferShowSystemProgressDialog", TimeSpan.FromSeconds(0.1), () =>
      {
        var dialog = new SystemProgressDialog(parentwin)
        {
          Title = {Value = WindowUtil.PrependCaptionWithProductName(name)},
          IsCancelable = {Value = iscancelable},
          IsRunning = {Value = true}
        };
        var hWnd = dialog.WindowHandle.Value;
        // Without a valid window handle the dialog cannot be waited on, so this throws inside the
        // deferred callback.
        if (!User32Dll.Helpers.IsWindow(hWnd))
        {
          throw new InvalidOperationException("Could not get the progress dialog window handle.");
        }

        // At termination this pumps messages for up to 3 s while hWnd is still a window, so the
        // lifetime does not finish while the dialog window is still open.
        lifetime.AddAction(delegate()
        {
          // Wait until window is actually closed by message thread.
          JetDispatcher.Run(() => User32Dll.Helpers.IsWindow(hWnd), TimeSpan.FromSeconds(3), false);
        });
        lifetime.Add(dialog); // NB: dispose task dialog before manually closing window

        // Binding uses the invocator so the dialog and the indicator can be synchronized across
        // threads.
        SystemProgressDialogEx.BindToProgressIndicator(dialog, lifetime, indicator, invocator);
      });
    }

    /// <summary>
    /// Run the progress window until the task is finished. If the task is not cancelable then user is unable to cancel it.
    /// 
    /// Task return value is false if and only if user cancelled it manually.
    /// </summary>
    /// <param name="name">Short human-readable name of the task. Will be displayed in the "Please Wait..." dialog.</param>
    /// <param name="cancelable">True if task can be canceled manually.</param>
    /// <param name="task">Main task body with arbitrary code.</param>
    /// <returns>IsCancelled == false.</returns>
    public bool ExecuteTask(string name, TaskCancelable cancelable, Action<IProgressIndicator> task)
    {
      // A null indicator makes RunCore create one on its own lifetime; the callback shows the
      // dialog and returns IntPtr.Zero, since RunCore does not use that value.
      return UITaskExecutorRun.RunCore(myThreading, task, 
        (lifetime, indicator) =>
      {
        OnAttachProgressWindowUI(lifetime, name, indicator, cancelable, myInvocator, myProduct, myParentWindow);
        return IntPtr.Zero;
      }, null, myParentWindow, myInvocator);
    }
  }

  /// <summary>
  /// Shell factory of <see cref="UITaskExecutorRuns"/>
  /// </summary>
  [ShellComponent]
  public class UITaskExecutorSwitchingImplementation
  {
    // ReSharper disable once InconsistentNaming
    private readonly IThreading myInvocator;

    // ReSharper disable once InconsistentNaming
    private readonly IApplicationDescriptor myProduct;

    // ReSharper disable once InconsistentNaming
    private readonly IMainWindow myMainWindow;

    /// <summary>
    /// Create a new instance. The instance should only be used by shell.
    /// </summary>
    /// <param name="invocator"></param>
    /// <param name="applicationDescriptor"></param>
    public UITaskExecutorSwitchingImplementation(
      [NotNull] IThreading invocator, 
      [NotNull] IApplicationDescriptor applicationDescriptor,
      IMainWindow mainwin = null)
    {
      if (invocator == null) throw new ArgumentNullException("invocator");
      if (applicationDescriptor == null) throw new ArgumentNullException("applicationDescriptor");

      myInvocator = invocator;
      myProduct = applicationDescriptor;
      myMainWindow = mainwin;
    }

    /// <summary>
    /// Product descriptor the task executors are created for
    /// </summary>
    public IApplicationDescriptor Product
    {
      get { return myProduct; }
    }

    /// <summary>
    /// Creates a new task executor instance.
    /// </summary>
    /// <returns></returns>
    [NotNull]
    public virtual ITaskExecutor CreateExecutor(
      TaskThreadAffinity threading,
      IWin32Window mainWindow = null)
    {
      // An explicit window passed here takes precedence over the shell's main window, which may
      // itself be null.
      return new UITaskExecutorRuns(threading, myInvocator, myProduct, mainWindow ?? myMainWindow);
    }
  }

}
