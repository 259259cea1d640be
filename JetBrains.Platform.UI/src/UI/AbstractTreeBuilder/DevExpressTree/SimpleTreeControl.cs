/*
 * Presents a DevExpress tree list as one read-only column with no headers, keeps that column at
 * least as wide as its best-fit width, and replaces part of the built-in mouse and keyboard
 * selection handling. BestFitTreeColumn stores the measured width in ColumnBestFitWidth.
 * SetProperColumnWidth and WndProc then stretch the column to the client area or pin it to that
 * width. Mouse handling shares myMouseClickPoint: OnMouseDown records it, OnMouseUp clears it on a
 * drag, and OnClick reads it to decide whether to raise NodeClick. The control also exposes itself
 * to the data context through a single data rule keyed by TREE_CONTROL.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraTreeList;
using DevExpress.XtraTreeList.Columns;
using DevExpress.XtraTreeList.Nodes;
using DevExpress.XtraTreeList.ViewInfo;
using JetBrains.Application.DataContext;
using JetBrains.Interop.WinApi;
using JetBrains.UI.CommonControls.Fonts;
using JetBrains.UI.Icons;
using JetBrains.Util;

namespace JetBrains.UI.AbstractTreeBuilder.DevExpressTree
{
  public class SimpleTreeControl : DevExpressTreeControl, IDataRuleProvider
  {
    /// <summary>
    /// Key under which the constructor's "Self" rule publishes this control.
    /// </summary>
    public static readonly DataConstant<SimpleTreeControl> TREE_CONTROL = new DataConstant<SimpleTreeControl>("TreeControl");

    /// <summary>
    /// The only column, which shows all node text; its width is driven by BestFitTreeColumn,
    /// SetProperColumnWidth and WndProc.
    /// </summary>
    private readonly TreeListColumn myTreeListColumn;

    public SimpleTreeControl(FontsManager fontsManager, IThemedIconManager themedIconManager)
      : base(fontsManager, themedIconManager)
    {
      myTreeListColumn = new TreeListColumn();
      myTreeListColumn.OptionsColumn.ReadOnly = true;
      myTreeListColumn.OptionsColumn.AllowFocus = true;
      myTreeListColumn.VisibleIndex = 0;
      // The rule is built even in design mode, so GetDataRules always has it to return.
      myDataRules = DataRules.AddRule("Self", TREE_CONTROL, this);

      if (!IsDesignMode)
      {
        BeginInit();

        Columns.AddRange(new[] { myTreeListColumn });

        OptionsBehavior.Editable = false;
        OptionsBehavior.MoveOnEdit = true;
        OptionsBehavior.ExpandNodeOnDrag = true;
        OptionsBehavior.ShowToolTips = true;
        OptionsBehavior.ResizeNodes = true;
        OptionsBehavior.AutoSelectAllInEditor = true;
        OptionsBehavior.AutoChangeParent = true;
        OptionsBehavior.CloseEditorOnLostFocus = true;
        OptionsBehavior.SmartMouseHover = true;
        OptionsBehavior.AutoNodeHeight = false;
        OptionsBehavior.DragNodes = false;
        
        OptionsView.AutoWidth = false;
        OptionsView.ShowButtons = true;
        OptionsView.ShowColumns = false;
        OptionsView.ShowIndicator = false;
        OptionsView.ShowIndentAsRowStyle = false;
        OptionsView.ShowHorzLines = false;
        OptionsView.ShowVertLines = false;
        OptionsView.ShowRoot = false;
        OptionsView.ShowFocusedFrame = false;
        
        EndInit();
      }

      // Expanding, collapsing or reloading changes which rows are visible, so these handlers
      // re-measure the best-fit width.
      NodesReloaded += OnNodesReloaded;
      AfterExpand += OnAfterExpand;
      AfterCollapse += OnAfterCollapse;
    }

    /// <summary>
    /// Takes the larger of the stored best-fit width and the available width minus the indicator
    /// and one pixel. For example, with best fit 120 and no indicator, a client width of 300 gives
    /// 299, while a client width of 100 gives 120, so the column is then wider than the client.
    /// </summary>
    protected virtual void SetProperColumnWidth(int clientWidth)
    {
      int indicatorWidth = OptionsView.ShowIndicator ? ViewInfo.ViewRects.IndicatorWidth : 0;
      myTreeListColumn.Width = Math.Max(ColumnBestFitWidth, clientWidth - indicatorWidth - 1);
    }

    protected virtual int ColumnBestFitWidth { get; set; }

    /// <summary>
    /// For the own column, the base best fit measures the content, the result is stored, and the
    /// column is then widened to fill the client; BeginUpdate/EndUpdate batch both width changes.
    /// </summary>
    public override void BestFitTreeColumn(TreeListColumn column)
    {
      if (column == myTreeListColumn)
      {
        BeginUpdate();
        base.BestFitTreeColumn(myTreeListColumn);
        ColumnBestFitWidth = myTreeListColumn.Width;
        SetProperColumnWidth(ClientWidth);
        EndUpdate();
      }
      else
      {
        base.BestFitTreeColumn(column);
      }
    }

    protected override void WndProc(ref Message m)
    {
      // Msg is an int, so it goes through uint to reach the enum values.
      var message = (WindowsMessages)(uint)m.Msg;
      // With AutoWidth on, every sizing or size message pins the column back to the stored
      // best-fit width.
      if (OptionsView.AutoWidth)
      {
        if ((message == WindowsMessages.WM_SIZING ||
          message == WindowsMessages.WM_SIZE) &&
          myTreeListColumn.Width != ColumnBestFitWidth)
        {
          myTreeListColumn.Width = ColumnBestFitWidth;
        }
      }
      else if (message == WindowsMessages.WM_SIZE)
      {
        // In WM_SIZE the low word of LParam carries the new client width in pixels.
        ushort clientWidth = Win32Declarations.LOWORD((uint)m.LParam.ToInt32());
        Size c = ClientSize;
        // When growing, the base handles the message first so ClientWidth is already current. When
        // shrinking, the column is narrowed before the base lays out. For example, new width 200,
        // ClientSize.Width 250 and ClientWidth 233 pass 200 − 17 − 1 = 182; SetProperColumnWidth
        // then makes that 181, unless the best fit is larger.
        if (c.Width < clientWidth)
        {
          base.WndProc(ref m);
          SetProperColumnWidth(ClientWidth);
          return;
        }
        SetProperColumnWidth(clientWidth - (ClientSize.Width - ClientWidth) - 1);
        base.WndProc(ref m);
        return;
      }

      base.WndProc(ref m);
    }

    /// <summary>
    /// Skipped while InsideTransaction is true or AutoWidth is on, because in the AutoWidth case
    /// WndProc controls the width.
    /// </summary>
    protected void OnNodesReloaded(object sender, EventArgs e)
    {
      if (!InsideTransaction && !OptionsView.AutoWidth)
        BestFitTreeColumn(myTreeListColumn);
    }

    void OnAfterCollapse(object sender, NodeEventArgs e)
    {
      if (!InsideTransaction && !OptionsView.AutoWidth)
        BestFitTreeColumn(myTreeListColumn);
    }

    void OnAfterExpand(object sender, NodeEventArgs e)
    {
      if (!InsideTransaction && !OptionsView.AutoWidth)
        BestFitTreeColumn(myTreeListColumn);
    }

    /// <summary>
    /// When true, Up/Down in OnKeyDown wrap from the last row to the first and back.
    /// </summary>
    public bool CyclicScroll
    {
      get { return myCyclicScroll; }
      set { myCyclicScroll = value; }
    }

    public event TreeNodeMouseHandler NodeClick;
    public event TreeNodeMouseHandler NodeDoubleClick;

    /// <summary>
    /// Client point of the last mouse press. Point.Empty means no pending click, because OnMouseUp
    /// resets it when the mouse moved like a drag.
    /// </summary>
    private Point myMouseClickPoint = Point.Empty;

    protected override void OnMouseDown(MouseEventArgs e)
    {
      myMouseClickPoint = new Point(e.X, e.Y);
      base.OnMouseDown(e);

      // Only presses on a node's cell go further; buttons, indents and empty space are left to the
      // base.
      TreeListHitTest hi = ViewInfo.GetHitTest(myMouseClickPoint);
      if (hi.HitInfoType != HitInfoType.Cell || hi.Node == null)
        return;

      var node = (DevExpressTreeNode) hi.Node;
      if (node == null)
        return;

      // Clicks with modifier keys and clicks with other buttons keep only the base behaviour.
      if (
        ModifierKeys != Keys.None ||
          (
            MouseButton != MouseButtons.Left &&
              MouseButton != MouseButtons.Right
          )
      )
        return;

      if (OptionsSelection.MultiSelect)
      {
        // Focusing a node can change Selection, so the old selection is copied first and re-added
        // afterwards; a press on a selected node thus keeps a multi-node selection.
        if (Selection.Contains(node))
        {
          if (Selection.Count > 1)
          {
            BeginUpdate();

            ArrayList oldSelection = new ArrayList(Selection);
            FocusedNode = node;
            Selection.Clear();
            foreach (TreeListNode n in oldSelection)
              Selection.Add(n);

            EndUpdate();
          }
        }
        else
        {
          // Pressing an unselected node makes it the sole selection and the focus.
          BeginUpdate();
          Selection.Clear();
          FocusedNode = node;
          Selection.Add(FocusedNode);
          EndUpdate();
        }
      }
      else
      {
        if (FocusedNode != node)
          FocusedNode = node;
      }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
      // drag
      if (Math.Abs(e.X - myMouseClickPoint.X) > SystemInformation.DoubleClickSize.Width ||
        Math.Abs(e.Y - myMouseClickPoint.Y) > SystemInformation.DoubleClickSize.Height)
      {
        myMouseClickPoint = Point.Empty;
      }

      base.OnMouseUp(e);
    }

    protected override void OnClick(EventArgs e)
    {
      // Without modifiers, a left click, or a right click on an unselected node, collapses the
      // selection to the node. A right click on a selected node only moves focus. NodeClick fires
      // for any button and modifiers.
      base.OnClick(e);

      // click

      if (myMouseClickPoint.Equals(Point.Empty))
        return;

      TreeListHitTest hi = ViewInfo.GetHitTest(myMouseClickPoint);
      if (hi.HitInfoType != HitInfoType.Cell || hi.Node == null)
        return;

      var node = (DevExpressTreeNode) hi.Node;

      if (ModifierKeys == Keys.None)
      // without modifier keys
      {
        if (MouseButton == MouseButtons.Left || MouseButton == MouseButtons.Right)
        {
          if (OptionsSelection.MultiSelect)
          {
            if ((MouseButton == MouseButtons.Right) && Selection.Contains(node))
            {
              if (FocusedNode != node)
                FocusedNode = node;
            }
            else
            {
              BeginUpdate();
              Selection.Clear();
              FocusedNode = node;
              Selection.Add(FocusedNode);
              EndUpdate();
            }
          }
        }
      }

      try
      {
        // Handler exceptions are logged rather than allowed to leave the click handling.
        if (NodeClick != null)
          NodeClick(MouseButton, myMouseClickPoint, node);
      }
      catch(Exception ex)
      {
        Logger.LogException(ex);
      }
    }

    protected override void OnDoubleClick(EventArgs e)
    {
      base.OnDoubleClick(e);

      // Uses the current cursor position, converted to client coordinates, rather than
      // myMouseClickPoint.
      Point p = PointToClient(MousePosition);
      TreeListHitTest hi = ViewInfo.GetHitTest(p);
      if (hi.HitInfoType != HitInfoType.Cell || hi.Node == null)
        return;

      try
      {
        if (NodeDoubleClick != null)
          NodeDoubleClick(MouseButton, p, (DevExpressTreeNode) hi.Node);
      }
      catch (Exception ex)
      {
        Logger.LogException(ex);
      }
    }

    public override TreeListNode MoveFirst()
    {
      TreeListNode node = base.MoveFirst();

      // Selection
      if (OptionsSelection.MultiSelect)
      {
        Selection.Clear();
        Selection.Add(FocusedNode);
      }

      return node;
    }

    public override TreeListNode MoveLastVisible()
    {
      TreeListNode node = base.MoveLastVisible();

      // Selection
      if (OptionsSelection.MultiSelect)
      {
        Selection.Clear();
        Selection.Add(FocusedNode);
      }

      return node;
    }

    /// <summary>
    /// Scrolls one row so the newly focused row stays visible. For Down, it scrolls when the row
    /// after the focus is not laid out or extends below ClientHeight. For Up, it scrolls when the
    /// focus sits at the top row; for example, top 5 and focus 5 give 0 &lt; 1, so the top becomes
    /// 4.
    /// </summary>
    private void UpdateTopVisibleNode(Keys key)
    {
      if (key == Keys.Down)
      {
        TreeListNode node = GetNodeByVisibleIndex(FocusedRowIndex + 1);
        RowInfo ri = ViewInfo.RowsInfo[node];
        if (node != null)
        {
          if ((ri == null) || (ri.Bounds.Bottom > ClientHeight))  
            ++TopVisibleNodeIndex;
        }
      }
      else if ((key == Keys.Up) && (TopVisibleNodeIndex > 0) && ((FocusedRowIndex - TopVisibleNodeIndex) < 1))
      {
        --TopVisibleNodeIndex;
      }
    }

    private bool myCyclicScroll;

    protected override void OnKeyDown(KeyEventArgs e)
    {
      int i = FocusedRowIndex;
      // Custom navigation runs only if the base neither handled the key nor moved the focus, and
      // never on an empty tree or without a focused row.
      base.OnKeyDown(e);
      if (e.Handled || i != FocusedRowIndex)
        return;

      if ((RowCount == 0) || (i == -1))
        return;

      if (e.KeyCode == Keys.Down)
      {
        // Searches forward modulo RowCount for a row that CanFocusNode accepts. With RowCount 5
        // and focus 3, cyclic mode tries 4, 0, 1, 2; non-cyclic mode tries 4 and stops at 0.
        for (int j = (FocusedRowIndex + 1) % RowCount; myCyclicScroll && j != FocusedRowIndex || !myCyclicScroll && j > FocusedRowIndex; j = (j + 1) % RowCount)
        {
          TreeListNode node = GetNodeByVisibleIndex(j);
          if (CanFocusNode(FocusedNode, node))
          {
            BeginUpdate();
            FocusedRowIndex = j;
            Selection.Clear();
            Selection.Add(FocusedNode);
            EndUpdate();
            break;
          }
        }

        // Runs, and the key counts as handled, even when no focusable row was found.
        UpdateTopVisibleNode(e.KeyCode);

        e.Handled = true;
      }
      else if (e.KeyCode == Keys.Up)
      {
        // Adding RowCount − 1 steps back one row without a negative modulo. With focus 0 and
        // RowCount 5, j starts at 4; non-cyclic mode stops at once because 4 is not below 0.
        for (int j = (FocusedRowIndex + RowCount - 1) % RowCount; myCyclicScroll && j != FocusedRowIndex || !myCyclicScroll && j < FocusedRowIndex; j = (j + RowCount - 1) % RowCount)
        {
          TreeListNode node = GetNodeByVisibleIndex(j);
          if (CanFocusNode(FocusedNode, node))
          {
            BeginUpdate();
            FocusedRowIndex = j;
            Selection.Clear();
            Selection.Add(FocusedNode);
            EndUpdate();
            break;
          }
        }

        UpdateTopVisibleNode(e.KeyCode);

        e.Handled = true;
      }
      else if (e.KeyCode == Keys.A)
      {
        // Ctrl+A in multi-select mode selects every node reachable through expanded parents.
        if ((e.Modifiers == Keys.ControlKey || e.Modifiers == Keys.Control))
        {
          if (OptionsSelection.MultiSelect)
          {
            BeginUpdate();
            Selection.Clear();
            SelectAll(Nodes);
            EndUpdate();
          }
        }
      }
    }

    /// <summary>
    /// Adds nodes in display order and recurses only into expanded nodes, so children of collapsed
    /// nodes stay unselected.
    /// </summary>
    void SelectAll(TreeListNodes nodes)
    {
      foreach(TreeListNode node in nodes)
      {
        Selection.Add(node);
        if (node.Expanded)
        {
          SelectAll(node.Nodes);
        }
      }
    }

    private readonly IList<IDataRule> myDataRules;

    IEnumerable<IDataRule> IDataRuleProvider.GetDataRules()
    {
      return myDataRules;
    }
  }
}
