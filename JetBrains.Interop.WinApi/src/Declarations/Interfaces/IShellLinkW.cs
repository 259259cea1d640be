using System;
using System.Runtime.InteropServices;

namespace JetBrains.Interop.WinApi.Declarations.Interfaces
{
  /// <summary>
  /// The Shell link COM interface. The methods stand in vtable order up to SetPath, so each call hits its native slot.
  /// </summary>
  [ComImport]
  [Guid("000214F9-0000-0000-C000-000000000046")]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  public unsafe interface IShellLinkW
  {
    [PreserveSig] HResults GetPath(char* pszFile, int cch, void* pfd, uint fFlags);
    [PreserveSig] HResults GetIDList(void** ppidl);
    [PreserveSig] HResults SetIDList(void* pidl);
    [PreserveSig] HResults GetDescription(char* pszName, int cch);
    [PreserveSig] HResults SetDescription(char* pszName);
    [PreserveSig] HResults GetWorkingDirectory(char* pszDir, int cch);
    [PreserveSig] HResults SetWorkingDirectory(char* pszDir);
    [PreserveSig] HResults GetArguments(char* pszArgs, int cch);
    [PreserveSig] HResults SetArguments(char* pszArgs);
    [PreserveSig] HResults GetHotkey(ushort* pwHotkey);
    [PreserveSig] HResults SetHotkey(ushort wHotkey);
    [PreserveSig] HResults GetShowCmd(int* piShowCmd);
    [PreserveSig] HResults SetShowCmd(int iShowCmd);
    [PreserveSig] HResults GetIconLocation(char* pszIconPath, int cch, int* piIcon);
    [PreserveSig] HResults SetIconLocation(char* pszIconPath, int iIcon);
    [PreserveSig] HResults SetRelativePath(char* pszPathRel, uint dwReserved);
    [PreserveSig] HResults Resolve(IntPtr hwnd, uint fFlags);
    [PreserveSig] HResults SetPath(char* pszFile);
  }

  /// <summary>
  /// The Shell link coclass; creating it yields an <see cref="IShellLinkW"/> that is also an IPersistFile.
  /// </summary>
  [ComImport]
  [Guid("00021401-0000-0000-C000-000000000046")]
  public class CLSID_ShellLink
  {
  }
}
