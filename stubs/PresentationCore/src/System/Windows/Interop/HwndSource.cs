// Stand-in for WPF's System.Windows.Interop.HwndSource (PresentationCore) on Mono, which has no WPF: the type and
// FromHwnd and Handle, which 004's data rule finder (FindAvalonAndWinFormsDataRules) uses for each window it walks.
namespace System.Windows.Interop
{
  /// <summary>
  /// A Win32 window that hosts WPF content.
  /// </summary>
  public class HwndSource : PresentationSource
  {
    private IntPtr myHandle;

    /// <summary>
    /// The window's handle.
    /// </summary>
    public IntPtr Handle
    {
      get { return myHandle; }
    }

    /// <summary>
    /// The WPF source that owns the window, or null; under Mono no window hosts WPF content, so always null.
    /// </summary>
    public static HwndSource FromHwnd(IntPtr hwnd)
    {
      return null;
    }
  }
}
