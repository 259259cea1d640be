/*
 * Lists the icon theme choices: an automatic option and three fixed ones.
 */
namespace JetBrains.UI.Icons.Settings
{
  public enum IconThemeSelection
  {
    Automatic,
    Color,
    Gray,
    GrayDark
  }
}
