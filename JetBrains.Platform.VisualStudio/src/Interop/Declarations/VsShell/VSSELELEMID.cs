using System.Diagnostics.CodeAnalysis;
using Microsoft.VisualStudio;

namespace JetBrains.VsIntegration.Interop.Declarations.VsShell
{
  /// <summary>
  /// The selection elements the IDE's selection monitor reports, with the ids the IDE gives them.
  /// </summary>
  [SuppressMessage("ReSharper", "InconsistentNaming", Justification = "The names match the underlying C++ strucure")]
  public enum VSSELELEMID : uint
  {
    SEID_WindowFrame = VSConstants.VSSELELEMID.SEID_WindowFrame,
  }
}
