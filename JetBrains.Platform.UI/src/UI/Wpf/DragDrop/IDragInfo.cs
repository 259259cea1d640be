/*
 * Drag state for WPF drag and drop: the mouse button and start point, the source collection, item
 * and items, their visual elements, and settable data and effects.
 */
using System.Collections;
using System.Windows;
using System.Windows.Input;

namespace JetBrains.UI.Wpf.DragDrop
{
  public interface IDragInfo
  {
    object Data { get; set; }
    Point DragStartPosition { get; }
    DragDropEffects Effects { get; set; }
    MouseButton MouseButton { get; }
    IEnumerable SourceCollection { get; }
    object SourceItem { get; }
    IEnumerable SourceItems { get; }
    UIElement VisualSource { get; }
    UIElement VisualSourceItem { get; }
  }
}
