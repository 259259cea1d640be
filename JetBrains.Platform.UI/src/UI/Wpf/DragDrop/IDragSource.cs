/*
 * Source side of WPF drag and drop, notified when dragging starts and after a drop.
 */
namespace JetBrains.UI.Wpf.DragDrop
{
  public interface IDragSource
  {
    void StartDrag(IDragInfo dragInfo);
    void Dropped(IDropInfo dropInfo);
  }
}
