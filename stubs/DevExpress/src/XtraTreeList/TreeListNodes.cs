// Stand-in for DevExpress XtraTreeList's TreeListNodes (the product is not to be had here): the ordered child list
// of a node (or the top-level list of a tree). The list is kept in the private ArrayList "nodes", which callers reach
// by reflection to sort or drop children in place.
using System.Collections;

namespace DevExpress.XtraTreeList.Nodes
{
  public class TreeListNodes : ICollection
  {
    private readonly ArrayList nodes = new ArrayList();
    private readonly TreeList myTreeList;
    private readonly TreeListNode myParentNode;

    public TreeListNodes(TreeList treeList, TreeListNode parentNode)
    {
      myTreeList = treeList;
      myParentNode = parentNode;
    }

    public TreeList TreeList
    {
      get { return myTreeList; }
    }

    public TreeListNode ParentNode
    {
      get { return myParentNode; }
    }

    public int Count
    {
      get { return nodes.Count; }
    }

    public TreeListNode this[int index]
    {
      get { return index >= 0 && index < nodes.Count ? (TreeListNode)nodes[index] : null; }
    }

    public TreeListNode FirstNode
    {
      get { return this[0]; }
    }

    public TreeListNode LastNode
    {
      get { return this[nodes.Count - 1]; }
    }

    public int IndexOf(TreeListNode node)
    {
      return nodes.IndexOf(node);
    }

    public virtual void Add(TreeListNode node)
    {
      nodes.Add(node);
      if (myParentNode != null)
        myParentNode.HasChildren = true;
      myTreeList.LayoutChanged();
    }

    public virtual void Clear()
    {
      var removed = new ArrayList(nodes);
      nodes.Clear();
      if (myParentNode != null)
        myParentNode.HasChildren = false;
      foreach (TreeListNode node in removed)
        myTreeList.OnNodeRemoved(node);
    }

    public IEnumerator GetEnumerator()
    {
      return nodes.GetEnumerator();
    }

    public void CopyTo(System.Array array, int index)
    {
      nodes.CopyTo(array, index);
    }

    public bool IsSynchronized
    {
      get { return false; }
    }

    public object SyncRoot
    {
      get { return this; }
    }
  }
}
