// Stand-in for DevExpress XtraTreeList.Handler (the product is not to be had here): the tree's input handler and its
// states. The regular state moves the focus with the keyboard and presses nodes with the mouse; the pressed state
// completes the click on mouse up.
using System.Windows.Forms;
using DevExpress.XtraTreeList.Nodes;
using DevExpress.XtraTreeList.ViewInfo;

namespace DevExpress.XtraTreeList.Handler
{
  public class TreeListHandler
  {
    private readonly TreeList myTreeList;
    private TreeListControlState myState;

    public TreeListHandler(TreeList treeList)
    {
      myTreeList = treeList;
    }

    public TreeList TreeList
    {
      get { return myTreeList; }
    }

    public TreeListControlState State
    {
      get { return myState ?? (myState = CreateState(TreeListState.Regular)); }
    }

    protected virtual TreeListControlState CreateState(TreeListState state)
    {
      if (state == TreeListState.NodePressed)
        return new NodePressedState(this);
      return new RegularState(this);
    }

    public void SetState(TreeListState state)
    {
      myState = CreateState(state);
    }

    public virtual void OnKeyDown(KeyEventArgs e)
    {
      State.KeyDown(e);
    }

    public virtual void OnMouseDown(MouseEventArgs e)
    {
      State.MouseDown(e, myTreeList.ViewInfo.GetHitTest(e.Location));
    }

    public virtual void OnMouseUp(MouseEventArgs e)
    {
      State.MouseUp(e, myTreeList.ViewInfo.GetHitTest(e.Location));
    }

    public virtual void OnMouseMove(MouseEventArgs e)
    {
      State.MouseMove(e, myTreeList.ViewInfo.GetHitTest(e.Location));
    }

    public virtual void OnDoubleClick(MouseEventArgs e)
    {
      State.DoubleClick(e, myTreeList.ViewInfo.GetHitTest(e.Location));
    }
  }

  public abstract class TreeListControlState
  {
    private readonly TreeListHandler myHandler;

    protected TreeListControlState(TreeListHandler handler)
    {
      myHandler = handler;
    }

    public TreeListHandler Handler
    {
      get { return myHandler; }
    }

    public TreeList TreeList
    {
      get { return myHandler.TreeList; }
    }

    public virtual void KeyDown(KeyEventArgs e)
    {
      KeyDownCore(e);
    }

    protected virtual void KeyDownCore(KeyEventArgs e)
    {
    }

    public virtual void MouseDown(MouseEventArgs e, TreeListHitTest ht)
    {
    }

    public virtual void MouseUp(MouseEventArgs e, TreeListHitTest ht)
    {
    }

    public virtual void MouseMove(MouseEventArgs e, TreeListHitTest ht)
    {
      CheckMouseCursor(ht);
    }

    public virtual void DoubleClick(MouseEventArgs e, TreeListHitTest ht)
    {
    }

    protected virtual void CheckMouseCursor(TreeListHitTest ht)
    {
      Cursor.Current = Cursors.Default;
    }

    /// <summary>Toggles the node's expansion (expand button, double click, Enter key).</summary>
    protected virtual void OnExpandNode(TreeListNode node)
    {
      node.Expanded = !node.Expanded;
    }
  }

  public class RegularState : TreeListControlState
  {
    public RegularState(TreeListHandler handler)
      : base(handler)
    {
    }

    protected override void KeyDownCore(KeyEventArgs e)
    {
      TreeList tree = TreeList;
      TreeListNode focused = tree.FocusedNode;
      int index = tree.FocusedRowIndex;
      int page = System.Math.Max(1, tree.VisibleRowCapacity - 1);
      switch (e.KeyCode)
      {
        case Keys.Up:
          Move(e, index <= 0 ? 0 : index - 1);
          break;
        case Keys.Down:
          Move(e, index + 1);
          break;
        case Keys.PageUp:
          Move(e, System.Math.Max(0, index - page));
          break;
        case Keys.PageDown:
          Move(e, index + page);
          break;
        case Keys.Home:
          Move(e, 0);
          break;
        case Keys.End:
          Move(e, tree.RowCount - 1);
          break;
        case Keys.Left:
          if (focused == null)
            return;
          if (focused.Expanded && focused.HasChildren)
            OnExpandNode(focused);
          else if (focused.ParentNode != null)
            tree.FocusedNode = focused.ParentNode;
          e.Handled = true;
          break;
        case Keys.Right:
          if (focused == null)
            return;
          if (!focused.Expanded && focused.HasChildren)
            OnExpandNode(focused);
          else if (focused.Expanded && focused.Nodes.Count > 0)
            tree.FocusedNode = focused.Nodes[0];
          e.Handled = true;
          break;
        case Keys.Add:
          if (focused != null && !focused.Expanded && focused.HasChildren)
            OnExpandNode(focused);
          e.Handled = true;
          break;
        case Keys.Subtract:
          if (focused != null && focused.Expanded)
            OnExpandNode(focused);
          e.Handled = true;
          break;
        case Keys.Multiply:
          if (focused != null)
            focused.ExpandAll();
          e.Handled = true;
          break;
      }
    }

    private void Move(KeyEventArgs e, int index)
    {
      TreeList tree = TreeList;
      if (tree.RowCount == 0)
        return;
      if (index >= tree.RowCount)
        index = tree.RowCount - 1;
      TreeListNode node = tree.GetNodeByVisibleIndex(index);
      if (node == null)
        return;
      if (e.Control && tree.OptionsSelection.MultiSelect)
        tree.SetFocusedNodeKeepSelection(node);
      else if (e.Shift && tree.OptionsSelection.MultiSelect)
      {
        tree.SetFocusedNodeKeepSelection(node);
        tree.Selection.Add(node);
      }
      else
        tree.SelectOnly(node);
      e.Handled = true;
    }

    public override void MouseDown(MouseEventArgs e, TreeListHitTest ht)
    {
      TreeList tree = TreeList;
      if (ht.Node == null)
        return;
      if (ht.HitInfoType == HitInfoType.Button)
      {
        if (e.Button == MouseButtons.Left)
          OnExpandNode(ht.Node);
        return;
      }
      if (tree.OptionsSelection.MultiSelect && (Control.ModifierKeys & Keys.Control) != 0)
      {
        tree.SetFocusedNodeKeepSelection(ht.Node);
        if (tree.Selection.Contains(ht.Node))
          tree.Selection.Remove(ht.Node);
        else
          tree.Selection.Add(ht.Node);
        return;
      }
      if (tree.OptionsSelection.MultiSelect && (Control.ModifierKeys & Keys.Shift) != 0 && tree.FocusedNode != null)
      {
        int from = tree.FocusedRowIndex;
        int to = tree.GetVisibleIndexByNode(ht.Node);
        tree.SetFocusedNodeKeepSelection(ht.Node);
        tree.Selection.Clear();
        for (int i = System.Math.Min(from, to); i <= System.Math.Max(from, to); i++)
          tree.Selection.Add(tree.GetNodeByVisibleIndex(i));
        return;
      }
      if (tree.OptionsBehavior.KeepSelectedOnClick && tree.Selection.Contains(ht.Node))
        tree.SetFocusedNodeKeepSelection(ht.Node);
      else
        tree.SelectOnly(ht.Node);
      if (ht.HitInfoType == HitInfoType.Cell && ht.Column != null && ht.Column.OptionsColumn.AllowFocus)
      {
        tree.FocusedColumn = ht.Column;
        if (e.Button == MouseButtons.Left && ht.Column.ColumnEdit != null)
        {
          tree.ShowEditor();
          return;
        }
      }
      Handler.SetState(TreeListState.NodePressed);
    }

    public override void DoubleClick(MouseEventArgs e, TreeListHitTest ht)
    {
      if (ht.Node != null && ht.HitInfoType != HitInfoType.Button && ht.Node.HasChildren && TreeList.OptionsBehavior.AllowExpandOnDblClick)
        OnExpandNode(ht.Node);
    }
  }

  public class NodePressedState : TreeListControlState
  {
    public NodePressedState(TreeListHandler handler)
      : base(handler)
    {
    }

    /// <summary>Ends the press: a click that kept a multiple selection now selects only the clicked node.</summary>
    public override void MouseUp(MouseEventArgs e, TreeListHitTest ht)
    {
      TreeList tree = TreeList;
      Handler.SetState(TreeListState.Regular);
      if (e.Button == MouseButtons.Left && ht.Node != null && ht.Node == tree.FocusedNode && tree.Selection.Count > 1
          && !tree.OptionsBehavior.KeepSelectedOnClick)
        tree.SelectOnly(ht.Node);
    }
  }
}
