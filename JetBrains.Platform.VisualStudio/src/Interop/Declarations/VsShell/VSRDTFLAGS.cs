using System;
using System.Diagnostics.CodeAnalysis;
using Microsoft.VisualStudio.Shell.Interop;

namespace JetBrains.VsIntegration.Interop.Declarations.VsShell
{
  /// <summary>
  /// The running document table's lock types and document flags, with the values the IDE gives them.
  /// </summary>
  [Flags]
  [SuppressMessage("ReSharper", "InconsistentNaming", Justification = "The names match the underlying C++ strucure")]
  public enum VSRDTFLAGS : uint
  {
    Nil = 0,
    RDT_NoLock = _VSRDTFLAGS.RDT_NoLock,
    RDT_ReadLock = _VSRDTFLAGS.RDT_ReadLock,
    RDT_EditLock = _VSRDTFLAGS.RDT_EditLock,
    RDT_RequestUnlock = _VSRDTFLAGS.RDT_RequestUnlock,
    RDT_Unlock_NoSave = _VSRDTFLAGS.RDT_Unlock_NoSave,
  }
}
