/*
 * Wraps a search handle so that releasing it calls FindClose; because zero and -1 count as invalid
 * handles, neither value is ever passed to FindClose.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace JetBrains.Interop.WinApi.Wrappers
{
  /// <summary>
  /// A FindFirstFileW search handle, closed with FindClose.
  /// </summary>
  public sealed class SafeFindHandle : SafeHandleZeroOrMinusOneIsInvalid
  {
    /// <summary>
    /// base(true): the handle is owned, so releasing closes it.
    /// </summary>
    private SafeFindHandle()
      : base(true)
    {
    }

    [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
    private static extern bool FindClose(System.IntPtr hFindFile);

    protected override bool ReleaseHandle()
    {
      return FindClose(handle);
    }
  }
}
