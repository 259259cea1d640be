using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Text;


namespace JetBrains.Interop.WinApi
{
#region Managed PInvoke methods

/// <summary>
/// Callers must size the builder's capacity before the call, because the native side writes into it
/// without a length argument.
/// </summary>
public static class SHFolderDll
{
  /// <summary>
  /// <para>Gets the path for a folder identified by the specified CSIDL value.</para>
  /// </summary>
  [DllImport("shfolder.dll", EntryPoint = "SHGetFolderPathW", ExactSpelling = true, CharSet = CharSet.Unicode)]
  public static extern unsafe System.Int32 SHGetFolderPathW(
      void* hwndOwner
    , int nFolder
    , void* hToken
    , uint dwFlags
    , System.Text.StringBuilder lpszPath);
}
#endregion
} // namespace JetBrains.Interop.WinApi
