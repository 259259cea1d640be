/*
 * Declares six advapi32 registry entry points for callers that work with raw key handles and
 * buffers in unsafe code. Each passes strings as UTF-16, binds to the exact W name and returns the
 * Win32 status code instead of throwing.
 */
using System.Runtime.InteropServices;

namespace JetBrains.Interop.WinApi
{
  /// <summary>
  /// Raw P/Invoke over the advapi32 registry functions; each returns a <see cref="WinError"/> code, 0 on success.
  /// </summary>
  public static class Advapi32Dll
  {
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern unsafe int RegCloseKey(void* hKey);

    /// <summary>
    /// phkResult receives the opened or created key handle, which the caller must close with
    /// RegCloseKey; lpdwDisposition tells whether the key was new or already existed.
    /// </summary>
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern unsafe int RegCreateKeyExW(void* hKey, string lpSubKey, uint Reserved, char* lpClass, uint dwOptions, uint samDesired, void* lpSecurityAttributes, void** phkResult, uint* lpdwDisposition);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern unsafe int RegDeleteValueW(void* hKey, string lpValueName);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern unsafe int RegOpenKeyExW(void* hKey, string lpSubKey, uint ulOptions, uint samDesired, void** phkResult);

    /// <summary>
    /// lpcbData works both ways: going in it is the buffer size in bytes, coming out it is the data
    /// size; lpType receives the value's registry type.
    /// </summary>
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern unsafe int RegQueryValueExW(void* hKey, string lpValueName, uint* lpReserved, uint* lpType, byte* lpData, uint* lpcbData);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern unsafe int RegSetValueExW(void* hKey, string lpValueName, uint Reserved, uint dwType, byte* lpData, uint cbData);
  }
}
