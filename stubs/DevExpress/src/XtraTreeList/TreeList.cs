// Stand-in for DevExpress XtraTreeList's TreeList (the product is not to be had here): a WinForms tree list built on
// System.Windows.Forms.Control. It holds nodes (unbound: appended by code) with one value per column, expands and
// collapses them, keeps the focused node and the selection, lays out the shown rows (TreeListViewInfo), paints them
// simply (row backgrounds, expand buttons, cell text; cells can be painted by the owner) and hit-tests them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using DevExpress.LookAndFeel;
using DevExpress.Utils;
using DevExpress.Utils.Drawing;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Drawing;
using DevExpress.XtraEditors.ViewInfo;
using DevExpress.XtraEditors.Registrator;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraTreeList.Columns;
using DevExpress.XtraTreeList.Handler;
using DevExpress.XtraTreeList.Nodes;
using DevExpress.XtraTreeList.ViewInfo;

namespace DevExpress.XtraTreeList
{
  public class TreeListMultiSelection : ICollection
  {
    private readonly TreeList myTreeList;
    private readonly ArrayList myNodes = new ArrayList();

    public TreeListMultiSelection(TreeList treeList)
    {
      myTreeList = treeList;
    }

    public int Count
    {
      get { return myNodes.Count; }
    }

    public TreeListNode this[int index]
    {
      get { return (TreeListNode)myNodes[index]; }
    }

    public bool Contains(TreeListNode node)
    {
      return myNodes.Contains(node);
    }

    public void Add(TreeListNode node)
    {
      if (node == null || myNodes.Contains(node))
        return;
      myNodes.Add(node);
      myTreeList.SelectionChangedCore();
    }

    /// <summary>Adds all the nodes, telling the tree once.</summary>
    public void Add(IEnumerable nodes)
    {
      bool changed = false;
      foreach (TreeListNode node in nodes)
        if (node != null && !myNodes.Contains(node))
        {
          myNodes.Add(node);
          changed = true;
        }
      if (changed)
        myTreeList.SelectionChangedCore();
    }

    public void Remove(TreeListNode node)
    {
      if (!myNodes.Contains(node))
        return;
      myNodes.Remove(node);
      myTreeList.SelectionChangedCore();
    }

    public void Clear()
    {
      if (myNodes.Count == 0)
        return;
      myNodes.Clear();
      myTreeList.SelectionChangedCore();
    }

    internal void RemoveQuietly(TreeListNode node)
    {
      myNodes.Remove(node);
    }

    public IEnumerator GetEnumerator()
    {
      return new ArrayList(myNodes).GetEnumerator();
    }

    public void CopyTo(Array array, int index)
    {
      myNodes.CopyTo(array, index);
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

  [ToolboxItem(true)]
  public class TreeList : Control, ISupportInitialize
  {
    private readonly TreeListNodes myNodes;
    private readonly TreeListColumnCollection myColumns;
    private readonly TreeListMultiSelection mySelection;
    private readonly TreeListOptionsView myOptionsView = new TreeListOptionsView();
    private readonly TreeListOptionsBehavior myOptionsBehavior = new TreeListOptionsBehavior();
    private readonly TreeListOptionsSelection myOptionsSelection = new TreeListOptionsSelection();
    private readonly TreeListAppearanceCollection myAppearance = new TreeListAppearanceCollection();
    private readonly ViewStyleHashtable myStyles = new ViewStyleHashtable();
    private readonly UserLookAndFeel myLookAndFeel = new UserLookAndFeel(UserLookAndFeel.Default);
    private readonly RepositoryItemCollection myRepositoryItems = new RepositoryItemCollection();
    private TreeListViewInfo myViewInfo;
    private TreeListHandler myHandler;

    private TreeListNode focusedNode;
    private TreeListNode topVisibleNode;
    private List<TreeListNode> myVisibleNodes;
    private readonly Dictionary<TreeListNode, int> myRowHeights = new Dictionary<TreeListNode, int>();
    private int myNextNodeId;
    private int myLockUpdate;
    private int myUnboundLoad;
    private int myInit;
    private int myLeftCoord;
    private int myTreeLevelWidth = 18;
    private BorderStyles myBorderStyle = BorderStyles.Default;
    private int myIndicatorWidth = 12;
    private readonly Dictionary<int, TreeListNode> myNodesById = new Dictionary<int, TreeListNode>();
    private readonly TreeListData myData;
    private TreeListColumn myFocusedColumn;
    private BaseEdit myActiveEditor;
    private readonly VScrollBar myVScrollBar = new VScrollBar { Visible = false, TabStop = false };
    private bool myUpdatingScrollBar;

    public TreeList()
    {
      SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw |
               ControlStyles.UserPaint | ControlStyles.Selectable, true);
      myNodes = new TreeListNodes(this, null);
      mySelection = new TreeListMultiSelection(this);
      myData = new TreeListData(this);
      myVScrollBar.Scroll += (sender, e) => TopVisibleNodeIndex = e.NewValue;
      Controls.Add(myVScrollBar);
      myColumns = CreateColumns();
      myAppearance.Empty.BackColor = SystemColors.Window;
      myAppearance.Row.BackColor = SystemColors.Window;
      myAppearance.Row.ForeColor = SystemColors.WindowText;
      myAppearance.SelectedRow.BackColor = SystemColors.Highlight;
      myAppearance.SelectedRow.ForeColor = SystemColors.HighlightText;
      myAppearance.SelectedRow.Options.UseBackColor = myAppearance.SelectedRow.Options.UseForeColor = true;
      myAppearance.FocusedRow.BackColor = SystemColors.Highlight;
      myAppearance.FocusedRow.ForeColor = SystemColors.HighlightText;
      myAppearance.FocusedRow.Options.UseBackColor = myAppearance.FocusedRow.Options.UseForeColor = true;
      myAppearance.HideSelectionRow.BackColor = SystemColors.Control;
      myAppearance.HideSelectionRow.ForeColor = SystemColors.ControlText;
      myAppearance.HideSelectionRow.Options.UseBackColor = myAppearance.HideSelectionRow.Options.UseForeColor = true;
    }

    #region Events

    public event NodeEventHandler AfterExpand;
    public event NodeEventHandler AfterCollapse;
    public event FocusedNodeChangedEventHandler FocusedNodeChanged;
    public event EventHandler SelectionChanged;
    public event EventHandler NodesReloaded;
    public event EventHandler LeftCoordChanged;
    public event EventHandler TopVisibleNodeIndexChanged;
    public event CreateCustomNodeEventHandler CreateCustomNode;
    public event CancelEventHandler ShowingEditor;
    public event CustomDrawNodeCellEventHandler CustomDrawNodeCell;
    public event GetCustomNodeCellEditEventHandler CustomNodeCellEdit;
    /// <summary>Raised with the new value before an edited cell takes it.</summary>
    public event CellValueChangedEventHandler CellValueChanging;

    #endregion

    #region Properties

    public TreeListNodes Nodes
    {
      get { return myNodes; }
    }

    public TreeListColumnCollection Columns
    {
      get { return myColumns; }
    }

    public TreeListMultiSelection Selection
    {
      get { return mySelection; }
    }

    public TreeListOptionsView OptionsView
    {
      get { return myOptionsView; }
    }

    public TreeListOptionsBehavior OptionsBehavior
    {
      get { return myOptionsBehavior; }
    }

    public TreeListOptionsSelection OptionsSelection
    {
      get { return myOptionsSelection; }
    }

    public TreeListAppearanceCollection Appearance
    {
      get { return myAppearance; }
    }

    public ViewStyleHashtable Styles
    {
      get { return myStyles; }
    }

    public UserLookAndFeel LookAndFeel
    {
      get { return myLookAndFeel; }
    }

    /// <summary>Editor kinds the columns of this tree use (ColumnEdit).</summary>
    public RepositoryItemCollection RepositoryItems
    {
      get { return myRepositoryItems; }
    }

    public TreeListViewInfo ViewInfo
    {
      get
      {
        if (myViewInfo == null)
        {
          myViewInfo = CreateViewInfo();
          myViewInfo.CalcViewInfo();
        }
        return myViewInfo;
      }
    }

    protected TreeListHandler Handler
    {
      get { return myHandler ?? (myHandler = CreateHandler()); }
    }

    /// <summary>Store of the cell values by node id.</summary>
    protected internal TreeListData Data
    {
      get { return myData; }
    }

    /// <summary>Width of the row indicator column (shown when OptionsView.ShowIndicator is set).</summary>
    public int IndicatorWidth
    {
      get { return myIndicatorWidth; }
      set
      {
        myIndicatorWidth = Math.Max(0, value);
        LayoutChanged();
      }
    }

    /// <summary>Column of the focused cell (the one last clicked).</summary>
    public TreeListColumn FocusedColumn
    {
      get { return myFocusedColumn; }
      set { myFocusedColumn = value; }
    }

    /// <summary>The in-place editor while a cell is being edited, else null.</summary>
    public BaseEdit ActiveEditor
    {
      get { return myActiveEditor; }
    }

    /// <summary>Number of shown rows (nodes whose ancestors are all expanded).</summary>
    public int VisibleNodesCount
    {
      get { return GetVisibleNodes().Count; }
    }

    public ImageList StateImageList { get; set; }

    public BorderStyles BorderStyle
    {
      get { return myBorderStyle; }
      set
      {
        myBorderStyle = value;
        LayoutChanged();
      }
    }

    public int TreeLevelWidth
    {
      get { return myTreeLevelWidth; }
      set
      {
        myTreeLevelWidth = Math.Max(0, value);
        LayoutChanged();
      }
    }

    /// <summary>Horizontal scroll offset of the columns.</summary>
    public int LeftCoord
    {
      get { return myLeftCoord; }
      set
      {
        value = Math.Max(0, value);
        if (myLeftCoord == value)
          return;
        myLeftCoord = value;
        LayoutChanged();
        if (LeftCoordChanged != null)
          LeftCoordChanged(this, EventArgs.Empty);
      }
    }

    public bool IsDesignMode
    {
      get { return DesignMode; }
    }

    public bool IsLockUpdate
    {
      get { return myLockUpdate > 0 || myUnboundLoad > 0 || myInit > 0; }
    }

    public bool HasFocus
    {
      get { return ContainsFocus; }
    }

    /// <summary>Width of the rows area.</summary>
    public int ClientWidth
    {
      get { return ViewInfo.ViewRects.Rows.Width; }
    }

    /// <summary>Bottom of the rows area, in client coordinates.</summary>
    public int ClientHeight
    {
      get { return ViewInfo.ViewRects.Rows.Bottom; }
    }

    public int VisibleColumnCount
    {
      get { return GetVisibleColumns().Count; }
    }

    /// <summary>Number of nodes whose ancestors are all expanded.</summary>
    public int RowCount
    {
      get { return GetVisibleNodes().Count; }
    }

    internal int VisibleRowCapacity
    {
      get { return Math.Max(1, ViewInfo.RowsInfo.Count); }
    }

    public TreeListNode FocusedNode
    {
      get { return focusedNode; }
      set
      {
        if (focusedNode == value)
          return;
        if (value != null && !CanFocusNode(focusedNode, value))
          return;
        TreeListNode old = focusedNode;
        SetFocusedNodeCore(value);
        if (!myOptionsSelection.MultiSelect)
        {
          mySelection.Clear();
          if (value != null)
            mySelection.Add(value);
        }
        if (value != null)
          MakeNodeVisible(value);
        LayoutChanged();
        RaiseFocusedNodeChanged(old, value);
      }
    }

    public int FocusedRowIndex
    {
      get { return focusedNode == null ? -1 : GetVisibleIndexByNode(focusedNode); }
      set { FocusedNode = GetNodeByVisibleIndex(value); }
    }

    public int TopVisibleNodeIndex
    {
      get
      {
        int index = topVisibleNode == null ? 0 : GetVisibleIndexByNode(topVisibleNode);
        return index < 0 ? 0 : index;
      }
      set
      {
        int count = RowCount;
        value = Math.Max(0, Math.Min(value, count - 1));
        TreeListNode node = GetNodeByVisibleIndex(value);
        if (node == topVisibleNode)
          return;
        topVisibleNode = node;
        LayoutChanged();
        if (TopVisibleNodeIndexChanged != null)
          TopVisibleNodeIndexChanged(this, EventArgs.Empty);
      }
    }

    #endregion

    #region Factories

    protected virtual TreeListColumnCollection CreateColumns()
    {
      return new TreeListColumnCollection(this);
    }

    protected virtual TreeListViewInfo CreateViewInfo()
    {
      return new TreeListViewInfo(this);
    }

    protected virtual TreeListHandler CreateHandler()
    {
      return new TreeListHandler(this);
    }

    protected virtual TreeListNode CreateNode(int nodeID, TreeListNodes owner)
    {
      var e = new CreateCustomNodeEventArgs(nodeID, owner);
      if (CreateCustomNode != null)
        CreateCustomNode(this, e);
      return e.Node ?? new TreeListNode(nodeID, owner);
    }

    #endregion

    #region Nodes

    /// <summary>Adds a node under the parent (top level for null); a list or array gives the cell values column by column.</summary>
    public TreeListNode AppendNode(object nodeData, TreeListNode parentNode)
    {
      TreeListNodes owner = parentNode == null ? myNodes : parentNode.Nodes;
      TreeListNode node = CreateNode(myNextNodeId++, owner);
      var values = nodeData as IList;
      if (values != null)
        for (int i = 0; i < values.Count && i < myColumns.Count; i++)
          node.SetValueCore(myColumns[i], values[i]);
      myNodesById[node.Id] = node;
      owner.Add(node);
      return node;
    }

    /// <summary>Adds a node under the node of the given id (top level for -1).</summary>
    public TreeListNode AppendNode(object nodeData, int parentNodeId)
    {
      return AppendNode(nodeData, FindNodeByID(parentNodeId));
    }

    public void ClearNodes()
    {
      myNodes.Clear();
    }

    public TreeListNode FindNodeByID(int nodeID)
    {
      TreeListNode node;
      return myNodesById.TryGetValue(nodeID, out node) ? node : null;
    }

    internal void OnNodeRemoved(TreeListNode node)
    {
      ForgetIds(node);
      bool selectionChanged = false;
      foreach (TreeListNode selected in mySelection)
        if (IsSelfOrAncestor(node, selected))
        {
          mySelection.RemoveQuietly(selected);
          selectionChanged = true;
        }
      if (topVisibleNode != null && IsSelfOrAncestor(node, topVisibleNode))
        topVisibleNode = null;
      myVisibleNodes = null;
      if (focusedNode != null && IsSelfOrAncestor(node, focusedNode))
      {
        TreeListNode old = focusedNode;
        SetFocusedNodeCore(null);
        RaiseFocusedNodeChanged(old, null);
      }
      if (selectionChanged)
        SelectionChangedCore();
      LayoutChanged();
    }

    private void ForgetIds(TreeListNode node)
    {
      myNodesById.Remove(node.Id);
      foreach (TreeListNode child in node.Nodes)
        ForgetIds(child);
    }

    private static bool IsSelfOrAncestor(TreeListNode ancestor, TreeListNode node)
    {
      for (; node != null; node = node.ParentNode)
        if (node == ancestor)
          return true;
      return false;
    }

    internal void SetNodeValue(TreeListNode node, object columnId, object value)
    {
      if (myColumns.Find(columnId) == null)
        return;
      OnSetValue(node, columnId, value);
    }

    protected virtual void OnSetValue(TreeListNode node, object columnID, object val)
    {
      node.SetValueCore(myColumns.Find(columnID), val);
      ClearAutoHeights();
      LayoutChanged();
    }

    internal void ChangeExpanded(TreeListNode node, bool expand)
    {
      bool can = true;
      if (expand)
        RaiseBeforeExpand(node, ref can);
      else
        RaiseBeforeCollapse(node, ref can);
      if (!can)
        return;
      node.SetExpandedCore(expand);
      myVisibleNodes = null;
      if (!expand && focusedNode != null && focusedNode != node && IsSelfOrAncestor(node, focusedNode))
        FocusedNode = node;
      LayoutChanged();
      if (expand)
        RaiseAfterExpand(node);
      else
        RaiseAfterCollapse(node);
    }

    public virtual void ExpandAll()
    {
      BeginUpdate();
      try
      {
        foreach (TreeListNode node in myNodes)
          node.ExpandAll();
      }
      finally
      {
        EndUpdate();
      }
    }

    /// <summary>Nodes shown as rows (all ancestors expanded), in order.</summary>
    internal List<TreeListNode> GetVisibleNodes()
    {
      if (myVisibleNodes == null)
      {
        myVisibleNodes = new List<TreeListNode>();
        AddVisible(myNodes);
      }
      return myVisibleNodes;
    }

    private void AddVisible(TreeListNodes nodes)
    {
      foreach (TreeListNode node in nodes)
      {
        if (!node.Visible)
          continue;
        myVisibleNodes.Add(node);
        if (node.Expanded && node.Nodes.Count > 0)
          AddVisible(node.Nodes);
      }
    }

    internal List<TreeListColumn> GetVisibleColumns()
    {
      var result = new List<TreeListColumn>();
      foreach (TreeListColumn column in myColumns)
        if (column.VisibleIndex >= 0)
          result.Add(column);
      result.Sort((a, b) => a.VisibleIndex.CompareTo(b.VisibleIndex));
      return result;
    }

    public TreeListNode GetNodeByVisibleIndex(int index)
    {
      var visible = GetVisibleNodes();
      return index >= 0 && index < visible.Count ? visible[index] : null;
    }

    public int GetVisibleIndexByNode(TreeListNode node)
    {
      return node == null ? -1 : GetVisibleNodes().IndexOf(node);
    }

    /// <summary>Expands the ancestors and scrolls so that the node's row is shown.</summary>
    public void MakeNodeVisible(TreeListNode node)
    {
      if (node == null)
        return;
      for (TreeListNode parent = node.ParentNode; parent != null; parent = parent.ParentNode)
        if (!parent.Expanded)
          parent.Expanded = true;
      int index = GetVisibleIndexByNode(node);
      if (index < 0)
        return;
      int top = TopVisibleNodeIndex;
      if (index < top)
      {
        TopVisibleNodeIndex = index;
        return;
      }
      int height = 0;
      int available = Math.Max(1, ViewInfo.ViewRects.Rows.Height);
      for (int i = index; i >= top; i--)
      {
        height += GetRowHeight(GetNodeByVisibleIndex(i));
        if (height > available)
        {
          TopVisibleNodeIndex = i + 1;
          return;
        }
      }
    }

    public virtual TreeListNode MoveFirst()
    {
      FocusedNode = GetNodeByVisibleIndex(0);
      return focusedNode;
    }

    public virtual TreeListNode MoveLastVisible()
    {
      FocusedNode = GetNodeByVisibleIndex(RowCount - 1);
      return focusedNode;
    }

    public TreeListHitInfo CalcHitInfo(Point point)
    {
      TreeListHitTest ht = ViewInfo.GetHitTest(point);
      Rectangle bounds = ht.CellInfo != null ? ht.CellInfo.Bounds : ht.RowInfo != null ? ht.RowInfo.Bounds : Rectangle.Empty;
      return new TreeListHitInfo { HitInfoType = ht.HitInfoType, Node = ht.Node, Column = ht.Column, MousePoint = point, Bounds = bounds };
    }

    internal int GetRowHeight(TreeListNode node)
    {
      int height;
      if (myRowHeights.TryGetValue(node, out height))
        return height;
      height = Font.Height + 4;
      RaiseCalcNodeHeight(node, ref height);
      myRowHeights[node] = height;
      return height;
    }

    /// <summary>Repaints the node's row if it is shown.</summary>
    public void InvalidateNode(TreeListNode node)
    {
      if (myViewInfo == null)
        return;
      RowInfo ri = myViewInfo.RowsInfo[node];
      if (ri != null)
        Invalidate(ri.Bounds);
    }

    #endregion

    #region Editing

    /// <summary>Makes a view info of the column's editor kind (null for a column without editor).</summary>
    protected BaseEditViewInfo CreateColumnEditViewInfo(TreeListColumn column)
    {
      return column.ColumnEdit == null ? null : column.ColumnEdit.CreateViewInfo();
    }

    /// <summary>
    /// Opens the editor of the focused cell unless ShowingEditor cancels it. Check editors are toggled at once: the new
    /// value is posted and the editor closed.
    /// </summary>
    public void ShowEditor()
    {
      TreeListNode node = focusedNode;
      TreeListColumn column = myFocusedColumn;
      if (node == null || column == null || column.ColumnEdit == null || !myOptionsBehavior.Editable || column.OptionsColumn.ReadOnly)
        return;
      var edit = new GetCustomNodeCellEditEventArgs(node, column.ColumnEdit);
      if (CustomNodeCellEdit != null)
        CustomNodeCellEdit(this, edit);
      if (edit.RepositoryItem == null)
        return;
      var e = new CancelEventArgs();
      if (ShowingEditor != null)
        ShowingEditor(this, e);
      if (e.Cancel)
        return;
      // The editor here only holds the value. It is never added to the control or placed over the
      // cell, whereas DevExpress shows an in-place editor control in the cell.
      myActiveEditor = new BaseEdit { EditValue = node.GetValue(column) };
      var check = edit.RepositoryItem as RepositoryItemCheckEdit;
      if (check == null)
        return;
      object value = myActiveEditor.EditValue;
      myActiveEditor.EditValue = !(value is bool && (bool)value);
      if (CellValueChanging != null)
        CellValueChanging(this, new CellValueChangedEventArgs(column, node, myActiveEditor.EditValue));
      check.RaiseCheckedChanged(myActiveEditor);
      CloseEditor();
    }

    /// <summary>Writes the editor's value into the focused cell; the editor stays open.</summary>
    public void PostEditor()
    {
      if (myActiveEditor == null || focusedNode == null || myFocusedColumn == null)
        return;
      SetNodeValue(focusedNode, myFocusedColumn, myActiveEditor.EditValue);
    }

    /// <summary>Posts the value and closes the editor.</summary>
    public void CloseEditor()
    {
      PostEditor();
      myActiveEditor = null;
      LayoutChanged();
    }

    /// <summary>Closes the editor without posting its value.</summary>
    public void CancelCurrentEdit()
    {
      myActiveEditor = null;
      LayoutChanged();
    }

    #endregion

    #region Focus and selection

    /// <summary>
    /// DevExpress raises BeforeFocusNode here, so a handler can refuse the focus change. This stub
    /// has no such event and only checks that the node belongs to this tree.
    /// </summary>
    protected virtual bool CanFocusNode(TreeListNode oldNode, TreeListNode newNode)
    {
      return newNode != null && newNode.TreeList == this;
    }

    internal void SelectOnly(TreeListNode node)
    {
      BeginUpdate();
      try
      {
        FocusedNode = node;
        mySelection.Clear();
        if (node != null)
          mySelection.Add(node);
      }
      finally
      {
        EndUpdate();
      }
    }

    internal void SetFocusedNodeKeepSelection(TreeListNode node)
    {
      if (focusedNode == node)
        return;
      TreeListNode old = focusedNode;
      SetFocusedNodeCore(node);
      MakeNodeVisible(node);
      LayoutChanged();
      RaiseFocusedNodeChanged(old, node);
    }

    private void SetFocusedNodeCore(TreeListNode node)
    {
      focusedNode = node;
    }

    private void SetFocusedRowIndexCore(int index)
    {
      focusedNode = GetNodeByVisibleIndex(index);
    }

    internal void SelectionChangedCore()
    {
      if (myVisibleNodes != null)
        Invalidate();
      OnSelectionChanged();
    }

    protected virtual void OnSelectionChanged()
    {
      if (SelectionChanged != null)
        SelectionChanged(this, EventArgs.Empty);
    }

    protected virtual void RaiseFocusedNodeChanged(TreeListNode oldNode, TreeListNode newNode)
    {
      if (FocusedNodeChanged != null)
        FocusedNodeChanged(this, new FocusedNodeChangedEventArgs(oldNode, newNode));
    }

    #endregion

    #region Raise methods

    /// <summary>
    /// This is empty in the stub, so no handler can stop an expansion and ChangeExpanded always
    /// goes on. DevExpress raises BeforeExpand here and cancels the expansion when a handler clears
    /// CanExpand.
    /// </summary>
    protected virtual void RaiseBeforeExpand(TreeListNode node, ref bool canExpand)
    {
    }

    /// <summary>
    /// This is empty in the stub, so a collapse is never cancelled. DevExpress raises
    /// BeforeCollapse here and lets a handler cancel it through CanCollapse.
    /// </summary>
    protected virtual void RaiseBeforeCollapse(TreeListNode node, ref bool canCollapse)
    {
    }

    protected virtual void RaiseAfterExpand(TreeListNode node)
    {
      if (AfterExpand != null)
        AfterExpand(this, new NodeEventArgs(node));
    }

    protected virtual void RaiseAfterCollapse(TreeListNode node)
    {
      if (AfterCollapse != null)
        AfterCollapse(this, new NodeEventArgs(node));
    }

    /// <summary>
    /// This is empty in the stub, unlike DevExpress, which raises CalcNodeHeight so a handler can
    /// change the height. Here every row keeps the height GetRowHeight gives it: Font.Height + 4,
    /// so 17 for a 13-pixel font.
    /// </summary>
    protected virtual void RaiseCalcNodeHeight(TreeListNode node, ref int nodeHeight)
    {
    }

    protected virtual void RaiseCustomDrawNodeCell(CustomDrawNodeCellEventArgs e)
    {
      if (CustomDrawNodeCell != null)
        CustomDrawNodeCell(this, e);
    }

    /// <summary>
    /// This is empty in the stub, unlike DevExpress, which raises CustomDrawNodeImages. PaintRow
    /// therefore always finds Handled false and draws the state image whenever its index is in
    /// range.
    /// </summary>
    protected virtual void RaiseCustomDrawNodeImages(CustomDrawNodeImagesEventArgs e)
    {
    }

    protected internal virtual void RaiseNodesReloaded()
    {
      if (NodesReloaded != null)
        NodesReloaded(this, EventArgs.Empty);
    }

    #endregion

    #region Update

    public void BeginUpdate()
    {
      myLockUpdate++;
    }

    public void EndUpdate()
    {
      if (myLockUpdate > 0 && --myLockUpdate == 0)
        LayoutChanged();
    }

    public void BeginUnboundLoad()
    {
      myUnboundLoad++;
    }

    public void EndUnboundLoad()
    {
      if (myUnboundLoad > 0 && --myUnboundLoad == 0)
        LayoutChanged();
    }

    public void BeginInit()
    {
      myInit++;
    }

    public void EndInit()
    {
      if (myInit > 0 && --myInit == 0)
        LayoutChanged();
    }

    private void ResetNodesCounters()
    {
      myVisibleNodes = null;
    }

    private void ClearAutoHeights()
    {
      myRowHeights.Clear();
    }

    /// <summary>Drops the cached rows and, unless updates are locked, lays out again and repaints.</summary>
    public void LayoutChanged()
    {
      myVisibleNodes = null;
      if (IsLockUpdate || myViewInfo == null)
        return;
      myViewInfo.CalcViewInfo();
      UpdateScrollBar();
      Invalidate();
    }

    /// <summary>Width the vertical scroll bar takes from the client area (0 while it is hidden).</summary>
    internal int VScrollBarWidth
    {
      get { return myVScrollBar.Visible ? myVScrollBar.Width : 0; }
    }

    /// <summary>Shows the vertical scroll bar at the right edge while not all rows fit, and sets its range.</summary>
    private void UpdateScrollBar()
    {
      if (myUpdatingScrollBar)
        return;
      myUpdatingScrollBar = true;
      try
      {
        int rows = RowCount;
        int shown = Math.Max(1, myViewInfo.RowsInfo.Count - (LastRowCut() ? 1 : 0));
        bool visible = rows > shown || TopVisibleNodeIndex > 0;
        if (visible != myVScrollBar.Visible)
        {
          myVScrollBar.Visible = visible;
          myViewInfo.CalcViewInfo();
        }
        if (!visible)
          return;
        Rectangle client = myViewInfo.ViewRects.Client;
        int width = SystemInformation.VerticalScrollBarWidth;
        myVScrollBar.SetBounds(client.Right, client.Top, width, client.Height);
        myVScrollBar.Minimum = 0;
        myVScrollBar.LargeChange = shown;
        myVScrollBar.Maximum = Math.Max(0, rows - 1);
        myVScrollBar.Value = Math.Min(TopVisibleNodeIndex, myVScrollBar.Maximum);
      }
      finally
      {
        myUpdatingScrollBar = false;
      }
    }

    private bool LastRowCut()
    {
      var rows = myViewInfo.RowsInfo;
      return rows.Count > 0 && rows[rows.Count - 1].Bounds.Bottom > myViewInfo.ViewRects.Rows.Bottom;
    }

    #endregion

    #region Input

    protected override bool IsInputKey(Keys keyData)
    {
      switch (keyData & Keys.KeyCode)
      {
        case Keys.Up:
        case Keys.Down:
        case Keys.Left:
        case Keys.Right:
        case Keys.Home:
        case Keys.End:
        case Keys.PageUp:
        case Keys.PageDown:
          return true;
      }
      return base.IsInputKey(keyData);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
      base.OnKeyDown(e);
      if (!e.Handled)
        Handler.OnKeyDown(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
      if (CanFocus && !Focused)
        Focus();
      base.OnMouseDown(e);
      Handler.OnMouseDown(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
      base.OnMouseUp(e);
      Handler.OnMouseUp(e);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
      base.OnMouseMove(e);
      Handler.OnMouseMove(e);
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
      base.OnMouseDoubleClick(e);
      Handler.OnDoubleClick(e);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
      base.OnMouseWheel(e);
      TopVisibleNodeIndex -= e.Delta / 120 * SystemInformation.MouseWheelScrollLines;
    }

    protected override void OnResize(EventArgs e)
    {
      base.OnResize(e);
      LayoutChanged();
    }

    /// <summary>Row heights follow the font, so they are measured again.</summary>
    protected override void OnFontChanged(EventArgs e)
    {
      base.OnFontChanged(e);
      ClearAutoHeights();
      LayoutChanged();
    }

    protected override void OnGotFocus(EventArgs e)
    {
      base.OnGotFocus(e);
      LayoutChanged();
    }

    protected override void OnLostFocus(EventArgs e)
    {
      base.OnLostFocus(e);
      LayoutChanged();
    }

    #endregion

    #region Painting

    protected override void OnPaint(PaintEventArgs e)
    {
      TreeListViewInfo viewInfo = ViewInfo;
      viewInfo.GInfo.AddGraphics(e.Graphics);
      try
      {
        viewInfo.CalcViewInfo();
        var cache = new GraphicsCache(e.Graphics);
        myAppearance.Empty.FillRectangle(cache, ClientRectangle);
        if (myOptionsView.ShowColumns)
          PaintColumnHeaders(e.Graphics, viewInfo);
        foreach (RowInfo ri in viewInfo.RowsInfo)
          PaintRow(cache, ri);
        if (myBorderStyle != BorderStyles.NoBorder)
          ControlPaint.DrawBorder(e.Graphics, ClientRectangle, SystemColors.ControlDark, ButtonBorderStyle.Solid);
      }
      finally
      {
        viewInfo.GInfo.ReleaseGraphics();
      }
      base.OnPaint(e);
    }

    private void PaintColumnHeaders(Graphics graphics, TreeListViewInfo viewInfo)
    {
      foreach (ColumnInfo ci in viewInfo.ColumnsInfo)
      {
        graphics.FillRectangle(SystemBrushes.Control, ci.Bounds);
        ControlPaint.DrawBorder(graphics, ci.Bounds, SystemColors.ControlDark, ButtonBorderStyle.Solid);
        TextRenderer.DrawText(graphics, ci.Column.Caption, Font, ci.Bounds, SystemColors.ControlText,
                              TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.Left);
      }
    }

    private void PaintRow(GraphicsCache cache, RowInfo ri)
    {
      Graphics graphics = cache.Graphics;
      if (myOptionsView.ShowIndentAsRowStyle)
        ri.IndentInfo.Appearance.FillRectangle(cache, ri.IndentInfo.Bounds);
      ri.Appearance.FillRectangle(cache, ri.DataBounds);
      if (!ri.ButtonBounds.IsEmpty)
        PaintButton(graphics, ri.ButtonBounds, ri.Node.Expanded);
      if (StateImageList != null && ri.StateImageBounds.Width > 0)
      {
        var images = new CustomDrawNodeImagesEventArgs(cache, ri.Bounds, ri.Appearance, ri.Node, ri.StateImageBounds);
        RaiseCustomDrawNodeImages(images);
        int index = ri.Node.StateImageIndex;
        if (!images.Handled && index >= 0 && index < StateImageList.Images.Count)
        {
          Image image = StateImageList.Images[index];
          graphics.DrawImage(image, ri.StateImageBounds.Left, ri.StateImageBounds.Top + (ri.StateImageBounds.Height - image.Height) / 2);
        }
      }
      foreach (CellInfo cell in ri.Cells)
      {
        BaseEditPainter painter = null;
        RepositoryItem edit = cell.Column.ColumnEdit;
        if (edit != null)
        {
          EditorClassInfo info = EditorRegistrationInfo.Default.Editors[edit.EditorTypeName];
          painter = info == null ? null : info.Painter;
          if (cell.EditorViewInfo == null)
            cell.CreateViewInfo();
          if (cell.EditorViewInfo != null)
            cell.EditorViewInfo.PaintAppearance = ri.Appearance;
        }
        var e = new CustomDrawNodeCellEventArgs(cache, cell.Bounds, ri.Appearance, painter, cell.Column, ri.Node, cell.EditorViewInfo,
                                                ri.Focused && HasFocus);
        RaiseCustomDrawNodeCell(e);
        if (!e.Handled && painter != null && cell.EditorViewInfo != null)
          painter.Draw(new ControlGraphicsInfoArgs(cell.EditorViewInfo, cache, cell.Bounds));
        else if (!e.Handled)
          TextRenderer.DrawText(graphics, ri.Node.GetDisplayText(cell.Column), Font, cell.Bounds, ri.Appearance.GetForeColor(),
                                TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.Left |
                                TextFormatFlags.NoPrefix);
        if (myOptionsView.ShowVertLines)
          graphics.DrawLine(SystemPens.ControlLight, cell.Bounds.Right - 1, cell.Bounds.Top, cell.Bounds.Right - 1, cell.Bounds.Bottom - 1);
      }
      if (myOptionsView.ShowHorzLines)
        graphics.DrawLine(SystemPens.ControlLight, ri.Bounds.Left, ri.Bounds.Bottom - 1, ri.Bounds.Right, ri.Bounds.Bottom - 1);
      if (ri.Focused && HasFocus && myOptionsView.ShowFocusedFrame)
        ControlPaint.DrawFocusRectangle(graphics, ri.DataBounds);
    }

    private void PaintButton(Graphics graphics, Rectangle bounds, bool expanded)
    {
      if (myLookAndFeel.ActiveStyle == LookAndFeelStyle.WindowsXP && Application.RenderWithVisualStyles)
      {
        var element = expanded ? VisualStyleElement.TreeView.Glyph.Opened : VisualStyleElement.TreeView.Glyph.Closed;
        if (VisualStyleRenderer.IsElementDefined(element))
        {
          new VisualStyleRenderer(element).DrawBackground(graphics, bounds);
          return;
        }
      }
      graphics.FillRectangle(SystemBrushes.Window, bounds);
      graphics.DrawRectangle(SystemPens.ControlDark, bounds.X, bounds.Y, bounds.Width - 1, bounds.Height - 1);
      int middleY = bounds.Top + bounds.Height / 2;
      int middleX = bounds.Left + bounds.Width / 2;
      graphics.DrawLine(SystemPens.ControlText, bounds.Left + 2, middleY, bounds.Right - 3, middleY);
      if (!expanded)
        graphics.DrawLine(SystemPens.ControlText, middleX, bounds.Top + 2, middleX, bounds.Bottom - 3);
    }

    #endregion
  }
}
