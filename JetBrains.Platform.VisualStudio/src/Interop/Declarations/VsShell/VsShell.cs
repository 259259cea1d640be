/*
 * Enums that mirror native shell values for web-browser URLs, navigation, refresh, preview
 * resolution, frame closing and document lock holders, whose numbers must match the native ones.
 * Five of the six carry a naming-rule suppression justified by matching the C++ structure.
 */
using System.Diagnostics.CodeAnalysis;

namespace JetBrains.VsIntegration.Interop.Declarations.VsShell
{
  [SuppressMessage("ReSharper", "InconsistentNaming", Justification = "The names match the underlying C++ strucure")]
  public enum VSWBCUSTOMURL
  {
    VSWBCU_Home,
    VSWBCU_Search,
    VSWBCU_Credits,
  }

  [SuppressMessage("ReSharper", "InconsistentNaming", Justification = "The names match the underlying C++ strucure")]
  public enum VSWBNAVIGATEFLAGS
  {
    /// <summary>
    /// These are powers of two, so several flags can be combined with bitwise OR.
    /// </summary>
    VSNWB_ForceNew = 1,
    VSNWB_AddToMRU = 2,
    VSNWB_VsURLOnly = 4,
    VSNWB_WebURLOnly = 8,
  }

  [SuppressMessage("ReSharper", "InconsistentNaming", Justification = "The names match the underlying C++ strucure")]
  public enum VSWBREFRESHTYPE
  {
    /// <summary>
    /// Normal and IfExpired take the implicit values 0 and 1, while Completely is pinned to 3,
    /// skipping 2.
    /// </summary>
    VSWBR_Normal,
    VSWBR_IfExpired,
    VSWBR_Completely = 3,
  }

  public enum VSPREVIEWRESOLUTION
  {
    PR_Default,
    PR_640x480,
    PR_800x600,
    PR_1024x768,
  }

  [SuppressMessage("ReSharper", "InconsistentNaming", Justification = "The names match the underlying C++ strucure")]
  public enum FRAMECLOSE : uint
  {
    NoSave = 0,
    SaveIfDirty = 1,
    PromptSave = 2,
  }

  [SuppressMessage("ReSharper", "InconsistentNaming", Justification = "The names match the underlying C++ strucure")]
  public enum VSREGDOCLOCKHOLDER : uint
  {
    RDLH_WeakLockHolder = 1,
  }
}
