/*
 * Dual COM interface for debugger host calls: attach to one process by its ID, or detach from all
 * of them.
 */
using System;
using System.Runtime.InteropServices;

namespace JetBrains.VsIntegration.Features.Debugger
{
  [ComImport, Guid("151AB269-1EC6-4841-B860-70E96D77FD4A")]
  [InterfaceType(ComInterfaceType.InterfaceIsDual)]
  [ComVisible(true)]
  public interface IDebuggerHostApi
  {
    void AttachToProcess(uint pid);
    void DetachAll();
  }
}
