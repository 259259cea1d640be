/*
 * Binds shlwapi's SHDeleteKeyW, which deletes a registry subkey and all its values, taking the
 * parent key handle as an untyped pointer.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;


namespace JetBrains.Interop.WinApi
{
#region Managed PInvoke methods

/// <summary>
/// SetLastError = true lets callers read the Win32 error code through Marshal.GetLastWin32Error
/// right after a call fails.
/// </summary>
public static class ShlwapiDll
{
  /// <summary>
  /// <para>Deletes a subkey and all its values.</para>
  /// </summary>
  [DllImport("shlwapi.dll", EntryPoint = "SHDeleteKeyW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
  public static extern unsafe System.Int32 SHDeleteKeyW(
      void* hkey
    , System.String pszSubKey);
}
#endregion
} // namespace JetBrains.Interop.WinApi
