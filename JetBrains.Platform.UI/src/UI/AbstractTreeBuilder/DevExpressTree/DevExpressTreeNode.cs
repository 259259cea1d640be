/*
 * Adapts a DevExpress tree-list node to the abstract tree interfaces. It adds a cached rich-text
 * presentation and pre-order navigation helpers. Removing a child does not detach it: RemoveChild
 * hands it to the control's NodePool, which marks it filtered. Children (inside a transaction),
 * IsValid and SortChildren then treat it as gone, and AddChild reuses a filtered child of the same
 * parent before appending a new node. DevExpressHiddenRootNode stands in for the invisible root
 * whose children are the control's top-level nodes, so navigation and sorting switch to the
 * control's Nodes collection whenever that root is involved.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using DevExpress.XtraTreeList;
using DevExpress.XtraTreeList.Nodes;
using JetBrains.CommonControls;
using JetBrains.UI.RichText;
using JetBrains.Util;

namespace JetBrains.UI.AbstractTreeBuilder.DevExpressTree
{
  public class DevExpressTreeNode : TreeListNode, IAbstractTreeNode, IPresentableItem, ITreeCellPresentation
  {
    public DevExpressTreeNode(int id, TreeListNodes owner) : base(id, owner)
    {
    }

    protected internal DevExpressTreeControl DevExpressTreeControl
    {
      get { return (DevExpressTreeControl)TreeList; }
    }

    /// <summary>
    /// Top-level rows have no DevExpress ParentNode, so they report the control's hidden Root as
    /// their parent. The hidden root overrides this to return null, which ends upward walks such as
    /// the loop in GetNextNode.
    /// </summary>
    public virtual IAbstractTreeNode Parent
    {
      get
      {
        return ParentNode != null || DevExpressTreeControl.Root == this
          ? (IAbstractTreeNode)ParentNode
          : DevExpressTreeControl.Root;
      }
    }

    /// <summary>
    /// Filtering is lazy: pool membership is checked when the result is enumerated, not when this
    /// method is called.
    /// </summary>
    protected IEnumerable<IAbstractTreeNode> FilteredCollection(ICollection nodes)
    {
      var pool = DevExpressTreeControl.NodePool;
      return from DevExpressTreeNode node in nodes where !pool.IsFiltered(node) select node;
    }

    public virtual IEnumerable<IAbstractTreeNode> Children
    {
      get
      {
        // Pooled nodes are skipped only while the control is inside a transaction; otherwise every
        // node in Nodes is returned as is.
        return !DevExpressTreeControl.InsideTransaction
          ? from DevExpressTreeNode node in Nodes select node
          : FilteredCollection(Nodes);
      }
    }

    public override bool Expanded
    {
      get { return base.Expanded; }
      set
      {
        // The comparison means setting the current value raises no ExpandedChanged event.
        if (base.Expanded != value)
        {
          base.Expanded = value;
          if (base.Expanded == value) // handle cancelling of event
            DevExpressTreeControl.RaiseExpandedChanged(this);
        }
      }
    }

    /// <summary>
    /// Returns a pooled child previously removed from this node when one exists (already reset by
    /// ResetNodeState); otherwise it appends a fresh empty node under this one.
    /// </summary>
    public virtual IAbstractTreeNode AddChild()
    {
      var node = DevExpressTreeControl.NodePool.Alloc(this);
      return node != null ? node : (IAbstractTreeNode)DevExpressTreeControl.AppendNode(EmptyList<object>.InstanceList, this);
    }

    #region IAbstractTreeNode Members

    IAbstractTreeNode IAbstractTreeNode.AddDummyChild()
    {
      return AddChild();
    }

    void IAbstractTreeNode.RemoveChild(IAbstractTreeNode child)
    {
      // The child is not detached: the pool hides it and its whole subtree until Flush removes it
      // or Alloc hands it back out.
      DevExpressTreeControl.NodePool.Add((DevExpressTreeNode)child);
    }

    void IAbstractTreeNode.SortChildren(IComparer<IAbstractTreeNode> comparer)
    {
      DevExpressTreeControl.BeginUpdate();
      try
      {
        // Sorts the ArrayList held in the non-public field named nodes in place, through
        // reflection, so no nodes are removed or re-added. LayoutChanged then lays the rows out in
        // the new order, and BeginUpdate/EndUpdate batch the repaint.
        FieldInfo fi = typeof(TreeListNodes).GetField("nodes", BindingFlags.Instance | BindingFlags.NonPublic);
        var list = (ArrayList)fi.GetValue(this is DevExpressHiddenRootNode ? DevExpressTreeControl.Nodes : Nodes);
        list.Sort(new NodeComparerProxy(DevExpressTreeControl, comparer));
        DevExpressTreeControl.LayoutChanged();
      }
      finally
      {
        DevExpressTreeControl.EndUpdate();
      }
    }

    IPresentableItem IAbstractTreeNode.PresentableItem
    {
      get { return this; }
    }

    /// <summary>
    /// A node is valid only while it is attached to a control, is not pooled, and is still present
    /// in its owner collection (the control's top-level Nodes when it has no ParentNode).
    /// </summary>
    public virtual bool IsValid
    {
      get
      {
        var treeControl = DevExpressTreeControl;
        if (treeControl == null)
          return false;

        if (treeControl.NodePool.IsFiltered(this))
          return false;

        var owner = ParentNode == null ? treeControl.Nodes : ParentNode.Nodes;
        return owner.IndexOf(this) >= 0;
      }
    }

    #endregion

    #region IPresentableItem Members

    private readonly PresentableItemImageCollection myImages = new PresentableItemImageCollection();

    public PresentableItemImageCollection Images
    {
      get { return myImages; }
    }

    private UI.RichText.RichText myRichText = UI.RichText.RichText.Empty;

    public RichText.RichText RichText
    {
      get { return myRichText; }
      set
      {
        // Null becomes Empty, and the cached size is cleared so the next GetRichTextSize call
        // measures the new text.
        myRichText = value ==null ? UI.RichText.RichText.Empty : value;
        myRichTextSize = Size.Empty;
      }
    }

    public void Clear()
    {
      myImages.Clear();
      RichText = UI.RichText.RichText.Empty;
    }

    #endregion

    #region ITreeCellPresentation Members

    private Size myRichTextSize = Size.Empty;

    public Size GetRichTextSize(Graphics graphics, RenderParams renderparams)
    {
      if (graphics == null)
        throw new ArgumentNullException("graphics");

      if (renderparams == null)
        throw new ArgumentNullException("renderparams");

      // The size is measured once and then reused, even for other graphics or render params, until
      // RichText is set again. A measured size of 0x0 counts as empty, so it is measured again on
      // every call.
      if (myRichTextSize.IsEmpty)
        myRichTextSize = myRichText.GetSize(graphics, renderparams);
      return myRichTextSize;
    }

    private Color myRowBackColor = Color.Empty;

    public Color RowBackColor
    {
      get { return myRowBackColor; }
      set { myRowBackColor = value; }
    }

    public DevExpressTreeNode Node
    {
      get { return this; }
    }

    #endregion

    /// <summary>
    /// Used by the pool before a node is reused. It sets base.Expanded rather than the override, so
    /// no ExpandedChanged event is raised.
    /// </summary>
    public void ResetNodeState()
    {
      Clear();
      base.Expanded = false;
      ImageIndex = -1;
      StateImageIndex = -1;
      Tag = null;
    }

    /// <summary>
    /// Wraps the abstract comparer for ArrayList.Sort. Pooled nodes go after all live ones and
    /// compare equal to each other, so the wrapped comparer only sees live nodes.
    /// </summary>
    private class NodeComparerProxy : IComparer
    {
      public NodeComparerProxy(DevExpressTreeControl treeControl, IComparer<IAbstractTreeNode> comparer)
      {
        myComparer = comparer;
        myTreeControl = treeControl;
      }

      public int Compare(object x, object y)
      {
        var pool = myTreeControl.NodePool;
        var nodeX = (DevExpressTreeNode)x;
        var nodeY = (DevExpressTreeNode)y;

        // Example: live B, pooled X and live A sort as A, B, X.
        if (pool.IsFiltered(nodeX))
          return pool.IsFiltered(nodeY) ? 0 : 1;
        if (pool.IsFiltered(nodeY)) return -1;
        return myComparer.Compare(nodeX, nodeY);
      }

      private readonly IComparer<IAbstractTreeNode> myComparer;
      private readonly DevExpressTreeControl myTreeControl;
    }

    public DevExpressTreeNode GetFirstChild()
    {
      return (DevExpressTreeNode)(Nodes.Count > 0 ? Nodes[0] : null);
    }

    public DevExpressTreeNode GetLastChild()
    {
      return (DevExpressTreeNode)(Nodes.Count > 0 ? Nodes[Nodes.Count - 1] : null);
    }

    public DevExpressTreeNode GetNextSibling()
    {
      if (Parent == null)
        return null;
      // Siblings of a top-level node are the control's Nodes, because the hidden root is not a
      // real DevExpress parent.
      var siblngs = Parent is DevExpressHiddenRootNode ? DevExpressTreeControl.Nodes : ((DevExpressTreeNode)Parent).Nodes;
      int index = siblngs.IndexOf(this) + 1;
      return (DevExpressTreeNode)(siblngs.Count > index ? siblngs[index] : null);
    }

    public DevExpressTreeNode GetPrevSibling()
    {
      if (Parent == null)
        return null;
      var siblngs = Parent is DevExpressHiddenRootNode ? DevExpressTreeControl.Nodes : ((DevExpressTreeNode)Parent).Nodes;
      int index = siblngs.IndexOf(this) - 1;
      return (DevExpressTreeNode)(index >= 0 ? siblngs[index] : null);
    }

    /// <summary>
    /// Pre-order successor. It returns the first child when children are visited (always with
    /// processChildren, otherwise only when expanded), else the nearest next sibling of this node
    /// or of an ancestor, else null. Example: in A(B,C),D, going from C climbs to A and returns D;
    /// with A collapsed and processChildren false, A also yields D.
    /// </summary>
    public DevExpressTreeNode GetNextNode(bool processChildren, bool doExpand)
    {
      if (doExpand && !Expanded)
        Expanded = true;

      if (processChildren || Expanded)
      {
        var node = GetFirstChild();
        if (node != null)
          return node;
      }

      for (var node = this; node != null; node = (DevExpressTreeNode)node.Parent)
      {
        var sibling = node.GetNextSibling();
        if (sibling != null)
          return sibling;
      }
      return null;
    }

    /// <summary>
    /// Pre-order predecessor. From the previous sibling it descends through last children while
    /// each is expanded or processChildren is set, expanding first if doExpand is set. Without a
    /// previous sibling it returns the parent, which is the hidden root for a top-level node.
    /// Example: in A(B,C),D with A expanded, D yields C.
    /// </summary>
    public DevExpressTreeNode GetPrevNode(bool processChildren, bool doExpand)
    {
      var node = GetPrevSibling();
      while (node != null)
      {
        if (doExpand && !node.Expanded)
          node.Expanded = true;

        if (processChildren || node.Expanded)
        {
          var lastChildNode = node.GetLastChild();
          if (lastChildNode != null)
          {
            node = lastChildNode;
            continue;
          }
        }
        return node;
      }
      return (DevExpressTreeNode)Parent;
    }
  }

  /// <summary>
  /// Never shown as a row. It keeps its own expanded flag because no DevExpress row holds it, and
  /// it always reports itself invalid.
  /// </summary>
  internal class DevExpressHiddenRootNode : DevExpressTreeNode
  {
    private bool myExpanded;

    public DevExpressHiddenRootNode(int id, TreeListNodes owner) : base(id, owner)
    {
    }

    public override IAbstractTreeNode Parent
    {
      get { return null; }
    }

    public override IEnumerable<IAbstractTreeNode> Children
    {
      get { return FilteredCollection(DevExpressTreeControl.Nodes); }
    }

    public override bool Expanded
    {
      get { return myExpanded; }
      set
      {
        if (myExpanded != value)
        {
          myExpanded = value;
          DevExpressTreeControl.RaiseExpandedChanged(this);
        }
      }
    }

    public override bool IsValid
    {
      get { return false; }
    }

    public override IAbstractTreeNode AddChild()
    {
      var node = DevExpressTreeControl.NodePool.Alloc(this);
      // A null parent appends a top-level row, which is how the hidden root's children are stored.
      return node != null ? node : (IAbstractTreeNode)DevExpressTreeControl.AppendNode(EmptyList<object>.InstanceList, null);
    }
  }
}
