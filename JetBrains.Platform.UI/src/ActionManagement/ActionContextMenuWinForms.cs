/*
 * Shows an action group as a WinForms context menu. The constructor subscribes to the group's
 * ContentsChanged, applies theme colors and the menu font, and builds one strip item per action
 * through the ActionBarManager. BeginShow keeps the menu inside the screen working area, refreshes
 * every item against a data context built under the shell read lock, and then shows it. myItems
 * mirrors the action-backed entries of Items so that group changes can be applied in place. A
 * close or a cancelled show leads to Dispose, which unsubscribes from the group and asks the
 * manager to destroy this bar.
 */
namespace JetBrains.ActionManagement
{
  using System;
  using System.Collections.Generic;
  using System.ComponentModel;
  using System.Drawing;
  using System.Linq;
  using System.Windows.Forms;
  using JetBrains.Annotations;
  using JetBrains.Application;
  using JetBrains.Application.DataContext;
  using JetBrains.CommonControls;
  using JetBrains.DataFlow;
  using JetBrains.UI.CommonControls.Fonts;
  using JetBrains.UI.Components.Theming;
  using JetBrains.UI.CrossFramework;
  using JetBrains.Util;

  internal class ActionContextMenuWinForms : ContextMenuStrip, IActionContextMenu
  {
    #region Fields

    [NotNull]
    private readonly IColorThemeManager myThemeManager;
    [NotNull]
    private readonly FontsManager myFontsManager;
    [NotNull]
    private readonly Func<IEnumerable<IDataRule>> myFGetDataRules;
    [NotNull]
    private readonly ActionBarManager myManager;
    /// <summary>
    /// Cleared in Dispose; a null value marks the menu as already torn down, so the teardown runs
    /// once.
    /// </summary>
    private IActionGroup myActionGroup;

    /// <summary>
    /// Holds only action-backed items; labels and separators inserted through the IActionItemParent
    /// methods go into Items alone.
    /// </summary>
    [NotNull]
    private readonly List<IActionBarItem> myItems = new List<IActionBarItem>();

    #endregion

    #region .ctor

    public ActionContextMenuWinForms(
      [NotNull] ActionBarManager manager,
      [NotNull] IActionGroup group,
      [NotNull] Func<IEnumerable<IDataRule>> FGetDataRules,
      [NotNull] IColorThemeManager themeManager, [NotNull] FontsManager fontsManager)
    {
      if (manager == null)
        throw new ArgumentNullException("manager");

      if (themeManager == null)
        throw new ArgumentNullException("themeManager");

      if (group == null)
        throw new ArgumentNullException("group");

      if (FGetDataRules == null)
        throw new ArgumentNullException("FGetDataRules");

      myFGetDataRules = FGetDataRules;
      myManager = manager;
      myActionGroup = group;
      myThemeManager = themeManager;
      myFontsManager = fontsManager;
      // The handler keeps the menu in step with later additions and removals in the group until
      // Dispose removes it again.
      myActionGroup.ContentsChanged += OnActionGroupChanged;

      // Renderer is assigned inside InitializeCustomComponent, so the RoundedEdges cast on the
      // next line only works after this call.
      InitializeCustomComponent();
      ((ToolStripProfessionalRenderer) Renderer).RoundedEdges = false;
    }

    #endregion
    #region IActionContextMenu

    void IActionContextMenu.BeginShow(System.Windows.Point ptScreen)
    {
      var pt = ptScreen.ToWinFormsPoint96();
      var workingArea = Screen.GetWorkingArea(pt);
      var preferredSize = PreferredSize;

      // Point plus Size gives the menu's bottom-right corner; the corrections run only when that
      // corner falls outside the working area.
      if (!workingArea.Contains(pt + preferredSize))
      {
        // Example: with a right edge of 1920, a width of 200 and a click at X 1800, the right side
        // would reach 2000, so X becomes 1920 - 200 + 1 = 1721 and the menu sits against the right
        // edge.
        if (pt.X + preferredSize.Width > workingArea.Right)
          pt.X = workingArea.Right - preferredSize.Width + 1;
        // Vertical overflow flips the menu above the click point instead of clamping it: with Y
        // 1000, height 300 and bottom 1040, Y becomes 1000 - 299 = 701.
        if (pt.Y + preferredSize.Height > workingArea.Bottom)
          pt.Y -= preferredSize.Height - 1;
      }

      // Item updates query actions, so they run while the shell read lock is held; the lock is
      // released before Show.
      using (PlatformObsoleteStatics.Instance.GetComponent<IShellLocks>().UsingReadLock())
      {
        // The data context lives only for this lambda, so items must read everything they need
        // during Update.
        Lifetimes.Using(lifetime => Update(((IActionBar) this).CreateDataContext(lifetime)));
      }

      Show(pt.X, pt.Y);
      // show can be aborted by the application
      if (!Visible)
        base.Dispose();
    }

    #endregion
    #region Overrides

    protected override void OnOpening(CancelEventArgs e)
    {
      base.OnOpening(e);
    }

    protected override void OnClosed(ToolStripDropDownClosedEventArgs e)
    {
      base.OnClosed(e);
      // BeginInvoke to give process the chance to success with action's finishing
      BeginInvoke((MethodInvoker) delegate { Dispose(); });
    }

    protected override void Dispose(bool disposing)
    {
      base.Dispose(disposing);
      // Only the first disposing call unsubscribes and calls DestroyActionBar; later calls find
      // myActionGroup null and do nothing more.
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
      // The manager may return no item for an action; such actions are skipped here and in
      // RemoveItem and InsertItem.
      if (item == null)
        return;

      myItems.Add(item);
      // Both collections change together, so an item found in myItems is the same object that is
      // displayed.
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

    /// <summary>
    /// Runs from InitializeCustomComponent after Font and ForeColor are set, so CreateItem copies
    /// those values onto each item.
    /// </summary>
    private void Build()
    {
      foreach (var action in myActionGroup.Actions)
        AddItem(CreateItem(action));
    }

    private void OnActionGroupChanged(IActionGroup group, IActionBase[] oldContents, IActionBase[] addedActions,
      IActionBase[] removedActions)
    {
      // Items are matched to removed actions by reference; an action without an item yields null,
      // which RemoveItem ignores. ToList finishes every lookup before the first removal changes
      // myItems.
      removedActions.Select(action => myItems.Find(obj => obj.Action == action)).ToList().ForEach(RemoveItem);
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
    /// With false, items that check their bar's ShowDisabledItems, as ActionStripButton does, are
    /// hidden rather than greyed out when their action is disabled.
    /// </summary>
    public bool ShowDisabledItems { get { return false; } }
    /// <summary>
    /// Each item is updated in its own try block, so one failing action is logged and the rest
    /// still refresh. Separators are handled afterwards because item visibility may have changed.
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
      // An index at or past the end appends, so callers need not clamp it to Items.Count.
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
    /// Copies the menu's font and color onto the new item and, for items with submenus, the
    /// renderer and image scaling as well, so nested menus look like this one. The manager receives
    /// this menu both as the bar and as the parent.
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
      var themedColorTable = new ThemedColorTable(myThemeManager.GetCurrentColorTheme());
      ForeColor = myThemeManager.GetCurrentColorTheme().GetGDIColor(ThemeColor.ContextMenuForeground);
      // With visual styles on and any color scheme other than "Metallic", the themed color table
      // switches to system colors.
      if (ToolStripManager.VisualStylesEnabled
          && System.Windows.Forms.VisualStyles.VisualStyleInformation.ColorScheme != "Metallic")
      {
        themedColorTable.UseSystemColors = true;
      }
      // ForeColor is assigned above, so the arrow color matches the menu text.
      Renderer =
        new ActionContextMenuWinFormsRenderer(themedColorTable) { ArrowColor = ForeColor };
      Padding = new Padding(1, 1, 1, 1);
      CanOverflow = false;
      GripStyle = ToolStripGripStyle.Hidden;
      LayoutStyle = ToolStripLayoutStyle.Flow;
      // The font subscription ends with this control's lifetime; each non-null MenuFont value is
      // applied to Font while the control lives.
      var lifetime = this.DefineWinFormsLifetime();
      PlatformObsoleteStatics.Instance.GetComponent<FontsManager>().MenuFont
        .ForEachValue_NotNull(lifetime, (lt, font) => { Font = font.SystemDrawingFont; });
      Build();
      ResumeLayout(true);
    }

    /// <summary>
    /// Professional renderer that paints submenu arrows in ArrowColor instead of the color the base
    /// renderer was given.
    /// </summary>
    private class ActionContextMenuWinFormsRenderer : ToolStripProfessionalRenderer
    {
      public Color ArrowColor { get; set; }
      public ActionContextMenuWinFormsRenderer(ProfessionalColorTable professionalColorTable)
        : base(professionalColorTable)

      {
      }

      protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
      {
        e.ArrowColor = ArrowColor;
        base.OnRenderArrow(e);
      }
    }

    #endregion
  }
}
