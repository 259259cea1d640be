/*
 * Wraps an OLE command target and forwards QueryStatus and Exec to it unchanged, returning its
 * result code. The wrapped target stays reachable through Raw.
 */
using JetBrains.Annotations;
using Microsoft.VisualStudio.OLE.Interop;

namespace JetBrains.VsIntegration.Application
{
  public class VsUIHostCommandDispatcher : IOleCommandTarget
  {
    [NotNull]
    public readonly IOleCommandTarget Raw;

    public VsUIHostCommandDispatcher(IOleCommandTarget oleCommandTarget)
    {
      // The argument is stored as given. Callers must pass a non-null target, because every
      // forwarded call dereferences Raw.
      Raw = oleCommandTarget;
    }

    public int QueryStatus(ref System.Guid pguidCmdGroup, uint cCmds, OLECMD[] prgCmds, System.IntPtr pCmdText)
    {
      return Raw.QueryStatus(ref pguidCmdGroup, cCmds, prgCmds, pCmdText);
    }

    public int Exec(ref System.Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, System.IntPtr pvaIn, System.IntPtr pvaOut)
    {
      return Raw.Exec(ref pguidCmdGroup, nCmdID, nCmdexecopt, pvaIn, pvaOut);
    }
  }
}
