using System.Diagnostics.CodeAnalysis;
using Microsoft.VisualStudio.Shell.Interop;

namespace JetBrains.VsIntegration.Interop.Declarations.VsShell
{
  /// <summary>
  /// The IDE shell's properties (<see cref="IVsShell.GetProperty"/>), with the ids the IDE gives them.
  /// </summary>
  [SuppressMessage("ReSharper", "InconsistentNaming", Justification = "The names match the underlying C++ strucure")]
  public enum VSSPROPID
  {
    VSSPROPID_InstallDirectory = __VSSPROPID.VSSPROPID_InstallDirectory,
    VSSPROPID_Zombie = __VSSPROPID.VSSPROPID_Zombie,
    VSSPROPID_SKUEdition = __VSSPROPID2.VSSPROPID_SKUEdition,
    VSSPROPID_SubSKUEdition = __VSSPROPID2.VSSPROPID_SubSKUEdition,
    VSSPROPID_ReleaseVersion = __VSSPROPID5.VSSPROPID_ReleaseVersion,
  }
}
