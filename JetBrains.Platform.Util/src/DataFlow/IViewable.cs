using System;

namespace JetBrains.DataFlow
{
  /// <summary>
  /// Calls the viewer for each item, with a lifetime that lasts while the item stays.
  /// </summary>
  public interface IViewable<TItem>
  {
    void View(Lifetime lifetime, Action<Lifetime, TItem> viewer);
  }
}
