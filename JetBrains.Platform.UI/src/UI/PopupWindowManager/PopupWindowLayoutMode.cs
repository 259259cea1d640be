/*
 * Layout mode stored in IPopupWindow.LayoutMode: either None or Full.
 */
namespace JetBrains.UI.PopupWindowManager
{
  public enum PopupWindowLayoutMode
  {
    None,
    Full
  }
}
