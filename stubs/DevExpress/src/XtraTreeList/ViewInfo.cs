// Stand-in for DevExpress XtraTreeList.ViewInfo (the product is not to be had here): the layout of a tree list -
// view rectangles, the shown rows with their cells, column positions - and hit testing against it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.Utils.Drawing;
using DevExpress.XtraEditors.ViewInfo;
using DevExpress.XtraTreeList.Columns;
using DevExpress.XtraTreeList.Nodes;

namespace DevExpress.XtraTreeList.ViewInfo
{
  public class ViewRects
  {
    public Rectangle Window;
    public Rectangle Client;
    public Rectangle ColumnPanel;
    public Rectangle Footer;
    public Rectangle ClipRectangle;
    public Rectangle Rows;
    public int IndicatorWidth;
  }

  /// <summary>Graphics the layout measures with: the painting one, or one taken from the control (or the screen) while added.</summary>
  public class GraphicsInfo
  {
    private readonly Control myControl;
    private Graphics myGraphics;
    private Graphics myOwnGraphics;
    private int myCount;
    private readonly GraphicsCache myCache = new GraphicsCache((Graphics)null);
    private static readonly Bitmap ourMeasuringBitmap = new Bitmap(1, 1);

    public GraphicsInfo(Control control)
    {
      myControl = control;
    }

    public Graphics Graphics
    {
      get { return myGraphics; }
    }

    public GraphicsCache Cache
    {
      get
      {
        myCache.Graphics = myGraphics;
        return myCache;
      }
    }

    /// <summary>Makes the given graphics current; with null, a graphics of the control is made (once per nesting).</summary>
    public void AddGraphics(Graphics graphics)
    {
      myCount++;
      if (graphics != null)
      {
        myGraphics = graphics;
        return;
      }
      // Before the control has its window (nodes measured while the tree is first filled), a screen-compatible
      // graphics measures the same and does not make the window, whose creation rebuilds the tree.
      if (myGraphics == null)
        myGraphics = myOwnGraphics = myControl.IsHandleCreated ? myControl.CreateGraphics() : Graphics.FromImage(ourMeasuringBitmap);
    }

    public void ReleaseGraphics()
    {
      if (myCount == 0 || --myCount > 0)
        return;
      if (myOwnGraphics != null)
        myOwnGraphics.Dispose();
      myOwnGraphics = null;
      myGraphics = null;
    }
  }

  public class IndentInfo
  {
    private readonly AppearanceObject myAppearance = new AppearanceObject();

    public AppearanceObject Appearance
    {
      get { return myAppearance; }
    }

    public Rectangle Bounds { get; set; }
  }

  public class ColumnInfo
  {
    private readonly TreeListColumn myColumn;

    public ColumnInfo(TreeListColumn column)
    {
      myColumn = column;
    }

    public TreeListColumn Column
    {
      get { return myColumn; }
    }

    public Rectangle Bounds { get; set; }
  }

  public class ColumnsInfoCollection : IEnumerable
  {
    private readonly List<ColumnInfo> myColumns = new List<ColumnInfo>();

    public ColumnInfo this[TreeListColumn column]
    {
      get { return myColumns.Find(ci => ci.Column == column); }
    }

    public int Count
    {
      get { return myColumns.Count; }
    }

    internal void Clear()
    {
      myColumns.Clear();
    }

    internal void Add(ColumnInfo info)
    {
      myColumns.Add(info);
    }

    public IEnumerator GetEnumerator()
    {
      return myColumns.GetEnumerator();
    }
  }

  public class CellInfo
  {
    private readonly ColumnInfo myColumnInfo;
    private readonly RowInfo myRowInfo;

    public CellInfo(ColumnInfo columnInfo, RowInfo rowInfo)
    {
      myColumnInfo = columnInfo;
      myRowInfo = rowInfo;
    }

    public TreeListColumn Column
    {
      get { return myColumnInfo.Column; }
    }

    public ColumnInfo ColumnInfo
    {
      get { return myColumnInfo; }
    }

    public RowInfo RowInfo
    {
      get { return myRowInfo; }
    }

    public TreeListNode Node
    {
      get { return myRowInfo.Node; }
    }

    public Rectangle Bounds { get; set; }

    public BaseEditViewInfo EditorViewInfo { get; set; }

    /// <summary>Makes the editor view info of the column's editor for this cell (none for a column without editor).</summary>
    public void CreateViewInfo()
    {
      var edit = Column.ColumnEdit;
      if (edit == null)
        return;
      EditorViewInfo = edit.CreateViewInfo();
      EditorViewInfo.Bounds = Bounds;
      EditorViewInfo.EditValue = Node.GetValue(Column);
    }
  }

  public class RowInfo
  {
    private readonly TreeListNode myNode;
    private readonly ArrayList myCells = new ArrayList();
    private readonly IndentInfo myIndentInfo = new IndentInfo();

    public RowInfo(TreeListNode node)
    {
      myNode = node;
      Appearance = new AppearanceObject();
    }

    public TreeListNode Node
    {
      get { return myNode; }
    }

    public Rectangle Bounds { get; set; }
    public Rectangle DataBounds { get; set; }
    public Rectangle ButtonBounds { get; set; }
    public Rectangle StateImageBounds { get; set; }
    public bool Selected { get; set; }
    public bool Focused { get; set; }
    public int VisibleIndex { get; set; }

    /// <summary>Appearance the row is painted with (set by UpdateRowPaintAppearance).</summary>
    public AppearanceObject Appearance { get; set; }

    public AppearanceObject PaintAppearance
    {
      get { return Appearance; }
    }

    public IndentInfo IndentInfo
    {
      get { return myIndentInfo; }
    }

    public ArrayList Cells
    {
      get { return myCells; }
    }

    public CellInfo this[TreeListColumn column]
    {
      get
      {
        foreach (CellInfo cell in myCells)
          if (cell.Column == column)
            return cell;
        return null;
      }
    }
  }

  public class RowsInfoCollection : IEnumerable
  {
    private readonly List<RowInfo> myRows = new List<RowInfo>();

    public RowInfo this[TreeListNode node]
    {
      get { return node == null ? null : myRows.Find(ri => ri.Node == node); }
    }

    public RowInfo this[int index]
    {
      get { return myRows[index]; }
    }

    public int Count
    {
      get { return myRows.Count; }
    }

    internal void Clear()
    {
      myRows.Clear();
    }

    internal void Add(RowInfo info)
    {
      myRows.Add(info);
    }

    public IEnumerator GetEnumerator()
    {
      return myRows.GetEnumerator();
    }
  }

  public class TreeListHitTest
  {
    public HitInfoType HitInfoType { get; set; }
    public TreeListNode Node { get; set; }
    public TreeListColumn Column { get; set; }
    public CellInfo CellInfo { get; set; }
    public RowInfo RowInfo { get; set; }
    public Point MousePoint { get; set; }
  }

  public class TreeListViewInfo
  {
    private readonly TreeList myTreeList;
    private readonly ViewRects myViewRects = new ViewRects();
    private readonly RowsInfoCollection myRowsInfo = new RowsInfoCollection();
    private readonly ColumnsInfoCollection myColumnsInfo = new ColumnsInfoCollection();
    private readonly GraphicsInfo myGInfo;

    public TreeListViewInfo(TreeList treeList)
    {
      myTreeList = treeList;
      myGInfo = new GraphicsInfo(treeList);
    }

    public TreeList TreeList
    {
      get { return myTreeList; }
    }

    public ViewRects ViewRects
    {
      get { return myViewRects; }
    }

    public RowsInfoCollection RowsInfo
    {
      get { return myRowsInfo; }
    }

    public ColumnsInfoCollection ColumnsInfo
    {
      get { return myColumnsInfo; }
    }

    public GraphicsInfo GInfo
    {
      get { return myGInfo; }
    }

    public Size BorderSize
    {
      get { return myTreeList.BorderStyle == XtraEditors.Controls.BorderStyles.NoBorder ? Size.Empty : new Size(2, 2); }
    }

    public int ColumnPanelHeight
    {
      get { return myTreeList.OptionsView.ShowColumns ? myTreeList.Font.Height + 8 : 0; }
    }

    public int FooterPanelHeight
    {
      // A fixed zero in this stub, so no footer band is ever laid out and the Footer rectangle is
      // empty at the client's bottom; DevExpress, unlike this stub, reserves a footer row when
      // OptionsView.ShowSummaryFooter is set.
      get { return 0; }
    }

    /// <summary>Lays out the column widths: under AutoWidth the columns without a fixed width share what the fixed ones leave.</summary>
    protected void CalcColumnTotalWidth()
    {
      myColumnsInfo.Clear();
      var columns = myTreeList.GetVisibleColumns();
      int available = myTreeList.ClientSize.Width - BorderSize.Width - myTreeList.VScrollBarWidth - IndicatorWidth;
      int total = 0;
      foreach (var column in columns)
        total += column.Width;
      if (myTreeList.OptionsView.AutoWidth && total > 0 && available > 0)
      {
        int fixedWidth = 0;
        int stretched = 0;
        foreach (var column in columns)
          if (column.OptionsColumn.FixedWidth)
            fixedWidth += column.Width;
          else
            stretched += column.Width;
        int left = Math.Max(0, available - fixedWidth);
        int space = left;
        TreeListColumn last = columns.FindLast(c => !c.OptionsColumn.FixedWidth);
        foreach (var column in columns)
        {
          int width = column.OptionsColumn.FixedWidth ? column.Width
            : column == last ? left
            : stretched == 0 ? 0 : column.Width * space / stretched;
          if (!column.OptionsColumn.FixedWidth)
            left -= width;
          myColumnsInfo.Add(new ColumnInfo(column) { Bounds = new Rectangle(0, 0, Math.Max(width, 0), 0) });
        }
      }
      else
        foreach (var column in columns)
          myColumnsInfo.Add(new ColumnInfo(column) { Bounds = new Rectangle(0, 0, column.Width, 0) });
    }

    private int IndicatorWidth
    {
      get { return myTreeList.OptionsView.ShowIndicator ? myTreeList.IndicatorWidth : 0; }
    }

    /// <summary>The window less the border and, while shown, the vertical scroll bar at its right.</summary>
    protected Rectangle CalcClientRect(Rectangle window)
    {
      var border = BorderSize;
      return new Rectangle(window.X + border.Width / 2, window.Y + border.Height / 2,
                           Math.Max(0, window.Width - border.Width - myTreeList.VScrollBarWidth), Math.Max(0, window.Height - border.Height));
    }

    protected Rectangle CalcClipRect(Rectangle client)
    {
      return client;
    }

    protected virtual void CalcViewRects()
    {
      CalcColumnTotalWidth();
      ViewRects.Window = myTreeList.ClientRectangle;
      ViewRects.Client = CalcClientRect(ViewRects.Window);
      ViewRects.ColumnPanel = ViewRects.Client;
      ViewRects.ColumnPanel.Height = ColumnPanelHeight;
      ViewRects.Footer = ViewRects.Client;
      ViewRects.Footer.Y = ViewRects.Client.Bottom - FooterPanelHeight;
      ViewRects.Footer.Height = FooterPanelHeight;
      ViewRects.ClipRectangle = CalcClipRect(ViewRects.Client);
    }

    /// <summary>Computes the rectangles, the column positions and the rows shown from the top visible node on.</summary>
    public virtual void CalcViewInfo()
    {
      CalcViewRects();
      ViewRects.IndicatorWidth = IndicatorWidth;
      ViewRects.Rows = Rectangle.FromLTRB(ViewRects.Client.Left, ViewRects.ColumnPanel.Bottom, ViewRects.Client.Right,
                                          Math.Max(ViewRects.ColumnPanel.Bottom, ViewRects.Footer.Top));
      int x = ViewRects.Client.Left + IndicatorWidth - myTreeList.LeftCoord;
      foreach (ColumnInfo ci in myColumnsInfo)
      {
        ci.Bounds = new Rectangle(x, ViewRects.ColumnPanel.Top, ci.Bounds.Width, ViewRects.ColumnPanel.Height);
        x += ci.Bounds.Width;
      }
      myRowsInfo.Clear();
      var visible = myTreeList.GetVisibleNodes();
      int y = ViewRects.Rows.Top;
      for (int index = Math.Max(0, myTreeList.TopVisibleNodeIndex); index < visible.Count && y < ViewRects.Rows.Bottom; index++)
      {
        TreeListNode node = visible[index];
        int height = myTreeList.GetRowHeight(node);
        var ri = new RowInfo(node)
                 {
                   VisibleIndex = index,
                   Bounds = new Rectangle(ViewRects.Rows.Left, y, ViewRects.Rows.Width, height),
                   Selected = myTreeList.Selection.Contains(node),
                   Focused = myTreeList.FocusedNode == node
                 };
        CalcRowCells(ri);
        UpdateRowPaintAppearance(ri);
        myRowsInfo.Add(ri);
        y += height;
      }
    }

    private void CalcRowCells(RowInfo ri)
    {
      int level = ri.Node.Level + (myTreeList.OptionsView.ShowRoot ? 1 : 0);
      int indent = level * myTreeList.TreeLevelWidth;
      int stateWidth = myTreeList.StateImageList == null ? 0 : myTreeList.StateImageList.ImageSize.Width;
      bool first = true;
      foreach (ColumnInfo ci in myColumnsInfo)
      {
        var cell = CreateCellInfo(ci, ri);
        if (first)
        {
          int left = ci.Bounds.Left;
          ri.IndentInfo.Bounds = new Rectangle(left, ri.Bounds.Top, indent, ri.Bounds.Height);
          if (level > 0 && ri.Node.HasChildren && myTreeList.OptionsView.ShowButtons)
            ri.ButtonBounds = new Rectangle(left + indent - myTreeList.TreeLevelWidth + (myTreeList.TreeLevelWidth - 9) / 2,
                                            ri.Bounds.Top + (ri.Bounds.Height - 9) / 2, 9, 9);
          ri.StateImageBounds = new Rectangle(left + indent, ri.Bounds.Top, stateWidth, ri.Bounds.Height);
          first = false;
        }
        ri.Cells.Add(cell);
      }
      ri.DataBounds = ri.Cells.Count == 0 ? ri.Bounds
        : Rectangle.FromLTRB(((CellInfo)ri.Cells[0]).Bounds.Left, ri.Bounds.Top, ri.Bounds.Right, ri.Bounds.Bottom);
    }

    /// <summary>A cell of the row under the column; in the first column the tree indent and state image are left out.</summary>
    public CellInfo CreateCellInfo(ColumnInfo columnInfo, RowInfo rowInfo)
    {
      var cell = new CellInfo(columnInfo, rowInfo);
      Rectangle bounds = new Rectangle(columnInfo.Bounds.Left, rowInfo.Bounds.Top, columnInfo.Bounds.Width, rowInfo.Bounds.Height);
      if (myColumnsInfo.Count > 0 && ReferenceEquals(FirstColumnInfo, columnInfo))
      {
        int level = rowInfo.Node.Level + (myTreeList.OptionsView.ShowRoot ? 1 : 0);
        int offset = level * myTreeList.TreeLevelWidth + (myTreeList.StateImageList == null ? 0 : myTreeList.StateImageList.ImageSize.Width);
        bounds = Rectangle.FromLTRB(Math.Min(bounds.Left + offset, bounds.Right), bounds.Top, bounds.Right, bounds.Bottom);
      }
      cell.Bounds = bounds;
      return cell;
    }

    private ColumnInfo FirstColumnInfo
    {
      get
      {
        foreach (ColumnInfo ci in myColumnsInfo)
          return ci;
        return null;
      }
    }

    /// <summary>Chooses the row's appearance from its selection and focus and the tree's focus.</summary>
    public virtual void UpdateRowPaintAppearance(RowInfo ri)
    {
      var appearance = myTreeList.Appearance;
      AppearanceObject source = appearance.Row;
      if (ri.Selected || (ri.Focused && !myTreeList.OptionsSelection.MultiSelect))
      {
        if (!myTreeList.HasFocus)
          source = appearance.HideSelectionRow;
        else if (ri.Focused && myTreeList.OptionsSelection.EnableAppearanceFocusedRow)
          source = appearance.FocusedRow;
        else
          source = appearance.SelectedRow;
      }
      var result = new AppearanceObject(appearance.Row);
      if (source.Options.UseBackColor)
        result.BackColor = source.BackColor;
      if (source.Options.UseForeColor)
        result.ForeColor = source.ForeColor;
      ri.Appearance = result;
      ri.IndentInfo.Appearance.Assign(appearance.Empty);
    }

    public TreeListHitTest GetHitTest(Point point)
    {
      var ht = new TreeListHitTest { MousePoint = point, HitInfoType = HitInfoType.None };
      if (!ViewRects.Client.Contains(point))
        return ht;
      if (ViewRects.ColumnPanel.Contains(point))
      {
        ht.HitInfoType = HitInfoType.ColumnPanel;
        foreach (ColumnInfo ci in myColumnsInfo)
          if (ci.Bounds.Contains(point))
          {
            ht.HitInfoType = HitInfoType.Column;
            ht.Column = ci.Column;
          }
        return ht;
      }
      ht.HitInfoType = HitInfoType.Empty;
      foreach (RowInfo ri in myRowsInfo)
      {
        if (!ri.Bounds.Contains(point))
          continue;
        ht.RowInfo = ri;
        ht.Node = ri.Node;
        ht.HitInfoType = HitInfoType.Row;
        if (point.X < ViewRects.Rows.Left + ViewRects.IndicatorWidth)
          ht.HitInfoType = HitInfoType.RowIndicator;
        else if (!ri.ButtonBounds.IsEmpty && ri.ButtonBounds.Contains(point))
          ht.HitInfoType = HitInfoType.Button;
        else if (ri.IndentInfo.Bounds.Contains(point))
          ht.HitInfoType = HitInfoType.Indent;
        else if (ri.StateImageBounds.Width > 0 && ri.StateImageBounds.Contains(point))
          ht.HitInfoType = HitInfoType.StateImage;
        else
          foreach (CellInfo cell in ri.Cells)
            if (cell.Bounds.Contains(point))
            {
              ht.HitInfoType = HitInfoType.Cell;
              ht.CellInfo = cell;
              ht.Column = cell.Column;
            }
        break;
      }
      return ht;
    }
  }
}
