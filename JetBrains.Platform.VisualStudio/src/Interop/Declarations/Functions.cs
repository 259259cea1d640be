using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace JetBrains.VsIntegration.Interop.Declarations
{
  /// <summary>
  /// Callback function types the IDE's native code calls.
  /// </summary>
  [SuppressMessage("ReSharper", "InconsistentNaming", Justification = "The names match the underlying C++ declarations")]
  public static class Functions
  {
    /// <summary>
    /// The property sheet page callback (PropSheetPageProc): the shell calls it when it creates and when it releases the
    /// page (<paramref name="msg"/> is PSPCB_CREATE / PSPCB_RELEASE); <paramref name="ppsp"/> points to the page.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    public delegate uint LPFNPSPCALLBACK(IntPtr hwnd, uint msg, IntPtr ppsp);
  }
}
