// Stand-in for DevExpress XtraTreeList option sets and appearances (the product is not to be had here): plain
// property bags the tree reads while laying out, painting and handling input.
using DevExpress.Utils;

namespace DevExpress.XtraTreeList
{
  /// <summary>
  /// Setting any of these options here only stores the value and raises no change notice, unlike
  /// the DevExpress option classes, which derive from BaseOptions and report each changed value to
  /// their owner.
  /// </summary>
  public class TreeListOptionsView
  {
    public TreeListOptionsView()
    {
      ShowButtons = true;
      ShowColumns = true;
      ShowIndicator = true;
      ShowHorzLines = true;
      ShowVertLines = true;
      ShowRoot = true;
      ShowFocusedFrame = true;
      AutoWidth = true;
    }

    public bool AutoWidth { get; set; }
    public bool ShowButtons { get; set; }
    public bool ShowColumns { get; set; }
    public bool ShowIndicator { get; set; }
    public bool ShowIndentAsRowStyle { get; set; }
    public bool ShowHorzLines { get; set; }
    public bool ShowVertLines { get; set; }
    public bool ShowRoot { get; set; }
    public bool ShowFocusedFrame { get; set; }
    public bool EnableAppearanceEvenRow { get; set; }
    public bool EnableAppearanceOddRow { get; set; }
  }

  public class TreeListOptionsBehavior
  {
    public TreeListOptionsBehavior()
    {
      Editable = true;
      ShowToolTips = true;
      ResizeNodes = true;
      AllowExpandOnDblClick = true;
    }

    public bool Editable { get; set; }
    public bool MoveOnEdit { get; set; }
    public bool ExpandNodeOnDrag { get; set; }
    public bool ShowToolTips { get; set; }
    public bool ResizeNodes { get; set; }
    public bool AutoSelectAllInEditor { get; set; }
    public bool AutoChangeParent { get; set; }
    public bool CloseEditorOnLostFocus { get; set; }
    public bool SmartMouseHover { get; set; }
    public bool AutoNodeHeight { get; set; }
    public bool DragNodes { get; set; }
    public bool AllowExpandOnDblClick { get; set; }
    /// <summary>When set, a click on a node of a multiple selection keeps the selection.</summary>
    public bool KeepSelectedOnClick { get; set; }
  }

  public class TreeListOptionsSelection
  {
    public TreeListOptionsSelection()
    {
      EnableAppearanceFocusedCell = true;
      EnableAppearanceFocusedRow = true;
      UseIndicatorForSelection = true;
    }

    public bool MultiSelect { get; set; }
    public bool EnableAppearanceFocusedCell { get; set; }
    public bool EnableAppearanceFocusedRow { get; set; }
    public bool UseIndicatorForSelection { get; set; }
  }

  public class TreeListAppearanceCollection
  {
    private readonly AppearanceObject myEmpty = new AppearanceObject();
    private readonly AppearanceObject myRow = new AppearanceObject();
    private readonly AppearanceObject myHideSelectionRow = new AppearanceObject();
    private readonly AppearanceObject mySelectedRow = new AppearanceObject();
    private readonly AppearanceObject myFocusedRow = new AppearanceObject();

    public AppearanceObject Empty { get { return myEmpty; } }
    public AppearanceObject Row { get { return myRow; } }
    public AppearanceObject HideSelectionRow { get { return myHideSelectionRow; } }
    public AppearanceObject SelectedRow { get { return mySelectedRow; } }
    public AppearanceObject FocusedRow { get { return myFocusedRow; } }
  }
}
