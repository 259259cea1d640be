/*
 * Declares, for COM interop, the taskbar methods reached by casting the created shell object. The
 * runtime calls each method by its position in the native table, not by its name. A failed HRESULT
 * from a void method is raised as an exception, except on the two PreserveSig methods, which
 * return it.
 */
using System;
using System.Runtime.InteropServices;

namespace JetBrains.UI.TaskBar
{
  /// <summary>
  /// The Windows 7 taskbar button interface (the shell's taskbar list, fourth version). Methods are
  /// in the order of the native table, the first five from the first version.
  /// </summary>
  [ComImport]
  [Guid("c43dc798-95d1-4bea-9030-bb99e2983a1a")]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  internal interface IWin7TaskBar
  {
    void HrInit();
    void AddTab(IntPtr hwnd);
    void DeleteTab(IntPtr hwnd);
    void ActivateTab(IntPtr hwnd);
    void SetActiveAlt(IntPtr hwnd);
    /// <summary>
    /// The Bool marshalling passes the flag as a four-byte Win32 BOOL, not a one-byte bool.
    /// </summary>
    void MarkFullscreenWindow(IntPtr hwnd, [MarshalAs(UnmanagedType.Bool)] bool fFullscreen);
    void SetProgressValue(IntPtr hwnd, ulong ullCompleted, ulong ullTotal);
    void SetProgressState(IntPtr hwnd, TBPFLAG tbpFlags);
    void RegisterTab(IntPtr hwndTab, IntPtr hwndMDI);
    void UnregisterTab(IntPtr hwndTab);
    void SetTabOrder(IntPtr hwndTab, IntPtr hwndInsertBefore);
    void SetTabActive(IntPtr hwndTab, IntPtr hwndInsertBefore, uint dwReserved);
    /// <summary>
    /// Returns the raw HRESULT as uint, so the caller must check it; zero means success.
    /// </summary>
    [PreserveSig]
    uint ThumbBarAddButtons(IntPtr hwnd, uint cButtons, [MarshalAs(UnmanagedType.LPArray)] THUMBBUTTON[] pButtons);
    [PreserveSig]
    uint ThumbBarUpdateButtons(IntPtr hwnd, uint cButtons, [MarshalAs(UnmanagedType.LPArray)] THUMBBUTTON[] pButtons);
    void ThumbBarSetImageList(IntPtr hwnd, IntPtr himl);
    /// <summary>
    /// The description goes to the shell as a null-terminated UTF-16 string.
    /// </summary>
    void SetOverlayIcon(IntPtr hwnd, IntPtr hIcon, [MarshalAs(UnmanagedType.LPWStr)] string pszDescription);
    void SetThumbnailTooltip(IntPtr hwnd, [MarshalAs(UnmanagedType.LPWStr)] string pszTip);
    void SetThumbnailClip(IntPtr hwnd, IntPtr prcClip);
    void SetTabProperties(IntPtr hwndTab, STPFLAG stpFlags);
  }
}
