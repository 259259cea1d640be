using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace JetBrains.Interop.WinApi
{
  /// <summary>
  /// P/Invoke over ole32.
  /// </summary>
  public static class Ole32Dll
  {
    /// <summary>
    /// The functions with their HRESULT turned into an exception (not preserved as the return value); the return value is
    /// the out parameter.
    /// </summary>
    public static class NonPreserveSig
    {
      /// <summary>
      /// The running object table of this machine. <paramref name="reserved"/> must be zero.
      /// </summary>
      [DllImport("ole32.dll", ExactSpelling = true, PreserveSig = false)]
      public static extern IRunningObjectTable GetRunningObjectTable(uint reserved);

      /// <summary>
      /// An item moniker naming <paramref name="lpszItem"/>, its parts separated by <paramref name="lpszDelim"/>.
      /// </summary>
      [DllImport("ole32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = false)]
      public static extern IMoniker CreateItemMoniker(string lpszDelim, string lpszItem);
    }
  }
}
