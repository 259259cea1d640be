using System;
using System.Runtime.InteropServices;

namespace JetBrains.Interop.WinApi.Interfaces
{
  /// <summary>
  /// The shell's progress dialog. The methods stand in vtable order, so each call hits its native
  /// slot; line numbers of SetLine are 1 to 3.
  /// </summary>
  [ComImport]
  [Guid("EBBC7C04-315E-11d2-B62F-006097DF5BD4")]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  public interface IProgressDialog
  {
    void StartProgressDialog(IntPtr hwndParent, [MarshalAs(UnmanagedType.IUnknown)] object punkEnableModless, PROGDLG_FLAGS dwFlags, IntPtr pvResevered);
    void StopProgressDialog();
    void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string pwzTitle);
    void SetAnimation(IntPtr hInstAnimation, int idAnimation);
    /// <summary>Nonzero once the user has pressed Cancel.</summary>
    [PreserveSig]
    int HasUserCancelled();
    void SetProgress(int dwCompleted, int dwTotal);
    void SetProgress64(ulong ullCompleted, ulong ullTotal);
    void SetLine(int dwLineNum, [MarshalAs(UnmanagedType.LPWStr)] string pwzString, int fCompactPath, IntPtr pvResevered);
    void SetCancelMsg([MarshalAs(UnmanagedType.LPWStr)] string pwzCancelMsg, IntPtr pvResevered);
    void Timer(int dwTimerAction, IntPtr pvResevered);
  }
}
