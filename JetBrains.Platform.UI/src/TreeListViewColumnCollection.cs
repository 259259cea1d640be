/*
 * Keeps each TreeListViewColumn placed in this collection pointed at the TreeListView that owns
 * it, so the column can report sort changes to that tree.
 */
using System.Windows;
using System.Windows.Controls;
using JetBrains.UI.Avalon.TreeListView;
using JetBrains.UI.Avalon.TreeListView.Contracts;
using JetBrains.UI.Utils;
using JetBrains.Util;

class TreeListViewColumnCollection : GridViewColumnCollection
{
  readonly TreeListView myTreeListView;

  public TreeListViewColumnCollection(TreeListView treeListView)
  {
    myTreeListView = treeListView;
  }
  /// <summary>
  /// Both the insert path and the replace path set the owner before the base call, so the column
  /// has its tree before the collection announces the change.
  /// </summary>
  protected override void InsertItem(int index, GridViewColumn column)
  {
    SetOwner(column);
    base.InsertItem(index, column);
  }

  /// <summary>
  /// Other GridViewColumn types are passed through unchanged, because only TreeListViewColumn has
  /// an owner slot.
  /// </summary>
  void SetOwner(GridViewColumn column)
  {
    var treeListViewColumn = column as TreeListViewColumn;
    if (treeListViewColumn == null)
      return;
    treeListViewColumn.TreeListView = myTreeListView;
  }

  protected override void SetItem(int index, GridViewColumn column)
  {
    SetOwner(column);
    base.SetItem(index, column);
  }
}
