/*
 * Exposes the anchoring rectangle as an observable WPF Rect property.
 */
using System.Windows;
using JetBrains.DataFlow;

namespace JetBrains.UI
{
  public interface IAnchoringRect
  {
    IProperty<Rect> Rectangle { get; }
  }
}
