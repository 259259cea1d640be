using System.Diagnostics.CodeAnalysis;
using Microsoft.VisualStudio.Shell.Interop;

namespace JetBrains.VsIntegration.Interop.Declarations.VsShell
{
  /// <summary>
  /// The running document table's save options, with the values the IDE gives them.
  /// </summary>
  [SuppressMessage("ReSharper", "InconsistentNaming", Justification = "The names match the underlying C++ strucure")]
  public enum VSRDTSAVEOPTIONS : uint
  {
    SaveIfDirty = __VSRDTSAVEOPTIONS.RDTSAVEOPT_SaveIfDirty,
  }
}
