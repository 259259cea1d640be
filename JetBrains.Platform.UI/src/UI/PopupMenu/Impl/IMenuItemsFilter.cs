/*
 * One stage of menu item processing. Items enter through InputItems and leave through OutputItems,
 * with signals for delete, execute and expand requests and a busy flag.
 */
using JetBrains.DataFlow;

namespace JetBrains.UI.PopupMenu.Impl
{
  public interface IMenuItemsFilter
  {
    ISignal<JetPopupMenuItem> IncomingDelete { get; }
    ISignal<JetPopupMenuItem> IncomingExecute { get; }
    Signal<JetPopupMenuItem> IncomingExpand { get; }
    IListEvents<JetPopupMenuItem> InputItems { get; }
    IProperty<bool> IsBusy { get; }
    IListEvents<JetPopupMenuItem> OutputItems { get; }
  }
}
