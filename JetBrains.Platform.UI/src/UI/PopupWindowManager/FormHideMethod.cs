/*
 * Three ways to hide a popup form, set through IPopupWindow.HideMethod.
 */
namespace JetBrains.UI.PopupWindowManager
{
  public enum FormHideMethod
  {
    Visibility,
    Closing,
    FocusingAndClosing,
  }
}
