/*
 * Handler for selection change events, which passes the selection manager.
 */
namespace JetBrains.UI.Avalon.TreeListView.Contracts
{
  public delegate void SelectionChangedDelegate(ISelectionManager sender);
}
