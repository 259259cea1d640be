/*
 * A menu items filter that also holds an observable list of further filters.
 */
using JetBrains.DataFlow;

namespace JetBrains.UI.PopupMenu.Impl
{
  public interface IMenuItemsContainer : IMenuItemsFilter
  {
    IListEvents<IMenuItemsFilter> Filters { get; }
  }
}
