/*
 * Shows an action group as a WinForms menu bar, built and kept in step like the context menu: one
 * strip item per action from the ActionBarManager, mirrored in myItems, and changed in place when
 * the group's ContentsChanged fires. Update refreshes each item against a data context supplied by
 * the caller and then handles separators. Unlike the context menu, it uses the stock professional
 * colors, keeps disabled items visible, pushes ForeColor changes down to its top-level items, and
 * has no show logic of its own. Dispose detaches from the group and asks the manager to destroy
 * this bar.
 */
namespace JetBrains.ActionManagement
{
  using System;
  using System.Collections.Generic;
  using System.Drawing;
  using System.Linq;
  using System.Windows.Forms;
  using JetBrains.Annotations;
  using JetBrains.Application;
  using JetBrains.Application.DataContext;
  using JetBrains.DataFlow;
  using JetBrains.UI.CommonControls.Fonts;
  using JetBrains.UI.CrossFramework;
  using JetBrains.Util;

  internal class ActionMenuWinForms : MenuStrip, IActionMenu
  {
    [NotNull]
    private readonly ActionBarManager myManager;
    /// <summary>
    /// Set to null in Dispose, which marks the bar as torn down and makes a second Dispose do
    /// nothing.
    /// </summary>
    private IActionGroup myActionGroup;
    [NotNull]
    private readonly Func<IEnumerable<IDataRule>> myFGetDataRules;
    /// <summary>
    /// Holds only action-backed items; labels and separators from the IActionItemParent methods
    /// exist only in Items.
    /// </summary>
    [NotNull]
    private readonly List<IActionBarItem> myItems = new List<IActionBarItem>();

    public ActionMenuWinForms
      (
      [NotNull] ActionBarManager manager,
      [NotNull] IActionGroup actionGroup,
      [NotNull] Func<IEnumerable<IDataRule>> FGetDataRules)
    {
      if (manager == null)
        throw new ArgumentNullException("manager");

      if (actionGroup == null)
        throw new ArgumentNullException("actionGroup");

      if (FGetDataRules == null)
        throw new ArgumentNullException("FGetDataRules");

      myManager = manager;
      myActionGroup = actionGroup;
      myFGetDataRules = FGetDataRules;
      myActionGroup.ContentsChanged += OnActionGroupChanged;

      // Renderer is created inside InitializeCustomComponent; the RoundedEdges cast on the next
      // line relies on it being a ToolStripProfessionalRenderer.
      InitializeCustomComponent();
      ((ToolStripProfessionalRenderer) Renderer).RoundedEdges = false;
    }

    #region Overrides

    protected override void OnForeColorChanged(EventArgs e)
    {
      base.OnForeColorChanged(e);

      // Items created later get ForeColor in CreateItem; this loop covers the ones that already
      // exist.
      foreach (ToolStripItem item in Items)
        item.ForeColor = ForeColor;
    }

    protected override void Dispose(bool disposing)
    {
      base.Dispose(disposing);
      if (disposing && myActionGroup != null)
      {
        myActionGroup.ContentsChanged -= OnActionGroupChanged;
        myActionGroup = null;

        myManager.DestroyActionBar(this);
      }
    }

    #endregion

    private void AddItem(IActionBarItem item)
    {
      // Actions for which the manager creates no item are skipped here and in the other two
      // helpers.
      if (item == null)
        return;

      myItems.Add(item);
      Items.Add(item as ToolStripItem);
    }

    private void RemoveItem(IActionBarItem item)
    {
      if (item == null)
        return;

      myItems.Remove(item);
      Items.Remove(item as ToolStripItem);
    }

    private void InsertItem(int index, IActionBarItem item)
    {
      if (item == null)
        return;

      myItems.Insert(index, item);
      Items.Insert(index, item as ToolStripItem);
    }

    private void Build()
    {
      foreach (var action in myActionGroup.Actions)
        AddItem(CreateItem(action));
    }

    private void OnActionGroupChanged(IActionGroup group, IActionBase[] oldContents, IActionBase[] addedActions,
      IActionBase[] removedActions)
    {
      // All removed items are looked up first and removed in a second pass; an action with no
      // matching item adds null, which RemoveItem ignores.
      List<IActionBarItem> actions = new List<IActionBarItem>(removedActions.Length);
      foreach (IActionBase action in removedActions)
        actions.Add(myItems.Find(obj => obj.Action == action));

      foreach (var action in actions)
        RemoveItem(action);

      // Each new item goes to its action's index in the updated group.
      foreach (var action in addedActions)
        InsertItem(group.GetActionIndex(action), CreateItem(action));
    }

    #region IActionBar

    IActionGroup IActionBar.ActionGroup { get { return myActionGroup; } }
    IDataContext IActionBar.CreateDataContext(Lifetime lifetime)
    {
      return myManager.ActionManager.DataContexts.CreateOnSelection(
        lifetime, myFGetDataRules());
    }

    bool IActionBar.Visible { get { return Visible; } }

    public EitherControl Control { get { return this; } }

    public IActionGroup OverflowActionGroup
    {
      get { throw new NotSupportedException(); }
      set { throw new NotSupportedException(); }
    }


    public bool PreferMenuItems { get { return true; } }
    /// <summary>
    /// Disabled items stay visible in a menu bar, greyed out, for items that read this flag.
    /// </summary>
    public bool ShowDisabledItems { get { return true; } }
    /// <summary>
    /// An exception from one item is logged and does not stop the remaining updates.
    /// </summary>
    public void Update(IDataContext context)
    {
      foreach (var item in myItems)
        try
        {
          item.Update(context);
        }
        catch (Exception e)
        {
          Logger.LogException(e);
        }

      // Runs after all updates because item visibility may have changed.
      ActionBarManager.HideExcessSeparators(Items);
    }
    public int GetActionIndex(string actionID)
    {
      return myActionGroup.GetActionIndex(actionID);
    }

    #endregion

    #region IActionItemParent

    public ICustomStripComboBox InsertComboBox(int index)
    {
      throw new NotSupportedException("ComboBoxes are not supported in context menus");
    }

    public ICustomStripLabel InsertLabel(int index, string title, Image image)
    {
      var customStripLabel = new CustomStripLabel(title, image)
                               {DisplayStyle = ToolStripItemDisplayStyle.ImageAndText};
      Items.Insert(index, customStripLabel);
      return customStripLabel;
    }

    public ICustomStripSeparator InsertSplitter(int index)
    {
      var customStripLabel = new CustomStripSeparator();
      // An index at or past the end appends instead of inserting.
      if (index >= Items.Count)
      {
        Items.Add(customStripLabel);
      }
      else
      {
        Items.Insert(index, customStripLabel);
      }
      return customStripLabel;
    }

    public ICustomStripProgressBar InsertProgressBar(int index)
    {
      throw new NotSupportedException("ProgressBars are not supported in context menus");
    }

    public void RemoveCustomControl(ICustomStripItem customStripItem)
    {
      Items.Remove((ToolStripItem) customStripItem);
    }
    #endregion

    #region Private Methods

    /// <summary>
    /// The new item takes this bar's font and color; a submenu also gets the renderer and image
    /// scaling, so nested levels draw alike.
    /// </summary>
    private IActionBarItem CreateItem(IActionBase action)
    {
      var item = myManager.CreateItem(this, this, action);
      if (item == null)
        return null;
      var toolStripItem = (ToolStripItem) item;
      toolStripItem.Font = Font;
      toolStripItem.ForeColor = ForeColor;
      var dropDownItem = item as ToolStripDropDownItem;
      if (dropDownItem != null)
      {
        dropDownItem.DropDown.Renderer = Renderer;
        dropDownItem.DropDown.Font = Font;
        dropDownItem.DropDown.ForeColor = ForeColor;
        dropDownItem.DropDown.ImageScalingSize = ImageScalingSize;
      }
      return item;
    }
    #endregion
    #region Custom Component Code

    private void InitializeCustomComponent()
    {
      SuspendLayout();
      var themedColorTable = new ProfessionalColorTable();
      // With visual styles on, system colors are used unless the color scheme is "Metallic".
      if (ToolStripManager.VisualStylesEnabled
          && System.Windows.Forms.VisualStyles.VisualStyleInformation.ColorScheme != "Metallic")
      {
        themedColorTable.UseSystemColors = true;
      }
      Renderer = new ToolStripProfessionalRenderer(themedColorTable);
      Padding = new Padding(1, 1, 1, 1);
      CanOverflow = false;
      GripStyle = ToolStripGripStyle.Hidden;
      LayoutStyle = ToolStripLayoutStyle.Flow;
      // The MenuFont subscription ends with the control's lifetime; each non-null value replaces
      // Font.
      var lifetime = this.DefineWinFormsLifetime();
      PlatformObsoleteStatics.Instance.GetComponent<FontsManager>().MenuFont
        .ForEachValue_NotNull(lifetime, (lt, font) => { Font = font.SystemDrawingFont; });
      // Build runs after Font is set, so CreateItem copies the font onto the first items.
      Build();
      ResumeLayout(true);
    }
    #endregion
  }
}
