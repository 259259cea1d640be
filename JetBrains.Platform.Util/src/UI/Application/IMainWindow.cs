using System.Windows.Forms;

namespace JetBrains.UI.Application
{
  /// <summary>
  /// The host's main window, the owner of the dialogs and popups the platform shows; its handle may be zero while there is none.
  /// </summary>
  public interface IMainWindow : IWin32Window
  {
  }
}
