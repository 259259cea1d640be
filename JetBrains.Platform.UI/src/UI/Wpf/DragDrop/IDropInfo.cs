namespace JetBrains.UI.Wpf.DragDrop
{
  /// <summary>
  /// Describes a drop (or a drag over a target), passed to <see cref="IDropTarget"/> and back to the
  /// <see cref="IDragSource"/>.
  /// </summary>
  public interface IDropInfo
  {
  }
}
