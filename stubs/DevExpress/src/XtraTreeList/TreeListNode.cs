// Stand-in for DevExpress XtraTreeList's TreeListNode (the product is not to be had here): one row of a tree list,
// holding its cell values by column, its children, expansion and images.
using System.Collections;
using DevExpress.XtraTreeList.Columns;

namespace DevExpress.XtraTreeList.Nodes
{
  public class TreeListNode
  {
    private readonly int myId;
    private readonly TreeListNodes myOwner;
    private TreeListNodes myNodes;
    private bool myExpanded;
    private bool myHasChildren;
    private bool myVisible = true;
    private readonly Hashtable myValues = new Hashtable();

    public TreeListNode(int id, TreeListNodes owner)
    {
      myId = id;
      myOwner = owner;
      ImageIndex = -1;
      StateImageIndex = -1;
    }

    public int Id
    {
      get { return myId; }
    }

    public TreeListNodes Owner
    {
      get { return myOwner; }
    }

    public TreeList TreeList
    {
      get { return myOwner == null ? null : myOwner.TreeList; }
    }

    public TreeListNode ParentNode
    {
      get { return myOwner == null ? null : myOwner.ParentNode; }
    }

    public TreeListNodes Nodes
    {
      get
      {
        if (myNodes == null && TreeList != null)
          myNodes = new TreeListNodes(TreeList, this);
        return myNodes;
      }
    }

    /// <summary>True when the node has children (or is marked to have them before they are loaded).</summary>
    public bool HasChildren
    {
      get { return myHasChildren || (myNodes != null && myNodes.Count > 0); }
      set
      {
        if (myHasChildren == value)
          return;
        myHasChildren = value;
        if (TreeList != null)
          TreeList.LayoutChanged();
      }
    }

    /// <summary>Setting it asks the tree (BeforeExpand/BeforeCollapse may cancel) and raises the After events.</summary>
    public virtual bool Expanded
    {
      get { return myExpanded; }
      set
      {
        if (myExpanded == value)
          return;
        TreeList tree = TreeList;
        if (tree == null)
        {
          myExpanded = value;
          return;
        }
        tree.ChangeExpanded(this, value);
      }
    }

    internal void SetExpandedCore(bool value)
    {
      myExpanded = value;
    }

    public int Level
    {
      get
      {
        int level = 0;
        for (TreeListNode parent = ParentNode; parent != null; parent = parent.ParentNode)
          level++;
        return level;
      }
    }

    /// <summary>A hidden node is shown as no row (nor are its children).</summary>
    public bool Visible
    {
      get { return myVisible; }
      set
      {
        if (myVisible == value)
          return;
        myVisible = value;
        if (TreeList != null)
          TreeList.LayoutChanged();
      }
    }

    public int ImageIndex { get; set; }
    public int StateImageIndex { get; set; }
    public object Tag { get; set; }

    public bool Selected
    {
      get { return TreeList != null && TreeList.Selection.Contains(this); }
      set
      {
        if (TreeList == null)
          return;
        if (value)
          TreeList.Selection.Add(this);
        else
          TreeList.Selection.Remove(this);
      }
    }

    public bool Focused
    {
      get { return TreeList != null && TreeList.FocusedNode == this; }
    }

    /// <summary>True when all the ancestors are expanded.</summary>
    public bool IsVisible
    {
      get
      {
        for (TreeListNode parent = ParentNode; parent != null; parent = parent.ParentNode)
          if (!parent.Expanded)
            return false;
        return true;
      }
    }

    /// <summary>Value of a cell; the column is given as a TreeListColumn, its index or its field name.</summary>
    public object GetValue(object columnId)
    {
      TreeListColumn column = TreeList == null ? columnId as TreeListColumn : TreeList.Columns.Find(columnId);
      return column == null ? null : myValues[column];
    }

    public void SetValue(object columnId, object value)
    {
      if (TreeList == null)
        return;
      TreeList.SetNodeValue(this, columnId, value);
    }

    internal void SetValueCore(TreeListColumn column, object value)
    {
      if (value == null)
        myValues.Remove(column);
      else
        myValues[column] = value;
    }

    public string GetDisplayText(object columnId)
    {
      object value = GetValue(columnId);
      return value == null ? string.Empty : value.ToString();
    }

    public object this[object columnId]
    {
      get { return GetValue(columnId); }
      set { SetValue(columnId, value); }
    }

    public TreeListNode FirstNode
    {
      get { return myNodes == null ? null : myNodes.FirstNode; }
    }

    public TreeListNode LastNode
    {
      get { return myNodes == null ? null : myNodes.LastNode; }
    }

    /// <summary>Next sibling.</summary>
    public TreeListNode NextNode
    {
      get { return myOwner == null ? null : myOwner[myOwner.IndexOf(this) + 1]; }
    }

    /// <summary>Previous sibling.</summary>
    public TreeListNode PrevNode
    {
      get
      {
        if (myOwner == null)
          return null;
        int index = myOwner.IndexOf(this);
        return index > 0 ? myOwner[index - 1] : null;
      }
    }

    public void ExpandAll()
    {
      Expanded = true;
      foreach (TreeListNode child in Nodes)
        child.ExpandAll();
    }
  }
}
