/*
 * Action bar that opens as a context menu at a WPF screen point.
 */
using System.Windows;

namespace JetBrains.ActionManagement
{
  public interface IActionContextMenu : IActionBar
  {
    void BeginShow(Point ptScreen);
  }
}
