/*
 * Wraps the Windows shell progress dialog COM object behind observable properties that callers set
 * from one thread. Each time IsRunning becomes true, a run lifetime begins: the COM dialog is
 * created, the layout options are frozen and turned into start flags, and the dialog is subscribed
 * to Title, the description lines, Value and Animation. When IsRunning turns false, that lifetime
 * ends, which stops and releases the dialog. During a run the dialog's handle is published through
 * WindowHandle, cancellation is polled into IsUserCanceled, and a short timer returns focus to an
 * enabled active window if the progress window grabs it. Dispose ends everything by terminating
 * the global lifetime.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using StandardPreconditions = JetBrains.DataFlow.StandardPreconditions;
using JetBrains.Extension;
using JetBrains.Interop.WinApi;
using JetBrains.Interop.WinApi.Interfaces;
using static JetBrains.UI.Options.Helpers.Controls;
using Timer = JetBrains.UI.Options.Helpers.Controls.Timer;
using JetBrains.Util;

namespace JetBrains.UI.Application.Progress
{
  // for IPROGRESS - see http://msdn.microsoft.com/library/default.asp?url=/library/en-us/shellcc/platform/shell/programmersguide/shellintro/Shell_PG_Introduction_to_Interfaces.asp

  public class SystemProgressDialog : IDisposable
  {
    /// <summary>
    /// Write token for IsUserCanceled and WindowHandle; every internal write passes it, so outside
    /// code can only read those two properties.
    /// </summary>
    [NotNull] static readonly StandardPreconditions.ReadonlyToken myReadonly = new StandardPreconditions.ReadonlyToken("SystemProgressDialog");
    /// <summary>
    /// Class id handed to CoCreateInstance at the start of each run.
    /// </summary>
    public static readonly Guid ClsidProgressDialog = new Guid("F8383852-FCD3-11D1-A6B9-006097DF5BD4");

    /// <summary>
    /// A value is passed as the animation resource id together with the Shell32 module handle; None
    /// instead sends a zero module handle.
    /// </summary>
    public enum ShellProgressAnimations
    {
      None = 0,

      // generic progress
      SearchFlashlight = 150, /*(SHELLANIMATION_NAMESPACEANIM)*/
      SearchDocument = 151, /*(SHELLANIMATION_ROUNDPAPERANIM)*/
      SearchComputer = 152, /* (SHELLANIMATION_COMPUTERANIM)*/

      Whatever167 = 167,
      Whatever168 = 168,
      Whatever169 = 169,

      // copying files
      FileCopy = 161, /*(SHELLANIMATION_FILECOPYANIM)*/
      FileMove = 160, /*(SHELLANIMATION_FILEMOVEANIM)*/

      // virtual deleting specific file types
      ToRecycleBinDelete = 162, /*(SHELLANIMATION_FILETORECYCLEBIN)*/
      FromRecycleBinDelete = 163, /*(SHELLANIMATION_FILEDELETEFROMRECYCLEBIN)*/
      PermanentDelete = 164, /*(SHELLANIMATION_FILEDELETE)*/

      // normal progress dialog
      FlyingPapers = 165, /*(SHELLANIMATION_FLYINGPAPERSANIM)*/
      SearchGlobe = 166, /*(SHELLANIMATION_GLOBEANIM)*/
    }

    /// <summary>
    /// Owns all properties and run subscriptions; it is defined under the eternal lifetime, so it
    /// ends only through Dispose.
    /// </summary>
    readonly ObsoleteLifetimeAndDefinitionAtTheSameTime DisposablesGlobal = Lifetimes.Define(EternalLifetime.Instance);

    #region properties

    public readonly IProperty<ShellProgressAnimations> Animation = new Property<ShellProgressAnimations>("Animation", ShellProgressAnimations.FlyingPapers).EnsureThisThread();

    public readonly IProperty<string> DescriptionLine1 = new Property<string>("DescriptionLine1", "Calculating…").EnsureThisThread();
    public readonly IProperty<string> DescriptionLine2 = new Property<string>("DescriptionLine2", "").EnsureThisThread();
    /// <summary>
    /// Reaches the dialog only when IsEstimatingTime is false (see InitRunning).
    /// </summary>
    public readonly IProperty<string> DescriptionLine3 = new Property<string>("DescriptionLine3", "").EnsureThisThread();
    /// <summary>
    /// IsCancelable, IsEstimatingTime, IsShownWithoutDelay and IsMarquee are frozen while a run
    /// lasts because they only feed the start flags.
    /// </summary>
    public readonly IProperty<bool> IsCancelable = new Property<bool>("IsCancelable", false).EnsureThisThread();
    public readonly IProperty<bool> IsEstimatingTime = new Property<bool>("IsEstimatingTime", true).EnsureThisThread();
    public readonly IProperty<bool> IsShownWithoutDelay = new Property<bool>("IsShownWithoutDelay", false).EnsureThisThread();
    public readonly IProperty<bool> IsMarquee = new Property<bool>("IsMarquee", false).EnsureThisThread();
    /// <summary>
    /// Setting true starts a dialog run and setting false ends it; see InitRunning.
    /// </summary>
    public readonly IProperty<bool> IsRunning = new Property<bool>("IsRunning").EnsureThisThread();
    /// <summary>
    /// Reset to false when each run starts; while the dialog is cancelable, it is refreshed from
    /// the dialog every 0.1 s.
    /// </summary>
    public readonly IProperty<bool> IsUserCanceled = new Property<bool>("IsUserCanceled").EnsureThisThread().EnsureReadonly(SystemProgressDialog.myReadonly);
    public readonly IProperty<string> Title = new Property<string>("Title", "Progress").EnsureThisThread();
    /// <summary>
    /// Fraction complete, limited to 0..1 and sent to the dialog in 4096 steps.
    /// </summary>
    public readonly IProperty<double> Value = new Property<double>("Value").EnsureThisThread().EnsureNotOutside(0.0, 1.0);

    /// <summary>
    /// Used to setup focus issues on this window.
    /// </summary>
    public readonly IProperty<IntPtr> WindowHandle = new Property<IntPtr>("WindowHandle").EnsureThisThread().EnsureReadonly(SystemProgressDialog.myReadonly);

    #endregion // properties

    /// <summary>
    /// The handle trace is subscribed only if tracing is on when the dialog is constructed.
    /// </summary>
    void InitLogging()
    {
      // The following trace is used to find flickering, where progress modal immediately appears/disappears sometimes.
      if (TrackFocus.OptionTrace)
        WindowHandle.Change.Advise_NewNotNull(DisposablesGlobal, args => Logger.LogMessage(string.Format("[FOCUS] SysDialog handle: {0}.", args.New.ToHexString())));
    }

    /// <summary>
    /// Subscribes to IsRunning so that each true period gets its own lifetime, which holds the COM
    /// dialog and every per-run subscription and timer.
    /// </summary>
    unsafe void InitRunning([CanBeNull] IWin32Window parentwin)
    {
      IsRunning.WhenTrue(DisposablesGlobal, delegate(Lifetime lifetimeRun)
      {
        var clsid = SystemProgressDialog.ClsidProgressDialog;
        var iid = typeof(IProgressDialog).GUID;
        // A fresh in-process COM instance is created for each run and released when that run's
        // lifetime ends.
        var dlg = (IProgressDialog) Win32Declarations.CoCreateInstance(ref clsid, null, Win32Declarations.CLSCTX_INPROC_SERVER, ref iid);
        lifetimeRun.AddAction(delegate
        {
          Marshal.ReleaseComObject(dlg);
        });

        // options that could possibly change while the progress is really running and it would break things
        IsEstimatingTime.Freeze(lifetimeRun, "This setting cannot be changed when the progress is running.");
        IsMarquee.Freeze(lifetimeRun, "This setting cannot be changed when the progress is running.");
        IsCancelable.Freeze(lifetimeRun, "This setting cannot be changed when the progress is running.");
        IsShownWithoutDelay.Freeze(lifetimeRun, "This setting cannot be changed when the progress is running.");

        // Use own modal message loop to avoid re-entrancy, but allow input to other IDE windows
        var flags = (PROGDLG_FLAGS) 0;
        // Example: estimating on, marquee off, not cancelable gives AUTOTIME | NOCANCEL |
        // NOMINIMIZE.
        if (IsEstimatingTime.Value)
          flags |= PROGDLG_FLAGS.PROGDLG_AUTOTIME;
        else
          flags |= PROGDLG_FLAGS.PROGDLG_NOTIME;
        if (IsMarquee.Value)
          flags |= PROGDLG_FLAGS.PROGDLG_MARQUEEPROGRESS;
        if (!IsCancelable.Value)
          flags |= PROGDLG_FLAGS.PROGDLG_NOCANCEL;
        flags |= PROGDLG_FLAGS.PROGDLG_NOMINIMIZE;
        // Starts the dialog now and stops it when the run ends; the parent handle is used only if
        // that window is still valid, otherwise the dialog gets no owner.
        lifetimeRun.AddBracket(
          delegate { dlg.StartProgressDialog((parentwin != null && parentwin.IsValidWindow()) ? parentwin.Handle : IntPtr.Zero, null, flags, IntPtr.Zero); },
          delegate { dlg.StopProgressDialog(); }
          );

        // advise to properties
        Title.Change.Advise_HasNew(lifetimeRun, args => dlg.SetTitle(args.New));
        DescriptionLine1.Change.Advise_HasNew(lifetimeRun, args => dlg.SetLine(1, args.New, 1, IntPtr.Zero));
        DescriptionLine2.Change.Advise_HasNew(lifetimeRun, args => dlg.SetLine(2, args.New, 1, IntPtr.Zero));
        if (!IsEstimatingTime.Value)
          DescriptionLine3.Change.Advise_HasNew(lifetimeRun, args => dlg.SetLine(3, args.New, 1, IntPtr.Zero));
        // Example: Value 0.25 sends 1024 of 4096.
        Value.Change.Advise_HasNew(lifetimeRun, args => dlg.SetProgress((int) (args.New*4096), 4096));
        // Below this OS version the Animation property is ignored for the run.
        if (Environment.OSVersion.Version >= new Version(5, 1))
        {
          // animations are taken from shell32.dll, available from around version 5.1
          var hShell32 = Kernel32Dll.LoadLibraryW("Shell32.dll");
          // None maps to a zero module handle; any other value uses Shell32 with the enum value as
          // resource id.
          if (hShell32 != null)
            Animation.Change.Advise_HasNew(lifetimeRun, delegate(PropertyChangedEventArgs<ShellProgressAnimations> args) { dlg.SetAnimation(args.New == ShellProgressAnimations.None ? IntPtr.Zero : (IntPtr) hShell32, (int) args.New); });
        }

        // advise from properties
        WindowHandle.SetValue(lifetimeRun, ((IOleWindow) dlg).GetWindow(), SystemProgressDialog.myReadonly);
        // Must run after WindowHandle is set, because the focus guard reads the handle once when
        // it starts.
        InitRunning_DontStealFocusFromDialogBoxes(lifetimeRun);

        // cancelability 
        this.IsUserCanceled.SetValue(false, SystemProgressDialog.myReadonly);
        // The shell only reports cancellation when asked, so the dialog is polled on a repeating
        // timer tied to the run.
        if (this.IsCancelable.Value)
          new Timer(lifetimeRun, TimeSpan.FromSeconds(0.1), true, () => IsUserCanceled.SetValue(dlg.HasUserCancelled() != 0, SystemProgressDialog.myReadonly));

        // Clears WS_EX_APPWINDOW so the progress window does not force its own taskbar button.
        User32Dll.Helpers.SetWindowExStyle(WindowHandle.Value.ToPointer(), WindowExStyles.WS_EX_APPWINDOW, false);

        // Without this, showing the window is left to the dialog itself.
        if (IsShownWithoutDelay.Value)
          User32Dll.Helpers.ShowWindow(WindowHandle.Value, ShowWindowCommands.SW_SHOW);
      });
    }

    /// <summary>
    /// Every 50 ms, checks whether the visible progress window or one of its children has focus.
    /// The first time it does, focus goes back to this thread's active window if that window is
    /// enabled, and the timer then stops for good.
    /// </summary>
    void InitRunning_DontStealFocusFromDialogBoxes([NotNull] Lifetime disposablesRun)
    {
      // Rejects a null lifetime, because the timer has to be owned by it.
      if (disposablesRun == null) throw new ArgumentNullException("disposablesRun");

      var timer = new Timer(TimeSpan.FromSeconds(0.05));
      disposablesRun.Add(timer);
      unsafe
      {
        // The handle is captured once; a later change of WindowHandle does not reach this timer.
        var hwndProgress = WindowHandle.Value.ToPointer();
        timer.Tick.Advise(() =>
        {
          var hwndProgressIsVisible = (User32Dll.IsWindow(hwndProgress) != 0) && (User32Dll.IsWindowVisible(hwndProgress) != 0);
          var hwndFocused = User32Dll.Helpers.GetFocusOnAnyThreadInOurProcess();
          var focusInProgress = (hwndFocused == hwndProgress) || (User32Dll.IsChild(hwndProgress, hwndFocused) != 0);
          // Keeps polling until the progress window is visible and owns the focus.
          if (!hwndProgressIsVisible || !focusInProgress)
            return;

          if (TrackFocus.OptionTrace)
            Logger.LogMessage("[FOCUS] Progress window got focus, stopping the timer.");

          var gui = GUITHREADINFO.NewWithSize();
          // The thread's active window is enabled, so a dialog box is waiting for input and gets
          // the focus back.
          if (User32Dll.GetGUIThreadInfo(Kernel32Dll.GetCurrentThreadId(), &gui) != 0 && gui.hwndActive != null && User32Dll.IsWindowEnabled(gui.hwndActive) != 0)
          {
            if (TrackFocus.OptionTrace)
              Logger.LogMessage("[FOCUS] Progress window appeared and grabbed focus, but we had a dialog window created under progress, returning focus to that window.");
            User32Dll.SetForegroundWindow(gui.hwndActive);
            User32Dll.SetFocus(gui.hwndActive);
          }

          // Stops after the first time the progress window has focus, whether or not focus was
          // moved.
          timer.IsEnabled.Value = false;
        });
        timer.IsEnabled.Value = true;
      }
    }

    #region system method overrides

    public SystemProgressDialog([CanBeNull] IWin32Window parentwin)
    {
      // Properties are owned by the global lifetime so Dispose terminates them together with any
      // run.
      DisposablesGlobal.Add(Animation, DescriptionLine1, DescriptionLine2, DescriptionLine3, IsCancelable, IsEstimatingTime, IsMarquee, IsRunning, IsUserCanceled, Title, Value, WindowHandle);

      InitLogging();
      InitRunning(parentwin);
    }

    /// <summary>
    /// Terminating the global lifetime also ends a run in progress, which stops and releases the
    /// COM dialog.
    /// </summary>
    public void Dispose()
    {
      DisposablesGlobal.Terminate();
    }

    #endregion // system method overrides
  }
}
