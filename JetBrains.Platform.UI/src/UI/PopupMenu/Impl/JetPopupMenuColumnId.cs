/*
 * Identifies popup menu columns. MAX follows the real columns, so its value equals their count, 2.
 */
namespace JetBrains.UI.PopupMenu.Impl
{
  public enum JetPopupMenuColumnId
  {
    Icon,
    Label,
    MAX
  }
}
