using System;
using System.Diagnostics.CodeAnalysis;
using Microsoft.VisualStudio.Shell.Interop;

namespace JetBrains.VsIntegration.Interop.Declarations.VsShell
{
  /// <summary>
  /// The running document table's document attributes whose changes the table reports, with the values the IDE gives them.
  /// </summary>
  [Flags]
  [SuppressMessage("ReSharper", "InconsistentNaming", Justification = "The names match the underlying C++ strucure")]
  public enum VSRDTATTRIB : uint
  {
    RDTA_DocDataIsDirty = __VSRDTATTRIB.RDTA_DocDataIsDirty,
    RDTA_DocDataIsNotDirty = __VSRDTATTRIB.RDTA_DocDataIsNotDirty,
  }
}
