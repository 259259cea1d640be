/*
 * Two keyboard acceleration modes with plain sequential values 0 and 1; the enum has no Flags
 * attribute.
 */
namespace JetBrains.UI.PopupMenu
{
  public enum KeyboardAccelerationFlags
  {
    QuickSearch,
    Mnemonics
  }
}
