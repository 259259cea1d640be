using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;


namespace JetBrains.Interop.WinApi
{
#region Managed PInvoke methods

/// <summary>
/// Usual order: get the size, allocate that many bytes, read the block into it, then query it. A
/// size of zero means no version resource or an error, so stop before allocating.
/// </summary>
public static partial class VersionDll
{
  /// <summary>
  /// <para>Determines the size, in bytes, of the version information of a specified file.</para>
  /// </summary>
  [DllImport("version.dll", EntryPoint = "GetFileVersionInfoSizeW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
  public static extern unsafe System.UInt32 GetFileVersionInfoSizeW(
      System.String lptstrFilename
    , uint* lpdwHandle);

  /// <summary>
  /// <para>retrieves version information for a specified file. Once the size of the version information block is determined through a call to GetFileVersionInfoSize, GetFileVersionInfo can retrieve the block of data.</para>
  /// </summary>
  [DllImport("version.dll", EntryPoint = "GetFileVersionInfoW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
  public static extern unsafe System.Int32 GetFileVersionInfoW(
      System.String lptstrFilename
    , uint dwHandle
    , uint dwLen
    , void* lpData);

  /// <summary>
  /// <para>Retrieves specified version information from the specified version-information resource, obtaining the information about the file version.</para>
  /// <para>For a complete sample implementation for this group of functions, see the Version-Information Sample.</para>
  /// <para>The pointers to the requested version-information data remain valid until the application closes or it discards the resources by calling <see cref="M:JetBrains.Interop.WinApi.VersionDll.GetFileVersionInfoSizeW(System.String,System.UInt32*)"/> or <see cref="M:JetBrains.Interop.WinApi.VersionDll.GetFileVersionInfoW(System.String,System.UInt32,System.UInt32,System.Void*)"/> to read a different file. The pointers are no longer valid after the resources are freed.</para>
  /// </summary>
  [DllImport("version.dll", EntryPoint = "VerQueryValueW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
  public static extern unsafe System.Int32 VerQueryValueW(
      void* pBlock
    , System.String lpSubBlock
    , void** lplpBuffer
    , uint* puLen);
}
#endregion
} // namespace JetBrains.Interop.WinApi
