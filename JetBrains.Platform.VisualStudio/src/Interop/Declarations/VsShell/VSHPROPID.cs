/*
 * Mirrors the IDE hierarchy property ids from the interop __VSHPROPID enum under the same names.
 * Each member takes its value from its namesake, so the numbers follow the referenced interop
 * assembly rather than being written here. Callers can cast a member to int wherever the IDE
 * expects a hierarchy property id.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.VisualStudio.Shell.Interop;

namespace JetBrains.VsIntegration.Interop.Declarations.VsShell
{
  /// <summary>
  /// The IDE hierarchy's item properties (<see cref="IVsHierarchy.GetProperty"/>), with the ids the IDE gives them.
  /// </summary>
  [SuppressMessage("ReSharper", "InconsistentNaming", Justification = "The names match the underlying C++ strucure")]
  public enum VSHPROPID
  {
    /// <summary>
    /// The members are listed alphabetically, not by id. Because each value comes from the
    /// referenced constant, reordering or adding members never shifts the others' values, unlike
    /// members without explicit values.
    /// </summary>
    VSHPROPID_BrowseObject = __VSHPROPID.VSHPROPID_BrowseObject,
    VSHPROPID_Caption = __VSHPROPID.VSHPROPID_Caption,
    VSHPROPID_Expandable = __VSHPROPID.VSHPROPID_Expandable,
    VSHPROPID_ExtObject = __VSHPROPID.VSHPROPID_ExtObject,
    VSHPROPID_FirstChild = __VSHPROPID.VSHPROPID_FirstChild,
    VSHPROPID_FirstVisibleChild = __VSHPROPID.VSHPROPID_FirstVisibleChild,
    VSHPROPID_HasEnumerationSideEffects = __VSHPROPID.VSHPROPID_HasEnumerationSideEffects,
    VSHPROPID_IconHandle = __VSHPROPID.VSHPROPID_IconHandle,
    VSHPROPID_IconImgList = __VSHPROPID.VSHPROPID_IconImgList,
    VSHPROPID_IconIndex = __VSHPROPID.VSHPROPID_IconIndex,
    VSHPROPID_IsHiddenItem = __VSHPROPID.VSHPROPID_IsHiddenItem,
    VSHPROPID_IsNewUnsavedItem = __VSHPROPID.VSHPROPID_IsNewUnsavedItem,
    VSHPROPID_IsNonMemberItem = __VSHPROPID.VSHPROPID_IsNonMemberItem,
    VSHPROPID_LAST = __VSHPROPID.VSHPROPID_LAST,
    VSHPROPID_NextSibling = __VSHPROPID.VSHPROPID_NextSibling,
    VSHPROPID_NextVisibleSibling = __VSHPROPID.VSHPROPID_NextVisibleSibling,
    VSHPROPID_ParentHierarchy = __VSHPROPID.VSHPROPID_ParentHierarchy,
    VSHPROPID_ProjectDir = __VSHPROPID.VSHPROPID_ProjectDir,
    VSHPROPID_ProjectIDGuid = __VSHPROPID.VSHPROPID_ProjectIDGuid,
    VSHPROPID_ProjectName = __VSHPROPID.VSHPROPID_ProjectName,
    VSHPROPID_SaveName = __VSHPROPID.VSHPROPID_SaveName,
    VSHPROPID_ShowOnlyItemCaption = __VSHPROPID.VSHPROPID_ShowOnlyItemCaption,
    VSHPROPID_TypeGuid = __VSHPROPID.VSHPROPID_TypeGuid,
  }
}
