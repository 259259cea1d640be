/*
 * How SetSelection applies a node range: add, remove, toggle or set.
 */
namespace JetBrains.UI.Avalon.TreeListView.Contracts
{
  public enum SelectionOperation
  {
    Add,
    Remove,
    Toggle,
    Set
  }
}
