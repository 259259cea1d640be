/*
 * Refuses to make Visual Basic files writable while a debug session makes editing them
 * unsupported. It tracks the debugger mode through Visual Studio debugger events and reads the
 * Edit and Continue option whenever the mode is not design mode. The make-writable handler then
 * refuses VB files while the program runs, while Edit and Continue is off, or when the project's
 * active VB configuration targets x64. Both the event subscription and the handler hookup are tied
 * to the component's lifetime.
 */
using System;
using JetBrains.DataFlow;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Model2.Transaction;
using JetBrains.Util;
using JetBrains.Util.Lazy;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using EnvDTE;
using JetBrains.Annotations;
using JetBrains.ProjectModel.Properties.VB;
using JetBrains.UI.Interop;

namespace JetBrains.VsIntegration.ProjectModel
{
  /// <summary>
  /// This advice prevents changes to VB-files during execution of provided application.
  /// </summary>
  [SolutionComponent]
  public class VsEnsureWritableVbWhileDebugging : IVsDebuggerEvents
  {
    readonly Lifetime myLifetime;
    readonly DTE myDte;
    readonly JetBrains.Util.Lazy.Lazy<IVsDebugger> myVsDebugger;

    DBGMODE myDebugMode = DBGMODE.DBGMODE_Design;

    /// <summary>
    /// Defaults to allowing edits; each mode change resets it to true, and it is read from the
    /// options only outside design mode.
    /// </summary>
    bool myIsEditAndContinue = true;

    public VsEnsureWritableVbWhileDebugging([NotNull] Lifetime lifetime, [NotNull] DTE dte,
      IEnsureWritableHandler ensureWritableHandler,
      JetBrains.Util.Lazy.Lazy<IVsDebugger> vsDebugger)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (dte == null) throw new ArgumentNullException("dte");

      myLifetime = lifetime;
      myDte = dte;
      myVsDebugger = vsDebugger;

      // The make-writable handler is attached only when a debugger service is available; otherwise
      // VB files are never refused.
      if (InitDebugModeListener())
        myLifetime.AddBracket(() =>
        ensureWritableHandler.BeforeMadeWritable += OnBeforeMadeWritable,
          () => ensureWritableHandler.BeforeMadeWritable -= OnBeforeMadeWritable);
    }

    bool InitDebugModeListener()
    {
      var debugger = myVsDebugger.Value;
      if (debugger == null)
        return false;

      // Both lambdas capture this cookie, so the unadvise call at the end of the lifetime uses the
      // value that the advise call wrote.
      uint dwCookie = 0;
      myLifetime.AddBracket(() => Logger.CatchSilent(() => myVsDebugger.Value.AdviseDebuggerEvents(this, out dwCookie)),
        () => Logger.CatchSilent(() => myVsDebugger.Value.UnadviseDebuggerEvents(dwCookie)));

      Logger.CatchSilent(() =>
      {
        // The current mode is read once at start, so the state is right even when the component is
        // created during a session; errors here are swallowed by CatchSilent.
        var dbgmode = new DBGMODE[1];
        HResultsEx.AssertSucceeded(debugger.GetMode(dbgmode));
        CheckDebugMode(dbgmode[0]);
      });
      return true;
    }

    void OnBeforeMadeWritable(object sender, BeforeMadeWritableEventArgs args)
    {
      if (myDebugMode == DBGMODE.DBGMODE_Design)
        return;

      foreach (var projectFile in args.FilesToMakeWritable)
      {
        // Non-VB files are skipped. The first VB file that hits a rule sets the message and the
        // undo result and ends the scan.
        if (!projectFile.LanguageType.Is<VBProjectFileType>())
          continue;

        if (myDebugMode == DBGMODE.DBGMODE_Run)
        {
          args.Message = "Cannot modify VB-files while debugged application is running.";
          args.Result = EnsureWritableResult.OPERATION_UNDONE;
          return;
        }

        if (!myIsEditAndContinue)
        {
          args.Message = "Cannot modify VB-files while debugging with Edit and Continue option turned off.";
          args.Result = EnsureWritableResult.OPERATION_UNDONE;
          return;
        }

        var project = projectFile.GetProject();
        if (project != null && project.ActiveConfiguration is IVBProjectConfiguration)
        {
          var platform = ((IVBProjectConfiguration) project.ActiveConfiguration).Platform;
          if (platform == "x64")
          {
            args.Message = "Cannot modify VB-files while debugging a 64-bit application.";
            args.Result = EnsureWritableResult.OPERATION_UNDONE;
            return;
          }
        }
      }
    }

    void CheckDebugMode(DBGMODE dbgmode)
    {
      myIsEditAndContinue = true;
      // The Edit and Continue bits are masked off, so a break mode with those bits set is still
      // compared as plain DBGMODE_Break.
      myDebugMode = dbgmode & ~DBGMODE.DBGMODE_EncMask;

      if (myVsDebugger.Value == null || myDebugMode == DBGMODE.DBGMODE_Design)
        return;

      Logger.CatchSilent(() =>
      {
        EnvDTE.Properties props = myDte.get_Properties("Debugging", "EditAndContinue");
        var prop = props.Item("EnableEditAndContinue");
        // If the option cannot be read, the flag keeps the true value set above.
        myIsEditAndContinue = Convert.ToBoolean(prop.Value);
      });
    }

    int IVsDebuggerEvents.OnModeChange(DBGMODE dbgmode)
    {
      CheckDebugMode(dbgmode);
      return VSConstants.S_OK;
    }
  }
}
