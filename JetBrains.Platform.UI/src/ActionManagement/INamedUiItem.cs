/*
 * UI item with settable text and a flag for whether it can carry a mnemonic.
 */
namespace JetBrains.ActionManagement
{
  public interface INamedUiItem
  {
    bool CanHaveMnemonic { get; }
    string Text { get; set; }
  }
}
