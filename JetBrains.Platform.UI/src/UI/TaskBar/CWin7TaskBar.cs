using System.Runtime.InteropServices;

namespace JetBrains.UI.TaskBar
{
  /// <summary>
  /// The shell's taskbar list object; created and cast to <see cref="IWin7TaskBar"/>.
  /// </summary>
  [ComImport]
  [Guid("56FDF344-FD6D-11d0-958A-006097C9A090")]
  [ClassInterface(ClassInterfaceType.None)]
  internal class CWin7TaskBar
  {
  }
}
