/*
 * An OLE command target that Visual Studio consults ahead of normal routing for as long as the
 * supplied lifetime lasts. It forwards Exec and QueryStatus to VsActionManager at the FirstChance
 * stage. Any exception is logged and answered with the standard not-supported HRESULT, so no
 * exception crosses the COM boundary.
 */
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Util;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell.Interop;

namespace JetBrains.VsIntegration.ActionManagement
{
  /// <summary>
  ///   This is a high priority command target registered with VS that 
  ///   handles the execution and status queries.
  /// </summary>
  internal class VsActionManagerPriorityCommandTarget : IOleCommandTarget
  {
    /// <summary>
    /// The OLE "command not supported" HRESULT; unchecked is needed because 0x80040100 is larger
    /// than int.MaxValue.
    /// </summary>
    private const int OLECMDERR_E_NOTSUPPORTED = unchecked((int) 0x80040100);

    [NotNull] private readonly VsActionManager myActionManager;

    public VsActionManagerPriorityCommandTarget([NotNull] Lifetime lifetime, [NotNull] VsActionManager actionman, IVsRegisterPriorityCommandTarget vsRegisterPriorityCommandTarget)
    {
      if (lifetime == null) throw new System.ArgumentNullException("lifetime");
      if (actionman == null) throw new System.ArgumentNullException("actionman");

      myActionManager = actionman;

      // Both lambdas share this cookie: registration writes it when the bracket opens, and
      // unregistration reads it when the lifetime terminates.
      uint dwPriorityCommandTargetCookie = 0;
      lifetime.AddBracket(() => vsRegisterPriorityCommandTarget.RegisterPriorityCommandTarget(0, this, out dwPriorityCommandTargetCookie),
                          () => vsRegisterPriorityCommandTarget.UnregisterPriorityCommandTarget(dwPriorityCommandTargetCookie));
    }

    int IOleCommandTarget.Exec(ref System.Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, System.IntPtr pvaIn, System.IntPtr pvaOut)
    {
      try
      {
        // The unsigned command number and exec option are reinterpreted as the managed types, and
        // the manager's result is returned as an int HRESULT.
        return (int) myActionManager.OleCommandTargetExec(new System.ComponentModel.Design.CommandID(pguidCmdGroup, (int) nCmdID), (OLECMDEXECOPT) nCmdexecopt,
                                                    pvaIn, pvaOut, VsActionManager.VsCommandHandlerStage.FirstChance);
      }
      catch (System.Exception ex)
      {
        // Logged and reported as not supported, which tells Visual Studio this target did not
        // handle the command.
        Logger.LogException(ex);
        return OLECMDERR_E_NOTSUPPORTED;
      }
    }

    unsafe int IOleCommandTarget.QueryStatus(ref System.Guid pguidCmdGroup, uint cCmds, OLECMD[] prgCmds, [NotNull] System.IntPtr pCmdText)
    {
      try
      {
        // The raw text pointer is cast to OLECMDTEXT*, which is why the method is unsafe; the
        // commands array is passed through as is.
        return (int) myActionManager.OleCommandTargetQueryStatus(pguidCmdGroup, prgCmds, (OLECMDTEXT*) pCmdText, VsActionManager.VsCommandHandlerStage.FirstChance);
      }
      catch (System.Exception ex)
      {
        Logger.LogException(ex);
        return OLECMDERR_E_NOTSUPPORTED;
      }
    }
  }
}
