/*
 * Two callback delegates that receive a value, a presentable item, a structure element and a
 * presentation state. The overload with T types the value as T instead of object.
 */
using JetBrains.Util;

namespace JetBrains.UI.TreeView
{
  public delegate void PresentationCallback<TStructureElement, TPresentableItem>(
    object value, TPresentableItem item, TStructureElement structureElement, PresentationState state)
    where TStructureElement : IPresentableStructureElement;

  public delegate void PresentationCallback<TStructureElement, TPresentableItem, T>(
    T value, TPresentableItem item, TStructureElement structureElement, PresentationState state)
    where TStructureElement : IPresentableStructureElement;
}
