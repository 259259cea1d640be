using System;

namespace JetBrains.Interop.WinApi.Interfaces
{
  /// <summary>
  /// Flags of <see cref="IProgressDialog.StartProgressDialog"/>.
  /// </summary>
  [Flags]
  public enum PROGDLG_FLAGS : uint
  {
    /// <summary>
    /// These are bits: combine them with | and pass them to the native call unchanged.
    /// </summary>
    PROGDLG_AUTOTIME = 0x00000002,
    PROGDLG_NOTIME = 0x00000004,
    PROGDLG_NOMINIMIZE = 0x00000008,
    PROGDLG_MARQUEEPROGRESS = 0x00000020,
    PROGDLG_NOCANCEL = 0x00000040,
  }
}
