namespace JetBrains.UI.AbstractTreeBuilder.DevExpressTree
{
  using System;
  using System.ComponentModel;
  using System.Drawing;
  using System.Collections;
  using System.Windows.Forms;
  using System.Reflection;
  using DevExpress.XtraTreeList;
  using DevExpress.Utils;
  using DevExpress.XtraTreeList.ViewInfo;
  using DevExpress.XtraTreeList.Columns;
  using DevExpress.XtraTreeList.Nodes;
  using DevExpress.XtraEditors;
  using DevExpress.Utils.Drawing;
  using JetBrains.CommonControls;
  using JetBrains.DataFlow;
  using JetBrains.UI.CommonControls;
  using JetBrains.UI.CommonControls.Fonts;
  using JetBrains.UI.CrossFramework;
  using JetBrains.UI.Icons;
  using JetBrains.UI.Tooltips;
  using JetBrains.Util;

  [ToolboxItem(true)]
  public class DevExpressTreeControl : SafeTreeList, IAbstractTreeControl, ITooltipProvider
  {
    private static readonly int GapBetweenRows = 2;
    private System.ComponentModel.Container components = null;

    public class DevExpressViewInfo : TreeListViewInfo
    {
      public DevExpressViewInfo(TreeList treeList) : base(treeList) {}

      public override void UpdateRowPaintAppearance(RowInfo ri)
      {
        base.UpdateRowPaintAppearance(ri);
        bool fullRowSelect = ((DevExpressTreeControl)TreeList).FullRowSelect;
        if ((!fullRowSelect || !ri.Selected))
        {
          if (TreeList.OptionsView.ShowIndentAsRowStyle)
          {
            Color backColor = ((DevExpressTreeNode)ri.Node).RowBackColor;
            if (backColor == Color.Empty)
              backColor = ri.Appearance.BackColor;
            ri.IndentInfo.Appearance.BackColor = backColor;
            ri.IndentInfo.Appearance.Options.UseBackColor = true;
          }
        }
      }
    }

    private bool myRootNodeVisible = true;
    public DevExpressTreeControl(FontsManager fontsManager, IThemedIconManager themedIconManager)
    {
      InitializeComponent();
      if (!IsDesignMode)
      {
        SetDefaultAppearance(this);
      }
      myNodePainter = CreateNodePainter(fontsManager, themedIconManager);
      myNodePool = new NodePool(this);

      themedIconManager.CurrentIconTheme.Change.Advise_NoAcknowledgement(DataFlowEx.DefineWinFormsLifetime(this), () => Invalidate());

      CreateCustomNode += OnCreateCustomNode;
    }

    protected virtual NodePainter CreateNodePainter(FontsManager fontsManager, IThemedIconManager themedIconManager)
    {
      return new NodePainter(this, fontsManager, themedIconManager);
    }

    public static void SetDefaultAppearance(TreeList tree)
    {
      tree.Appearance.Empty.BackColor = SystemColors.Window;
      tree.Appearance.Empty.Options.UseBackColor = true;
      tree.Appearance.Row.BackColor = SystemColors.Window;
      tree.Appearance.Row.ForeColor = SystemColors.WindowText;
      tree.Appearance.Row.Options.UseBackColor = true;
      tree.Appearance.Row.Options.UseForeColor = true;
      tree.Appearance.HideSelectionRow.BackColor = SystemColors.Control;
      tree.Appearance.HideSelectionRow.ForeColor = SystemColors.ControlText;
      tree.Appearance.HideSelectionRow.Options.UseBackColor = true;
      tree.Appearance.HideSelectionRow.Options.UseForeColor = true;
      tree.Appearance.SelectedRow.BackColor = SystemColors.Highlight;
      tree.Appearance.SelectedRow.ForeColor = SystemColors.HighlightText;
      tree.Appearance.SelectedRow.Options.UseBackColor = true;
      tree.Appearance.SelectedRow.Options.UseForeColor = true;
      tree.Appearance.FocusedRow.BackColor = SystemColors.Highlight;
      tree.Appearance.FocusedRow.ForeColor = SystemColors.HighlightText;
      tree.Appearance.FocusedRow.Options.UseBackColor = true;
      tree.Appearance.FocusedRow.Options.UseForeColor = true;
      tree.OptionsSelection.EnableAppearanceFocusedCell = false;
      tree.OptionsSelection.EnableAppearanceFocusedRow = true;
      tree.OptionsView.EnableAppearanceEvenRow = false;
      tree.OptionsView.EnableAppearanceOddRow = false;
    }

    public Size CalcControlSizeByClientSize(Size clientSize)
    {
      return new Size(clientSize.Width + ViewInfo.BorderSize.Width, clientSize.Height + ViewInfo.BorderSize.Height);
    }

    protected override bool ProcessDialogKey(Keys keyData)
    {
      // Ctrl+Tab is not processed by the tree.
      if (keyData == (Keys.Control | Keys.Tab))
        return false;

      return base.ProcessDialogKey(keyData);
    }

    protected override void WndProc(ref Message m)
    {
      try
      {
        base.WndProc(ref m);
      }
      catch (Exception e)
      {
        Logger.LogException(e);
      }
    }

    public IAbstractTreeNode GetNodeByCoords(Point point)
    {
      TreeListHitInfo info = this.CalcHitInfo(point);
      if (info.HitInfoType == HitInfoType.Cell)
        return (IAbstractTreeNode)info.Node;
      return null;
    }

    protected override TreeListViewInfo CreateViewInfo()
    {
      return new DevExpressViewInfo(this);
    }

    public int MinHeight
    {
      get { return myMinHeight; }
      set { myMinHeight = value; }
    }

    private DevExpressTreeNode myRootNode = null;
    private DevExpressTreeNode myTopVisibleNodeInTransaction = null;
    private ArrayList mySelectionInTransaction = null;
    private ArrayList myFocusInTransaction = null;
    private NodePainter myNodePainter;
    private bool myFullRowSelect = false;
    private MouseButtons myMouseButton = MouseButtons.None;
    private NodePool myNodePool;
    private int myInsideTransaction = 0;
    private int myMinHeight = 0;
    private bool myHideSelection = false;

    [DefaultValue(false), Browsable(false)]
    public bool HideSelection
    {
      get { return myHideSelection;  }
      set { myHideSelection = value; }
    }

    protected override void RaiseCalcNodeHeight(TreeListNode node, ref int nodeHeight)
    {
      if (Disposing || IsDisposed)
      {
        base.RaiseCalcNodeHeight(node, ref nodeHeight);
        return;
      }

      using (var gContainer = GraphicsContainer.FromGraphicsOrControl(ViewInfo.GInfo.Graphics, this))
      {
        nodeHeight = myNodePainter.GetCellHeight((DevExpressTreeNode) node, gContainer.Graphics);
        if (StateImageList != null)
          nodeHeight = Math.Max(nodeHeight, ((ImageList)StateImageList).ImageSize.Height);
        nodeHeight = Math.Max(nodeHeight, myMinHeight);
        nodeHeight = nodeHeight + GapBetweenRows;
      }
    }

    protected virtual void OnCreateCustomNode(object sender, CreateCustomNodeEventArgs e)
    {
      e.Node = new DevExpressTreeNode(e.NodeID, e.Owner);
    }

    protected override void OnPaint(PaintEventArgs args)
    {
      if (IsLockUpdate)
        return;

      // ALL exceptions must be caught in debug build for easy fix of problems.
      // However, in release must NOT break case execution because of
      // cosmetic problems with tree bounds.
      #if !DEBUG
        try
        {
          base.OnPaint(args);
        }
        catch (Exception e)
        {
          Logger.LogException(e);
        }
      #else
        base.OnPaint(args);
      #endif
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
      // FIX DevExpress TreeList: Collapse/Expand nodes by Left/Right arrow key.
      // Override behavior only for single-column layout (without expanding/collapsing simulation).
      if (this.Columns.Count == 1 && e.Modifiers == 0)
      {
        if (e.KeyCode == Keys.Left && FocusedNode != null)
        {
          if (FocusedNode.Expanded && FocusedNode.HasChildren)
          {
            FocusedNode.Expanded = false;
            e.Handled = true;
          }
          else if (FocusedNode.ParentNode != null)
          {
            FocusedNode = FocusedNode.ParentNode;
            e.Handled = true;
          }
        }
        if (e.KeyCode == Keys.Right && FocusedNode != null)
        {
          if (!FocusedNode.Expanded && FocusedNode.HasChildren)
          {
            FocusedNode.Expanded = true;
            e.Handled = true;
          }
        }
      }

      if (!e.Handled)
        base.OnKeyDown(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
      myMouseButton = e.Button;
      base.OnMouseDown(e);
    }

    public MouseButtons MouseButton
    {
      get { return myMouseButton; }
    }

    [DefaultValue(true), Browsable(false)]
    public bool RootNodeVisible
    {
      get { return myRootNodeVisible;  }
      set
      {
        if (myRootNode != null)
          throw new InvalidOperationException();

        myRootNodeVisible = value;
      }
    }

    [DefaultValue(false)]
    public bool FullRowSelect
    {
      get { return myFullRowSelect;  }
      set { myFullRowSelect = value; }
    }

    protected NodePainter NodePainter
    {
      get { return myNodePainter; }
    }
    
    internal NodePool NodePool
    {
      get { return myNodePool; }
    }

    internal bool InsideTransaction
    {
      get { return myInsideTransaction > 0; }
    }

    private int CalcNodesWidthInternal(TreeListNodes nodes)
    {
      using (var gContainer = GraphicsContainer.FromGraphicsOrControl(ViewInfo.GInfo.Graphics, this))
      {
        int width = 0;
        foreach (DevExpressTreeNode child in nodes)
        {
          int index = myNodePainter.GetCellWidth(child, gContainer.Graphics) + child.Level*TreeLevelWidth;
          width = Math.Max(width, index);
          if (child.Nodes != null && child.Nodes.Count > 0 && child.Expanded)
            width = Math.Max(width, CalcNodesWidthInternal(child.Nodes));
        }
        return width;
      }
    }

    public int CalculateRequiredColumnWidth(TreeListColumn column)
    {
      int width = CalcNodesWidthInternal(Nodes);
      if (OptionsView.ShowRoot)
        width += TreeLevelWidth;
      if (StateImageList != null)
        width += ((ImageList)StateImageList).ImageSize.Width;
      return width;
    }

    public virtual void BestFitTreeColumn(TreeListColumn column)
    {
      column.Width = CalculateRequiredColumnWidth(column) + 1;
    }

    private int CalcRowsHeightInternal(TreeListNodes nodes)
    {
      int height = 0;
      foreach (TreeListNode child in nodes)
      {
        int childHeight = 0;
        RaiseCalcNodeHeight(child, ref childHeight);
        height += childHeight;

        if (child.Expanded)
          height += CalcRowsHeightInternal(child.Nodes);
      }
      return height;
    }

    public int CalcTotalRowsHeight()
    {
      return CalcRowsHeightInternal(Nodes);
    }

    protected override void RaiseCustomDrawNodeCell(CustomDrawNodeCellEventArgs e)
    {
      if (e.Column.AbsoluteIndex == 0 && ReferenceEquals(e.Node.TreeList, this))
      {
        DevExpressTreeNode item = (DevExpressTreeNode) e.Node;
        if (item == null)
        {
          e.Handled = false;
          return;
        }
        bool isSelected = Selection.Contains(e.Node);
        bool isFocused = (FocusedNode == e.Node && ContainsFocus);
        if (isFocused && !OptionsSelection.MultiSelect)
          isSelected = true;
        if (!OptionsView.ShowFocusedFrame)
          isFocused = false;
        e.Handled = myNodePainter.Paint(item, isSelected && !myHideSelection, isFocused && !myHideSelection, e);
      }
      else
        e.Handled = false;
    }

    protected override void OnLostFocus(EventArgs e)
    {
      base.OnLostFocus(e);
      Refresh();
    }

    protected override void OnGotFocus(EventArgs e)
    {
      base.OnGotFocus(e);
      Refresh();
    }

    /// <summary>
    /// Releases the unmanaged resources used by the DevExpressTreeControl and optionally 
    /// releases the managed resources.
    /// </summary>
    /// <param name="disposing">
    /// true to release both managed and unmanaged resources; false to 
    /// release only unmanaged resources.
    /// </param>
    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        if (components != null) 
        {
          components.Dispose();
        }
      }
      base.Dispose(disposing);
    }

    #region Designer generated code

    /// <summary> 
    /// Required method for Designer support - do not modify 
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      this.components = new System.ComponentModel.Container();
    
    }
    #endregion

    protected override void RaiseFocusedNodeChanged(TreeListNode oldNode, TreeListNode newNode)
    {
      if (InsideTransaction)
        return;

      base.RaiseFocusedNodeChanged (oldNode, newNode);
    }

    public new TreeListNode FocusedNode
    {
      get { return base.FocusedNode; }
      set
      {
        this.BeginUpdate();
        base.FocusedNode = value;
        this.Selection.Clear();
        TreeListNode node = base.FocusedNode;
        if (node != null)
          this.Selection.Add(node);
        this.EndUpdate();
      }
    }

    private static void ExpandAllInternal(TreeListNodes nodes)
    {
      foreach (TreeListNode child in nodes)
      {
        if (!child.Expanded && child.HasChildren)
          child.Expanded = true;
        ExpandAllInternal(child.Nodes);
      }
    }

    public override void ExpandAll()
    {
      this.StartTransaction();
      ExpandAllInternal(Nodes);
      this.EndTransaction();
    }

    /// <summary>
    /// Корневой узел
    /// </summary>
    public IAbstractTreeNode Root
    {
      get
      {
        if (DesignMode)
          return null;
        if (myRootNode == null)
        {
          if (myRootNodeVisible)
            myRootNode = (DevExpressTreeNode) AppendNode(EmptyList<object>.InstanceList, null);
          else
            myRootNode = new DevExpressHiddenRootNode(-1, this.Nodes);
        }
        return myRootNode;
      }
    }

    public event ExpandedChangedHandler ExpandedChanged;

    public void RaiseExpandedChanged(IAbstractTreeNode node)
    {
      if (ExpandedChanged != null)
        ExpandedChanged(this, node);

      if (!this.InsideTransaction)
      {
        if (node.Expanded)
        {
          TreeListNode child = (TreeListNode) node;
          if (child.Nodes.Count > 0)
            MakeNodeVisible(child.Nodes[0]);
        }
      }
    }

    public virtual void StartTransaction()
    {
      if (++myInsideTransaction > 1)
        return;

      BeginUpdate();
      BeginUnboundLoad();

      myTopVisibleNodeInTransaction = (DevExpressTreeNode)GetNodeByVisibleIndex(this.TopVisibleNodeIndex);
      mySelectionInTransaction = new ArrayList();
      foreach (TreeListNode item in this.Selection)
        mySelectionInTransaction.Add(item);
      myFocusInTransaction = new ArrayList();
      if (FocusedNode != null)
      {
        myFocusInTransaction.Add(FocusedNode);
        // После установки новой коллекции дочерних узлов все "светлые" координаты некорректны
        // и FocusedNode восстанавливается неправильно. Эмулируем работу дерева по восстановлению фокуса.
        TreeListNode parentNodeToProcess = FocusedNode.ParentNode;
        if (parentNodeToProcess != null)
        {
          int focusedIndex = parentNodeToProcess.Nodes.IndexOf(FocusedNode);
          if (focusedIndex >= 0)
          {
            for (int i = focusedIndex + 1; i < parentNodeToProcess.Nodes.Count; i++)
              myFocusInTransaction.Add(parentNodeToProcess.Nodes[i]);
            for (int i = focusedIndex - 1; i >= 0; i--)
              myFocusInTransaction.Add(parentNodeToProcess.Nodes[i]);
          }
          do
          {
            myFocusInTransaction.Add(parentNodeToProcess);
            parentNodeToProcess = parentNodeToProcess.ParentNode;
          } while (parentNodeToProcess != null);
        }
      }
      InvokePrivate("SetFocusedRowIndexCore", new object[]{-1});
      InvokePrivate("SetFocusedNodeCore", new object[]{null});
    }

    private void InvokePrivate(string name, object[] args)
    {
      foreach (MethodInfo mi in typeof(TreeList).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic))
      {
        if (mi.Name == name && mi.GetParameters().Length == args.Length)
        {
          mi.Invoke(this, args);
          return;
        }
      }
      throw new InvalidOperationException("Method " + name + " not found");
    }

    public virtual void EndTransaction()
    {
      if (myInsideTransaction > 1)
      {
        --myInsideTransaction;
        return;
      }

      InvokePrivate("SetFocusedRowIndexCore", new object[]{-1});
      InvokePrivate("SetFocusedNodeCore", new object[]{null});
      InvokePrivate("ResetNodesCounters", EmptyArray<object>.Instance);
      InvokePrivate("ClearAutoHeights", EmptyArray<object>.Instance);
      typeof(TreeList).GetField("topVisibleNode", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(this, null);
      myNodePool.Flush();
      this.LayoutChanged();
      ViewInfo.CalcViewInfo();
      TreeListNode focusedNode = null;
      foreach (DevExpressTreeNode node in myFocusInTransaction)
      {
        if (node != null && node.IsValid)
        {
          focusedNode = node;
          break;
        }
      }
      if (focusedNode == null && Nodes.Count > 0)
        focusedNode = Nodes[0];

      myFocusInTransaction = null;
      var selection = new ArrayList();
      foreach (DevExpressTreeNode node in mySelectionInTransaction)
        if (node != null && node.IsValid)
          selection.Add(node);
      mySelectionInTransaction = null;
      myInsideTransaction--;

      Selection.Clear();
      if (selection.Count == 0)
      {
        this.FocusedNode = focusedNode;
        if (this.FocusedNode != null)
          Selection.Add(this.FocusedNode);
      }
      else
      {
        if (!selection.Contains(focusedNode))
          focusedNode = (TreeListNode)selection[selection.Count-1];
        this.FocusedNode = focusedNode;
        foreach (TreeListNode node in selection)
          Selection.Add(node);
      }

      EndUnboundLoad();
      RaiseNodesReloaded();
      EndUpdate();

      if (myTopVisibleNodeInTransaction != null && myTopVisibleNodeInTransaction.IsValid)
        this.TopVisibleNodeIndex = GetVisibleIndexByNode(myTopVisibleNodeInTransaction);
      else
        this.TopVisibleNodeIndex = 0;
    }

    public virtual ITooltipInfo GetTooltip(Lifetime lifetime, Point point)
    {
      TreeListHitTest hitTest = ViewInfo.GetHitTest(point);
      if (hitTest.HitInfoType == HitInfoType.Cell)
      {
        DevExpressTreeNode node = (DevExpressTreeNode) hitTest.Node;
        CellInfo cellInfo = hitTest.CellInfo;
        if (cellInfo != null)
        {
          Rectangle itemRect;
          PresentableItemImage image = myNodePainter.ImageHitTest(node,
                                                                  cellInfo.Bounds,
                                                                  point,
                                                                  out itemRect);
          if (image != null && image.ToolTipText != null && image.ToolTipText.Text != string.Empty)
            return new TooltipInfo(image.ToolTipText, itemRect);
          if (myNodePainter.TextHitTest(node,
                                        cellInfo.Bounds,
                                        point,
                                        out itemRect))
          {
            if (itemRect.Right - LeftCoord > ClientWidth || itemRect.Left < LeftCoord)
            {
              IWindowlessControl payloadControl = WindowlessControl.Create(node.RichText);
              var anchorRect = new StaticAnchoringRect(lifetime, RectangleToScreen(itemRect).ToAvalonRect96()).
                Transform(lifetime, new System.Windows.Vector(-3, -3));
              DockingLayouter layouter = new DockingLayouter(lifetime, anchorRect,
                new[]{new Anchoring2D(Anchoring.West, Anchoring.West),
                        new Anchoring2D(Anchoring.East, Anchoring.West)}, 0, true);
              TooltipInfo result = new TooltipInfo(payloadControl, itemRect);
              result.Layouter = layouter;
              return result;
            }
          }
        }
      }
      return null;
    }
  }
}
