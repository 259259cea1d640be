// Stand-in for DevExpress XtraTreeList event arguments and enumerations (the product is not to be had here).
using System;
using System.Drawing;
using DevExpress.Utils;
using DevExpress.Utils.Drawing;
using DevExpress.XtraEditors.Drawing;
using DevExpress.XtraEditors.ViewInfo;
using DevExpress.XtraTreeList.Columns;
using DevExpress.XtraTreeList.Nodes;

namespace DevExpress.XtraTreeList
{
  public enum HitInfoType
  {
    None,
    Empty,
    Cell,
    Button,
    StateImage,
    SelectImage,
    Indent,
    Row,
    RowIndicator,
    Column,
    ColumnPanel
  }

  public enum TreeListState
  {
    Regular,
    NodePressed
  }

  public class NodeEventArgs : EventArgs
  {
    private readonly TreeListNode myNode;

    public NodeEventArgs(TreeListNode node)
    {
      myNode = node;
    }

    public TreeListNode Node
    {
      get { return myNode; }
    }
  }

  public delegate void NodeEventHandler(object sender, NodeEventArgs e);

  public class FocusedNodeChangedEventArgs : NodeEventArgs
  {
    /// <summary>
    /// The old node is dropped here. DevExpress's FocusedNodeChangedEventArgs keeps it in an
    /// OldNode property, which this stub lacks, so handlers only see the new node.
    /// </summary>
    public FocusedNodeChangedEventArgs(TreeListNode oldNode, TreeListNode node)
      : base(node)
    {
    }
  }

  public delegate void FocusedNodeChangedEventHandler(object sender, FocusedNodeChangedEventArgs e);

  public class CreateCustomNodeEventArgs : EventArgs
  {
    private readonly int myNodeId;
    private readonly TreeListNodes myOwner;

    public CreateCustomNodeEventArgs(int nodeId, TreeListNodes owner)
    {
      myNodeId = nodeId;
      myOwner = owner;
    }

    public int NodeID
    {
      get { return myNodeId; }
    }

    public TreeListNodes Owner
    {
      get { return myOwner; }
    }

    /// <summary>The node a handler creates; when left null the tree creates a plain TreeListNode.</summary>
    public TreeListNode Node { get; set; }
  }

  public delegate void CreateCustomNodeEventHandler(object sender, CreateCustomNodeEventArgs e);

  public class CustomDrawEventArgs : EventArgs
  {
    private readonly GraphicsCache myCache;
    private readonly Rectangle myBounds;
    private readonly AppearanceObject myAppearance;

    public CustomDrawEventArgs(GraphicsCache cache, Rectangle bounds, AppearanceObject appearance)
    {
      myCache = cache;
      myBounds = bounds;
      myAppearance = appearance;
    }

    public GraphicsCache Cache
    {
      get { return myCache; }
    }

    public Graphics Graphics
    {
      get { return myCache.Graphics; }
    }

    public Rectangle Bounds
    {
      get { return myBounds; }
    }

    public AppearanceObject Appearance
    {
      get { return myAppearance; }
    }

    /// <summary>Set by a handler that painted the element itself; the tree then paints nothing more.</summary>
    public bool Handled { get; set; }
  }

  public class CustomDrawNodeCellEventArgs : CustomDrawEventArgs
  {
    private readonly BaseEditPainter myEditPainter;
    private readonly TreeListColumn myColumn;
    private readonly TreeListNode myNode;
    private readonly BaseEditViewInfo myEditViewInfo;
    private readonly bool myFocused;

    public CustomDrawNodeCellEventArgs(GraphicsCache cache, Rectangle bounds, AppearanceObject appearance, BaseEditPainter editPainter,
      TreeListColumn column, TreeListNode node, BaseEditViewInfo editViewInfo, bool focused)
      : base(cache, bounds, appearance)
    {
      myEditPainter = editPainter;
      myColumn = column;
      myNode = node;
      myEditViewInfo = editViewInfo;
      myFocused = focused;
    }

    public BaseEditPainter EditPainter
    {
      get { return myEditPainter; }
    }

    public TreeListColumn Column
    {
      get { return myColumn; }
    }

    public TreeListNode Node
    {
      get { return myNode; }
    }

    public BaseEditViewInfo EditViewInfo
    {
      get { return myEditViewInfo; }
    }

    public bool Focused
    {
      get { return myFocused; }
    }

  }

  public class CustomDrawNodeImagesEventArgs : CustomDrawEventArgs
  {
    private readonly TreeListNode myNode;
    private readonly Rectangle myStateRect;

    public CustomDrawNodeImagesEventArgs(GraphicsCache cache, Rectangle bounds, AppearanceObject appearance, TreeListNode node,
      Rectangle stateRect)
      : base(cache, bounds, appearance)
    {
      myNode = node;
      myStateRect = stateRect;
    }

    public TreeListNode Node
    {
      get { return myNode; }
    }

    public Rectangle StateRect
    {
      get { return myStateRect; }
    }

  }

  public delegate void CustomDrawNodeCellEventHandler(object sender, CustomDrawNodeCellEventArgs e);

  /// <summary>Lets a handler choose the in-place editor kind of one cell.</summary>
  public class GetCustomNodeCellEditEventArgs : EventArgs
  {
    /// <summary>
    /// This stub takes no column and has no Column property, unlike the DevExpress class, which
    /// tells the handler the cell's column as well as its node.
    /// </summary>
    public GetCustomNodeCellEditEventArgs(TreeListNode node, XtraEditors.Repository.RepositoryItem repositoryItem)
    {
      Node = node;
      RepositoryItem = repositoryItem;
    }

    public TreeListNode Node { get; private set; }
    public XtraEditors.Repository.RepositoryItem RepositoryItem { get; set; }
  }

  public delegate void GetCustomNodeCellEditEventHandler(object sender, GetCustomNodeCellEditEventArgs e);

  public class CellValueChangedEventArgs : NodeEventArgs
  {
    public CellValueChangedEventArgs(TreeListColumn column, TreeListNode node, object value)
      : base(node)
    {
      Column = column;
      Value = value;
    }

    public TreeListColumn Column { get; private set; }
    public object Value { get; private set; }
  }

  public delegate void CellValueChangedEventHandler(object sender, CellValueChangedEventArgs e);

  public class TreeListHitInfo
  {
    /// <summary>Bounds of the element hit (the row for row parts, the cell for a cell).</summary>
    public Rectangle Bounds { get; set; }
    public HitInfoType HitInfoType { get; set; }
    public TreeListNode Node { get; set; }
    public TreeListColumn Column { get; set; }
    public Point MousePoint { get; set; }
  }
}
