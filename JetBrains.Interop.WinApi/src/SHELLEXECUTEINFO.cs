/*
 * Mirrors the ShellExecuteExW parameter block field by field, in sequential Unicode layout, so
 * each string field marshals as a wide-character pointer.
 */
using System;
using System.Runtime.InteropServices;

namespace JetBrains.Interop.WinApi
{
  /// <summary>
  /// The parameter block of ShellExecuteExW; cbSize must hold the structure size.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
  public struct SHELLEXECUTEINFO
  {
    public uint cbSize;
    public uint fMask;
    public IntPtr hwnd;
    public string lpVerb;
    public string lpFile;
    public string lpParameters;
    public string lpDirectory;
    public int nShow;
    public IntPtr hInstApp;
    public IntPtr lpIDList;
    public string lpClass;
    public IntPtr hkeyClass;
    public uint dwHotKey;
    /// <summary>
    /// The native structure uses this one slot for either an icon handle or a monitor handle, and
    /// fMask selects which.
    /// </summary>
    public IntPtr hIconOrMonitor;
    public IntPtr hProcess;
  }
}
