using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;


namespace JetBrains.Interop.WinApi
{
#region Managed PInvoke methods

/// <summary>
/// SHGetKnownFolderPath returns a string allocated by the native side through ppszPath, and the
/// caller owns it; the pointer is not freed here.
/// </summary>
public static class Shell32Dll
{
  /// <summary>
  /// <para>Retrieves the fully qualified path for a known folder.</para>
  /// </summary>
  [DllImport("shell32.dll", EntryPoint = "SHGetKnownFolderPath", ExactSpelling = true, CharSet = CharSet.Unicode)]
  public static extern unsafe System.Int32 SHGetKnownFolderPath(
      System.Guid* rfid
    , uint dwFlags
    , void* hToken
    , char** ppszPath);

  /// <summary>
  /// <para>Sends a message to the taskbar's status area.</para>
  /// </summary>
  [DllImport("shell32.dll", EntryPoint = "Shell_NotifyIconW", ExactSpelling = true, CharSet = CharSet.Unicode)]
  public static extern unsafe System.Int32 Shell_NotifyIconW(
      uint message
    , void* pnid);

  /// <summary>
  /// <para>Performs an action on a file or folder, such as copying, moving, renaming, deleting, or launching (opening). If the folder belongs to a virtual folder, it can launch an application or perform another action to open the folder. <strong>ShellExecuteEx</strong> can open a Uniform Resource Identifier (URI) that specifies a file type.</para>
  /// </summary>
  [DllImport("shell32.dll", EntryPoint = "ShellExecuteExW", ExactSpelling = true, CharSet = CharSet.Unicode)]
  public static extern System.Int32 ShellExecuteExW(
      ref JetBrains.Interop.WinApi.SHELLEXECUTEINFO lpExecInfo);

  /// <summary>
  /// <para>Retrieves information about an object in the file system, such as a file, folder, directory, or drive root.</para>
  /// </summary>
  [DllImport("shell32.dll", EntryPoint = "SHGetFileInfoW", ExactSpelling = true, CharSet = CharSet.Unicode)]
  public static extern unsafe System.UIntPtr SHGetFileInfoW(
      System.String pszPath
    , uint dwFileAttributes
    , JetBrains.Interop.WinApi.SHFILEINFO* psfi
    , uint cbFileInfo
    , uint uFlags);
}
#endregion
} // namespace JetBrains.Interop.WinApi
