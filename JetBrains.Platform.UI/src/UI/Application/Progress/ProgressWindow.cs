/*
 * Shows a progress dialog while a task runs, either on a separate STA thread or posted to the
 * form's own UI thread, and returns the task's result and whether it was canceled. ExecuteTask
 * wraps the task in a helper and starts it. It then blocks the caller in a modal dialog or, when
 * appearance is delayed, in a hand-rolled message loop that a half-second timer later replaces
 * with the dialog. The worker thread waits on myInMessageLoopEvent until that loop starts or the
 * form becomes visible, so the task never runs before the UI can pump. Progress indicator calls
 * are marshaled to the UI thread, and the helper's final Stop ends whichever loop is running and
 * blocks any later showing of the dialog.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Progress;
using JetBrains.DataFlow;
using JetBrains.Interop.WinApi;
using JetBrains.Util;
using System.ComponentModel;

namespace JetBrains.UI.Application.Progress
{
  [System.Obsolete("Use UITaskExecutor class.")]
  public class ProgressWindow : Form, ITaskExecutor
  {
    /// <summary>
    /// Timer interval: in delayed mode the dialog only appears if the task is still running when
    /// the first tick fires, so tasks shorter than half a second run with no visible window.
    /// </summary>
    private static readonly TimeSpan TimeoutBeforeShow = TimeSpan.FromSeconds(0.5);

    #region TaskHelperExecutionState enum

    /// <summary>
    /// Unstarted until Run or ThreadFunc begins; Finished is set in finally, after Stop, whether
    /// the task returned, was canceled or threw.
    /// </summary>
    protected enum TaskHelperExecutionState { Unstarted, Running, Finished }

    #endregion

    #region TaskHelper class

    /// <summary>
    /// Runs the task synchronously on the form's thread: BeginInvoke queues Run on the window's
    /// message queue, so the task starts once the dialog or message loop begins pumping.
    /// </summary>
    protected class TaskHelper
    {
      #region Instance fields and constructors

      protected bool myIsCanceled;
      protected readonly ProgressWindow myProgressWindow;
      protected object myResult;
      protected TaskHelperExecutionState myState;

      protected readonly Func<IProgressIndicator, object> myTaskWithProgress;

      public TaskHelper([NotNull] ProgressWindow progressWindow, [NotNull] Func<IProgressIndicator, object> taskWithProgress)
      {
        myProgressWindow = progressWindow;
        myTaskWithProgress = taskWithProgress;
      }

      #endregion


      #region Instance members

      [CanBeNull]
      public virtual Thread Thread
      {
        get
        {
          // The thread that reads the property; ExecuteTask reads it on its caller's thread.
          return Thread.CurrentThread;
        }
      }

      public bool IsCanceled
      {
        get { return myIsCanceled; }
      }

      public object Result
      {
        get { return myResult; }
      }

      public TaskHelperExecutionState State
      {
        get { return myState; }
      }

      #endregion

      public virtual void BeginInvoke()
      {
        myProgressWindow.BeginInvoke(new MethodInvoker(Run));
      }

      public virtual void Run()
      {
        myState = TaskHelperExecutionState.Running;

        try
        {
          // Result stays null if the task throws or is canceled.
          myResult = myTaskWithProgress(myProgressWindow.myProgressIndicator);
        }
        catch (ProcessCancelledException)
        {
          // Cancellation is reported through IsCanceled rather than rethrown; any other exception
          // is only logged, so the caller sees a null result with canceled false.
          myIsCanceled = true;
        }
        catch (Exception ex)
        {
          Logger.LogException(ex);
        }
        finally
        {
          // Stop must run on every path, otherwise the dialog or message loop the caller is
          // blocked in would never end.
          myProgressWindow.Stop();
          myState = TaskHelperExecutionState.Finished;
        }
      }
    }

    #endregion

    #region AsyncTaskHelper class

    /// <summary>
    /// Runs the task on a new STA thread; BeginInvoke and Run both just start that thread, and
    /// Thread exposes it so ExecuteTask can publish it as TaskThread.
    /// </summary>
    protected class AsyncTaskHelper : TaskHelper
    {
      private readonly Thread myThread;
      private readonly bool myWriteLockTransferred;

      public AsyncTaskHelper(ProgressWindow/* !*/ progressWindow, Func<IProgressIndicator, object> taskWithProgress)
        : base(progressWindow, taskWithProgress)
      {
        myThread = new Thread(() => Logger.Catch(ThreadFunc));
        myThread.SetApartmentState(ApartmentState.STA);
        myThread.Name = string.Format("ProgressWindowBackgroundThread, delegate:{0}", taskWithProgress);

        // If the caller holds the shell write lock, it is handed to the worker thread so the task
        // can do write work while the caller waits in the dialog loop; ThreadFunc restores it when
        // the task ends.
        if (PlatformObsoleteStatics.Instance.GetComponent<IShellLocks>().IsWriteLockHeld)
        {
          myWriteLockTransferred = true;
          PlatformObsoleteStatics.Instance.GetComponent<IShellLocks>().TransferWriteLock(myThread);
        }
      }

      private void ThreadFunc()
      {
        try
        {
          // Blocks until RunMessageLoop starts or the form becomes visible, so progress updates
          // posted by the task find a pumping UI thread.
          myProgressWindow.myInMessageLoopEvent.WaitOne();

          myState = TaskHelperExecutionState.Running;
          myResult = myTaskWithProgress(myProgressWindow.myProgressIndicator);
        }
        catch (ProcessCancelledException)
        {
          myIsCanceled = true;
        }
        catch (Exception ex)
        {
          Logger.LogException(ex);
        }
        finally
        {
          // The lock is restored before Stop is even queued, so the caller holds it again by the
          // time ExecuteTask returns.
          if (myWriteLockTransferred)
          {
            PlatformObsoleteStatics.Instance.GetComponent<IShellLocks>().RestoreWriteLock();
          }
          myProgressWindow.Stop();
          myState = TaskHelperExecutionState.Finished;
        }
      }

      public override void BeginInvoke()
      {
        Run();
      }

      public override void Run()
      {
        myThread.Start();
      }

      public override Thread Thread
      {
        get
        {
          return myThread;
        }
      }
    }
    #endregion

    #region MyProgressIndicator class

    // ReSharper disable InconsistentNaming

    private class MyProgressIndicator : ProgressIndicatorBase
    // ReSharper restore InconsistentNaming
    {
      private readonly ProgressWindow myOwner;

      public MyProgressIndicator(ProgressWindow owner)
      {
        myOwner = owner;
      }

      public double Fraction
      {
        get { return base.Fraction; }
      }

      public override void Advance(double units)
      {
        base.Advance(units);
        // Each advance forwards to Update, which redraws only when the whole-percent value
        // changes.
        myOwner.Update(units);
      }

      public override void Start(int totalWorkUnits)
      {
        base.Start(totalWorkUnits);
        myOwner.Start(totalWorkUnits);
      }

      public override string CurrentItemText
      {
        set
        {
          base.CurrentItemText = value;
          myOwner.SetCurrentItemText(value);
        }
      }

      public override bool IsCanceled
      {
        get
        {
          // Pumps the calling thread's messages before reading the flag, so a task running on the
          // UI thread that polls for cancellation still lets a Cancel click or Escape be
          // processed.
          System.Windows.Forms.Application.DoEvents();
          return base.IsCanceled;
        }
      }

      public override string TaskName
      {
        set
        {
          base.TaskName = value;
          myOwner.SetTaskName(value);
        }
      }
    }

    #endregion

    #region Delegates

    /// <summary>
    /// Delegate types used to re-post calls onto the form's thread when InvokeRequired;
    /// SetCurrentItemTextHandler also serves SetTaskName.
    /// </summary>
    private delegate void SetCurrentItemTextHandler(string text);

    private delegate void StartHandler(int totalWorkUnits);

    private delegate void StopHandler();

    private delegate void UpdateHandler(double units);

    #endregion

    #region Instance members

    /// <summary>
    /// Bar range 0..100, also reused as the marquee speed and as the wait timeout in
    /// RunMessageLoop.
    /// </summary>
    private const int UNITS_IN_PROGRESS_BAR = 100;

    private Button myButtonCancel;
    private Label myCurrentItemTextLabel;
    private int myInMessageLoopCount;
    /// <summary>
    /// Set by RunMessageLoop on its first pass or by OnVisibleChanged; the AsyncTaskHelper thread
    /// waits on it before starting the task.
    /// </summary>
    private readonly AutoResetEvent myInMessageLoopEvent = new AutoResetEvent(false);
    private readonly bool myIsAppearanceDelayed;
    /// <summary>
    /// Set on the first ShowDialog and by Stop, so repeated timer ticks do nothing after the first
    /// or once the task has finished.
    /// </summary>
    private bool myIsDialogShown;
    /// <summary>
    /// Keeps RunMessageLoop spinning; cleared by Stop, and by ShowDialog before it enters a real
    /// modal dialog.
    /// </summary>
    private bool myNeedDoEvents = true;
    private Label myPercentageLabel;
    private ProgressBar myProgressBar;
    private readonly MyProgressIndicator myProgressIndicator;
    /// <summary>
    /// Last whole percent drawn; Update compares against it to skip redundant redraws.
    /// </summary>
    private int myProgressValue;
    private Label myTaskNameLabel;
    private readonly System.Windows.Forms.Timer myTimer = new System.Windows.Forms.Timer();
    private readonly IMainWindow myMainWindow;

    /// <summary>
    /// Pushed to true for the whole wait inside ExecuteTask.
    /// </summary>
    public readonly Property<bool> IsTaskRunning = new Property<bool>("IsTaskRunning");

    #endregion

    #region Constructor

    public ProgressWindow(bool delayAppearance, IMainWindow mainWindow)
    {
      InitializeComponent();

      Text = PlatformObsoleteStatics.Instance.GetComponent<IApplicationDescriptor>().ProductName;

      myProgressIndicator = new MyProgressIndicator(this);

      myButtonCancel.KeyDown += OnButtonCancelKeyDown;

      myCurrentItemTextLabel.Visible = false;

      myTaskNameLabel.Text = string.Empty;

      myTimer.Tick += OnTimerTick;
      myTimer.Interval = (int) TimeoutBeforeShow.TotalMilliseconds;

      myIsAppearanceDelayed = delayAppearance;
      myMainWindow = mainWindow;
    }

    #endregion

    [CanBeNull]
    public Thread TaskThread { get; private set; }

    public virtual object ExecuteTask(Func<IProgressIndicator, object> task, string taskName, out bool canceled)
    {
      var helper = new AsyncTaskHelper(this, task);
      return ExecuteTask(helper, taskName, true, out canceled);
    }


    public virtual object ExecuteTaskNonCancelable(Func<IProgressIndicator, object> task, string taskName)
    {
      bool canceled;
      var helper = new AsyncTaskHelper(this, task);
      return ExecuteTask(helper, taskName, false, out canceled);
    }

    /// <summary>
    /// Creates the window handle while saving and restoring the client size so handle creation
    /// cannot change it; failures are logged silently.
    /// </summary>
    public void ForceCreateHandle()
    {
      if (IsHandleCreated)
        return;

      try
      {
        Size size = ClientSize;
        CreateHandle();
        ClientSize = size;
      }
      catch (Exception ex)
      {
        Logger.LogExceptionSilently(ex);
      }
    }

    public void SetTaskName(string taskName)
    {
      // Reached from the task thread through the indicator: re-posts itself to the form's thread
      // instead of touching the label cross-thread.
      if (InvokeRequired)
      {
        BeginInvoke(new SetCurrentItemTextHandler(SetTaskName), taskName);
        return;
      }

      // A posted call can arrive after the form is disposed; it is then dropped.
      if (IsDisposed)
        return;

      if (!myTaskNameLabel.Visible)
        myTaskNameLabel.Visible = true;

      myTaskNameLabel.Text = taskName;
    }

    /// <summary>
    /// Shows at most once. Interactively it runs a modal dialog owned by the main window, clearing
    /// myNeedDoEvents first so an enclosing RunMessageLoop exits once the dialog closes; otherwise
    /// it pumps with RunMessageLoop and shows nothing.
    /// </summary>
    public void ShowDialog()
    {

      if (myIsDialogShown)
        return;
      myIsDialogShown = true;

      ++myInMessageLoopCount;
      if (Environment.UserInteractive)
      {
        myNeedDoEvents = false;
        base.ShowDialog((IWin32Window) myMainWindow);
      }
      else
      {
        myNeedDoEvents = true;
        RunMessageLoop();
      }
      --myInMessageLoopCount;
    }

    /// <summary>
    /// Shared by both executors: prepares the window, starts the helper, blocks in a message loop
    /// until Stop, then returns the helper's result.
    /// </summary>
    protected object ExecuteTask(TaskHelper taskHelper, string taskName, bool cancelable, out bool canceled)
    {
      if (!cancelable)
      {
        // Keeps the same right margin after the percentage label as the hidden button had: with
        // the designer layout (label right 397, button right 486) the width drops by 89 pixels.
        Size = new Size(myPercentageLabel.Right + Size.Width - myButtonCancel.Right, Size.Height);
        myButtonCancel.Visible = false;
      }
      myTaskNameLabel.Text = taskName;
      myPercentageLabel.Text = "";

      // Marquee until the first in-range DoUpdate switches the bar to blocks.
      myProgressBar.Style = ProgressBarStyle.Marquee;
      myProgressBar.MarqueeAnimationSpeed = UNITS_IN_PROGRESS_BAR;
      myTimer.Start();

      TaskThread = taskHelper.Thread;
      canceled = false;

      using (IsTaskRunning.PushValue(true))
      {
        try
        {
          // Started before the loop is entered; the async thread then waits on
          // myInMessageLoopEvent, and the sync helper's posted Run waits for the loop to pump it.
          taskHelper.BeginInvoke();

          // Delayed mode pumps without showing anything; if the task is still running, the timer
          // tick later calls ShowDialog from inside this loop.
          if (myIsAppearanceDelayed)
            RunMessageLoop();
          else
            ShowDialog();

          // Not reached if the loop throws, in which case canceled stays false.
          canceled = taskHelper.IsCanceled;
        }
        catch (Exception ex)
        {
          Logger.LogException(ex);
        }
      }
      return taskHelper.Result;
    }

    #region Event handlers

    private void ButtonCancelClick(object sender, EventArgs e)
    {
      // Only marks the indicator canceled; ExecuteTask reports cancellation only if the task then
      // throws ProcessCancelledException.
      myProgressIndicator.Cancel();
    }

    private void DoUpdate(double units)
    {
      if (IsDisposed)
        return;

      // Out-of-range values are not assigned to the bar; the label is blanked instead.
      if (myProgressValue >= myProgressBar.Minimum && myProgressValue <= myProgressBar.Maximum)
      {
        myProgressBar.Style = ProgressBarStyle.Blocks;

        myProgressBar.Value = myProgressValue;
        var done = (double) (myProgressBar.Value - myProgressBar.Minimum);
        var total = (double) (myProgressBar.Maximum - myProgressBar.Minimum);
        double units2 = done / total;
        // Capped at 99: a value of 100 on a 0..100 bar shows 99%, a value of 42 shows 42%.
        myPercentageLabel.Text = string.Format("{0}%", (int) Math.Min(units2 * 100, 99));
      }
      else
        myPercentageLabel.Text = string.Empty;
    }

    #endregion



    #region Windows Form Designer generated code

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      myProgressBar = new ProgressBar();
      myTaskNameLabel = new Label();
      myCurrentItemTextLabel = new Label();
      myButtonCancel = new Button();
      myPercentageLabel = new Label();
      SuspendLayout();
      // 
      // myProgressBar
      // 
      myProgressBar.Anchor = (AnchorStyles.Bottom | AnchorStyles.Left);
      myProgressBar.Location = new Point(8, 58);
      myProgressBar.Name = "myProgressBar";
      myProgressBar.Size = new Size(348, 16);
      myProgressBar.TabIndex = 0;
      // 
      // myTaskNameLabel
      // 
      myTaskNameLabel.Anchor = (((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right));
      myTaskNameLabel.AutoEllipsis = true;
      myTaskNameLabel.Location = new Point(8, 8);
      myTaskNameLabel.Name = "myTaskNameLabel";
      myTaskNameLabel.Size = new Size(478, 16);
      myTaskNameLabel.TabIndex = 1;
      myTaskNameLabel.Text = "<Name of the current task> - <Task State>";
      // 
      // myCurrentItemTextLabel
      // 
      myCurrentItemTextLabel.Anchor = (((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right));
      myCurrentItemTextLabel.AutoEllipsis = true;
      myCurrentItemTextLabel.Location = new Point(8, 31);
      myCurrentItemTextLabel.Name = "myCurrentItemTextLabel";
      myCurrentItemTextLabel.Size = new Size(478, 16);
      myCurrentItemTextLabel.TabIndex = 2;
      myCurrentItemTextLabel.Text = "<Current activity>";
      // 
      // myButtonCancel
      // 
      myButtonCancel.Anchor = AnchorStyles.None;
      myButtonCancel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
      myButtonCancel.Location = new Point(406, 54);
      myButtonCancel.Name = "myButtonCancel";
      myButtonCancel.Size = new Size(80, 24);
      myButtonCancel.TabIndex = 3;
      myButtonCancel.Text = "Cancel";
      myButtonCancel.Click += ButtonCancelClick;
      // 
      // myPercentageLabel
      // 
      myPercentageLabel.Anchor = (AnchorStyles.Bottom | AnchorStyles.Left);
      myPercentageLabel.Location = new Point(357, 54);
      myPercentageLabel.Name = "myPercentageLabel";
      myPercentageLabel.Size = new Size(40, 24);
      myPercentageLabel.TabIndex = 4;
      myPercentageLabel.Text = "100%";
      myPercentageLabel.TextAlign = ContentAlignment.MiddleCenter;
      // 
      // ProgressWindow
      // 
      AutoScaleBaseSize = new Size(5, 13);
      ClientSize = new Size(494, 86);
      ControlBox = false;
      Controls.Add(myPercentageLabel);
      Controls.Add(myButtonCancel);
      Controls.Add(myCurrentItemTextLabel);
      Controls.Add(myTaskNameLabel);
      Controls.Add(myProgressBar);
      FormBorderStyle = FormBorderStyle.FixedDialog;
      MaximizeBox = false;
      Name = "ProgressWindow";
      ShowInTaskbar = false;
      StartPosition = FormStartPosition.CenterParent;
      ResumeLayout(false);
    }

    #endregion

    /// <summary>
    /// Escape on the focused Cancel button acts like a click.
    /// </summary>
    private void OnButtonCancelKeyDown(object sender, KeyEventArgs e)
    {
      if (e.KeyCode == Keys.Escape)
        ButtonCancelClick(sender, e);
    }

    /// <summary>
    /// Each tick tries ShowDialog; its guard makes every tick after the first, or after Stop, do
    /// nothing.
    /// </summary>
    private void OnTimerTick(object sender, EventArgs e)
    {
      try
      {
        if (IsDisposed)
          return;
        ShowDialog();
      }
      catch (Exception ex)
      {
        Logger.LogException(ex);
      }
    }

    /// <summary>
    /// Pumps messages on this thread with a wait cursor until myNeedDoEvents is cleared, and on its
    /// first pass releases the worker thread; discarding input keeps the user from interacting with
    /// windows while the task runs.
    /// </summary>
    private void RunMessageLoop()
    {
      Cursor oldCursor = Cursor.Current;

      ++myInMessageLoopCount;
      bool isFirstTime = true;
      while (myNeedDoEvents)
      {
        if (isFirstTime)
        {
          myInMessageLoopEvent.Set();
          isFirstTime = false;
        }

        Cursor.Current = Cursors.WaitCursor;

        int loopResult;
        unsafe
        {
          var message = new MSG();
          loopResult = User32Dll.GetMessageW(&message, null, 0, 0);

          if (loopResult == 0)
          {
            // Quit message received, wait before polling again
            Win32Declarations.MsgWaitForMultipleObjects(1, 0, true, UNITS_IN_PROGRESS_BAR, (QS) 0xFF);
          }
          else if (loopResult == -1)
          {
            // Error, throw an exception
            throw new Win32Exception();
          }
          else if (
              // Skip keyboard, mouse and command messages
              (message.message < 0x100 || message.message > 0x109) &&
              (message.message < 0x200 || message.message > 0x20D) &&
              message.message != 0x111)
          {
            User32Dll.TranslateMessage(&message);
            User32Dll.DispatchMessageW(&message);
          }
        }
      }

      Cursor.Current = oldCursor;

      --myInMessageLoopCount;
    }

    private void SetCurrentItemText(string text)
    {
      if (InvokeRequired)
      {
        BeginInvoke(new SetCurrentItemTextHandler(SetCurrentItemText), text);
        return;
      }

      if (IsDisposed)
        return;

      if (!myCurrentItemTextLabel.Visible)
        myCurrentItemTextLabel.Visible = true;

      myCurrentItemTextLabel.Text = text;
    }

    /// <summary>
    /// Ignores totalWorkUnits: the bar always spans 0..100 because Update feeds it whole
    /// percentages.
    /// </summary>
    private void Start(int totalWorkUnits)
    {
      if (InvokeRequired)
      {
        BeginInvoke(new StartHandler(Start), totalWorkUnits);
        return;
      }

      myProgressBar.Maximum = UNITS_IN_PROGRESS_BAR;
    }

    /// <summary>
    /// Ends both ways of waiting: DialogResult OK closes a modal ShowDialog, clearing
    /// myNeedDoEvents ends RunMessageLoop, and myIsDialogShown keeps a later tick from opening the
    /// dialog.
    /// </summary>
    private void Stop()
    {
      if (InvokeRequired)
      {
        BeginInvoke(new StopHandler(Stop), new object[] {});
        return;
      }
      DialogResult = DialogResult.OK;
      myNeedDoEvents = false;

      myIsDialogShown = true;
    }

    private void Update(double units)
    {
      // Whole percent of the indicator's fraction, e.g. 0.257 gives 25; an unchanged value returns
      // early so tiny advances cost nothing.
      int progressValue = (int) (myProgressIndicator.Fraction * 100);
      if (progressValue == myProgressValue)
        return;
      // Stored before re-posting: DoUpdate reads the field when it runs, so it draws the newest
      // value even if several posts are queued.
      myProgressValue = progressValue;

      if (InvokeRequired)
      {
        BeginInvoke(new UpdateHandler(DoUpdate), units);
        return;
      }
      DoUpdate(units);
      // On the UI thread the running task blocks the loop, so messages are pumped here to repaint.
      System.Windows.Forms.Application.DoEvents();
    }


    #region Overrides

    protected override void Dispose(bool disposing)
    {
      base.Dispose(disposing);

      myTimer.Dispose();
    }

    /// <summary>
    /// A close with DialogResult Cancel is refused; Stop sets OK, which lets the dialog close.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
      if (DialogResult == DialogResult.Cancel)
        e.Cancel = true;

      base.OnClosing(e);
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
      base.OnVisibleChanged(e);
      // Releases the worker thread when the dialog path is taken without RunMessageLoop.
      if (Visible)
        myInMessageLoopEvent.Set();
    }

    /// <summary>
    /// Exceptions in message handling are logged instead of escaping the message loop.
    /// </summary>
    protected override void WndProc(ref Message m)
    {
      try
      {
        base.WndProc(ref m);
      }
      catch (Exception ex)
      {
        Logger.LogException(ex);
      }
    }

    /// <summary>
    /// This ITaskExecutor overload always throws.
    /// </summary>
    public bool ExecuteTask(string name, TaskCancelable cancelable, Action<IProgressIndicator> task)
    {
      throw new NotSupportedException("This component is obsolete.");
    }

    #endregion
  }
}
