/*
 * Tells whether a reset covers only an owner's children or its whole subtree.
 */
namespace JetBrains.UI.Avalon.TreeListView.Contracts
{
  public enum ResetType
  {
    ResetChildren,
    ResetSubtree
  }
}
