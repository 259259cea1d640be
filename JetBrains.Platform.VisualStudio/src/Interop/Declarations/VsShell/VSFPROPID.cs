/*
 * Exposes a subset of the window frame property ids as a local enum, with each member taking its
 * value from the same-named member of the interop library's __VSFPROPID.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.VisualStudio.Shell.Interop;

namespace JetBrains.VsIntegration.Interop.Declarations.VsShell
{
  /// <summary>
  /// The IDE window frame's properties (<see cref="IVsWindowFrame.GetProperty"/>), with the ids the IDE gives them.
  /// </summary>
  [SuppressMessage("ReSharper", "InconsistentNaming", Justification = "The names match the underlying C++ strucure")]
  public enum VSFPROPID
  {
    /// <summary>
    /// Because each value is copied rather than renumbered, casting a member to int yields the
    /// exact id that IVsWindowFrame.GetProperty expects.
    /// </summary>
    VSFPROPID_LAST = __VSFPROPID.VSFPROPID_LAST,
    VSFPROPID_Type = __VSFPROPID.VSFPROPID_Type,
    VSFPROPID_ViewHelper = __VSFPROPID.VSFPROPID_ViewHelper,
    VSFPROPID_OwnerCaption = __VSFPROPID.VSFPROPID_OwnerCaption,
    VSFPROPID_pszMkDocument = __VSFPROPID.VSFPROPID_pszMkDocument,
    VSFPROPID_guidEditorType = __VSFPROPID.VSFPROPID_guidEditorType,
    VSFPROPID_GuidPersistenceSlot = __VSFPROPID.VSFPROPID_GuidPersistenceSlot,
  }
}
