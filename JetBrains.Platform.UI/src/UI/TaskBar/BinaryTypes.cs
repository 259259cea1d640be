/*
 * Managed mirrors of Windows taskbar interop types: progress states, thumbnail and peek flags, and
 * the THUMBBUTTON struct with its mask and flags. The struct uses sequential layout for
 * marshaling, so field order and enum values must match the native definitions.
 */
using System;
using System.Runtime.InteropServices;

namespace JetBrains.UI.TaskBar
{
  internal enum TBPFLAG
  {
    TBPF_NOPROGRESS = 0,
    TBPF_INDETERMINATE = 0x1,
    TBPF_NORMAL = 0x2,
    TBPF_ERROR = 0x4,
    TBPF_PAUSED = 0x8
  }
  
  internal enum STPFLAG
  {
    STPF_NONE  = 0,
    STPF_USEAPPTHUMBNAILALWAYS = 0x1,
    STPF_USEAPPTHUMBNAILWHENACTIVE = 0x2,
    STPF_USEAPPPEEKALWAYS = 0x4,
    STPF_USEAPPPEEKWHENACTIVE = 0x8
  }

  // from MSDN
  
  internal enum THBMASK
  {
    THB_BITMAP = 0x0001,
    THB_ICON = 0x0002,
    THB_TOOLTIP = 0x0004,
    THB_FLAGS = 0x0008
  }

  [Flags()]
  internal enum THBFLAGS
  {
    /// <summary>
    /// THBF_ENABLED is zero, so it means no other flag is set and cannot be detected with a bitwise
    /// AND.
    /// </summary>
    THBF_ENABLED = 0,
    THBF_DISABLED = 0x0001,
    THBF_DISMISSONCLICK = 0x0002,
    THBF_NOBACKGROUND = 0x0004,
    THBF_HIDDEN = 0x0008,
    THBF_NONINTERACTIVE = 0x0010
  }
  
  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
  internal struct THUMBBUTTON
  {
    internal const int THBN_CLICKED = 0x1800;

    /// <summary>
    /// Marshaled as a 4-byte unsigned integer to fit the native DWORD field.
    /// </summary>
    [MarshalAs(UnmanagedType.U4)] 
    internal THBMASK dwMask;
    internal uint iId;
    internal uint iBitmap;
    internal IntPtr hIcon;
    /// <summary>
    /// Marshaled as an inline buffer of 260 characters. Under CharSet.Auto the characters are
    /// Unicode on Windows NT-based systems.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
    internal string szTip;
    [MarshalAs(UnmanagedType.U4)] 
    internal THBFLAGS dwFlags;
  }
}
