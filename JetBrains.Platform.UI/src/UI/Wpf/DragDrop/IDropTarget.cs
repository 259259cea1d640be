/*
 * Target side that reacts to drag-over and drop and chooses the insertion index.
 */
namespace JetBrains.UI.Wpf.DragDrop
{
  public interface IDropTarget
  {
    void DragOver(IDropInfo dropInfo);
    void Drop(IDropInfo dropInfo);
    int CoerceInsertIndex(IDropInfo dropInfo);
  }
}
