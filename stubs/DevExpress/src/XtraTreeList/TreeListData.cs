// Stand-in for DevExpress XtraTreeList's data store (the product is not to be had here): cell values reached by
// node id, written with or without telling the tree.
namespace DevExpress.XtraTreeList
{
  public class TreeListData
  {
    private readonly TreeList myTreeList;

    public TreeListData(TreeList treeList)
    {
      myTreeList = treeList;
    }

    /// <summary>Stores a cell value; with raiseChanged the tree lays out and repaints, else it is left as it is.</summary>
    public void SetValue(int nodeId, object columnId, object value, bool raiseChanged)
    {
      var node = myTreeList.FindNodeByID(nodeId);
      var column = myTreeList.Columns.Find(columnId);
      if (node == null || column == null)
        return;
      node.SetValueCore(column, value);
      if (raiseChanged)
        myTreeList.LayoutChanged();
    }

    public object GetValue(int nodeId, object columnId)
    {
      var node = myTreeList.FindNodeByID(nodeId);
      return node == null ? null : node.GetValue(columnId);
    }
  }
}
