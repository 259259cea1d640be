// Stand-in for DevExpress XtraTreeList's columns (the product is not to be had here): TreeListColumn and its
// collection, with caption, width, visible index and the column options the callers set.
using System.Collections;
using DevExpress.XtraEditors.Repository;

namespace DevExpress.XtraTreeList.Columns
{
  public class TreeListColumnOptions
  {
    public bool ReadOnly { get; set; }
    public bool AllowFocus { get; set; }
    public bool AllowSort { get; set; }
    public bool AllowMove { get; set; }
    public bool AllowSize { get; set; }
    /// <summary>Keeps the column's width when AutoWidth stretches the others.</summary>
    public bool FixedWidth { get; set; }
    public bool ShowInCustomizationForm { get; set; }
    public bool AllowMoveToCustomizationForm { get; set; }

    public TreeListColumnOptions()
    {
      AllowFocus = true;
      AllowSort = true;
      AllowMove = true;
      AllowSize = true;
      ShowInCustomizationForm = true;
      AllowMoveToCustomizationForm = true;
    }
  }

  public class TreeListColumn
  {
    private int myWidth = 75;
    private int myVisibleIndex = -1;
    private readonly TreeListColumnOptions myOptionsColumn = new TreeListColumnOptions();

    internal TreeListColumnCollection Collection;

    public TreeListColumn()
    {
      Caption = string.Empty;
      FieldName = string.Empty;
    }

    public TreeList TreeList
    {
      get { return Collection == null ? null : Collection.TreeList; }
    }

    public string Caption { get; set; }
    public string FieldName { get; set; }
    public string Name { get; set; }
    public int MinWidth { get; set; }
    public RepositoryItem ColumnEdit { get; set; }
    public Data.UnboundColumnType UnboundType { get; set; }
    public object Tag { get; set; }

    public TreeListColumnOptions OptionsColumn
    {
      get { return myOptionsColumn; }
    }

    public int Width
    {
      get { return myWidth; }
      set
      {
        if (value < MinWidth)
          value = MinWidth;
        if (myWidth == value)
          return;
        myWidth = value;
        if (TreeList != null)
          TreeList.LayoutChanged();
      }
    }

    /// <summary>Position among the shown columns; a negative index hides the column.</summary>
    public int VisibleIndex
    {
      get { return myVisibleIndex; }
      set
      {
        if (myVisibleIndex == value)
          return;
        myVisibleIndex = value;
        if (TreeList != null)
          TreeList.LayoutChanged();
      }
    }

    public bool Visible
    {
      get { return myVisibleIndex >= 0; }
      set { VisibleIndex = value ? (myVisibleIndex >= 0 ? myVisibleIndex : TreeList == null ? 0 : TreeList.VisibleColumnCount) : -1; }
    }

    /// <summary>Index of the column in the tree's column collection.</summary>
    public int AbsoluteIndex
    {
      get { return Collection == null ? -1 : Collection.IndexOf(this); }
    }

    public override string ToString()
    {
      return Caption;
    }
  }

  public class TreeListColumnCollection : CollectionBase
  {
    private readonly TreeList myTreeList;

    public TreeListColumnCollection(TreeList treeList)
    {
      myTreeList = treeList;
    }

    public TreeList TreeList
    {
      get { return myTreeList; }
    }

    public TreeListColumn this[int index]
    {
      get { return index >= 0 && index < Count ? (TreeListColumn)List[index] : null; }
    }

    public TreeListColumn this[string fieldName]
    {
      get
      {
        foreach (TreeListColumn column in List)
          if (column.FieldName == fieldName)
            return column;
        return null;
      }
    }

    protected virtual TreeListColumn CreateColumn()
    {
      return new TreeListColumn();
    }

    public TreeListColumn Add()
    {
      TreeListColumn column = CreateColumn();
      Add(column);
      return column;
    }

    public void Add(TreeListColumn column)
    {
      List.Add(column);
    }

    public void AddRange(TreeListColumn[] columns)
    {
      foreach (TreeListColumn column in columns)
        Add(column);
    }

    public int IndexOf(TreeListColumn column)
    {
      return List.IndexOf(column);
    }

    public void Remove(TreeListColumn column)
    {
      List.Remove(column);
    }

    /// <summary>Finds a column given as itself, its absolute index or its field name.</summary>
    public TreeListColumn Find(object columnId)
    {
      var column = columnId as TreeListColumn;
      if (column != null)
        return IndexOf(column) >= 0 ? column : null;
      if (columnId is int)
        return this[(int)columnId];
      var name = columnId as string;
      return name != null ? this[name] : null;
    }

    protected override void OnInsertComplete(int index, object value)
    {
      ((TreeListColumn)value).Collection = this;
      myTreeList.LayoutChanged();
    }

    protected override void OnRemoveComplete(int index, object value)
    {
      ((TreeListColumn)value).Collection = null;
      myTreeList.LayoutChanged();
    }

    protected override void OnClearComplete()
    {
      myTreeList.LayoutChanged();
    }
  }
}
