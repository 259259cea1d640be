/*
 * Callback an owner receives when its presentable item image collection changes.
 */
namespace JetBrains.CommonControls
{
  public interface IPresentableItemImageOwner
  {
    void NotifyImageCollectionChanged();
  }
}
