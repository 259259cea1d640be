/*
 * A WinForms toolbar that mirrors an action group as strip items and keeps them in step with the
 * group, the color theme and the dialog font. The constructor subscribes to group changes, theme
 * changes and the font, then builds one item per action through ActionBarManager.CreateItem. Items
 * from the main group come first in Items, in group order. Items from an optional overflow group
 * follow them and are forced into the overflow; myItems and myOverflowItems mirror these two
 * ranges. Update refreshes each item against a data context and then hides surplus separators.
 * Dispose unsubscribes, ends the lifetime and unregisters the bar from the manager.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.DataContext;
using JetBrains.CommonControls;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.UI.CommonControls.Fonts;
using JetBrains.UI.Components.Fonts;
using JetBrains.UI.Components.Theming;
using JetBrains.UI.CrossFramework;
using JetBrains.UI.ActionSystem.ActionBar;
using JetBrains.Util;
using System.Drawing;

namespace JetBrains.ActionManagement
{
  #region ActionBar

  internal class ActionBarWinForms : ToolStripEx, IActionBar
  {
    /// <summary>
    /// Items built from myActionGroup, in the same order as the first myItems.Count entries of
    /// Items.
    /// </summary>
    private readonly List<IActionBarItem> myItems = new List<IActionBarItem>();
    /// <summary>
    /// Items built from the overflow group. They sit after the main items in Items.
    /// </summary>
    private readonly List<IActionBarItem> myOverflowItems = new List<IActionBarItem>();
    private readonly ActionBarManager myManager;
    private IActionGroup myActionGroup;
    /// <summary>
    /// Called on every CreateDataContext, so the data rules are read fresh each time.
    /// </summary>
    private readonly Func<IEnumerable<IDataRule>> myFGetDataRules;
    private IActionGroup myOverflowActionGroup;

    private ProfessionalColorTable myColorTable;
    private IColorThemeManager myThemeManager;
    /// <summary>
    /// Scopes the theme and font subscriptions; Dispose terminates it.
    /// </summary>
    private LifetimeDefinition myLifetimeDefinition;
    /// <summary>
    /// Set by SetCustomColorTable. Once true, theme changes no longer replace the color table or
    /// the items' themes, and ForeColor returns the assigned value.
    /// </summary>
    private bool usedCustomColorTable;

    public ActionBarWinForms([NotNull] ActionBarManager manager, [NotNull] IActionGroup actionGroup, [NotNull] Func<IEnumerable<IDataRule>> FGetDataRules, [NotNull] IColorThemeManager themeManager, FontsManager fontsManager)
    {
      if (manager == null) throw new ArgumentNullException("manager");
      if (actionGroup == null) throw new ArgumentNullException("actionGroup");
      if (FGetDataRules == null) throw new ArgumentNullException("FGetDataRules");
      if (themeManager == null) throw new ArgumentNullException("themeManager");
      myManager = manager;
      myActionGroup = actionGroup;
      myFGetDataRules = FGetDataRules;
      // Unsubscribed again in Dispose.
      myActionGroup.ContentsChanged += OnActionGroupChanged;
      myThemeManager = themeManager;
      myColorTable = new ThemedColorTable(myThemeManager.GetCurrentColorTheme());
      // Derived from the eternal lifetime, so the subscriptions below last until Dispose
      // terminates this definition.
      myLifetimeDefinition = Lifetimes.Define(EternalLifetime.Instance);
      myThemeManager.ColorThemeChanged.Advise(myLifetimeDefinition.Lifetime, UpdateRenderer);

      // Applied now and whenever the dialog font changes; OnFontChanged then passes the font on to
      // the items.
      fontsManager.DialogFont.ForEachValue_NotNull(myLifetimeDefinition.Lifetime, (lifetime, font) => Font = font.SystemDrawingFont);
      // The bar must be built on the UI dispatcher thread.
      PlatformObsoleteStatics.Instance.GetComponent<IThreading>().Dispatcher.AssertAccess();
      InitializeCustomComponent();
    }

    private void InitializeCustomComponent()
    {
      // Layout is suspended while properties are set and items are added, then performed once at
      // ResumeLayout.
      SuspendLayout();
      // Runs before Build so that Renderer is already set when CreateItem copies it into
      // drop-downs.
      UpdateRenderer();
      ClickThrough = true;
      Padding=new Padding(1,2,1,2);
      CanOverflow = true;
      GripStyle = ToolStripGripStyle.Hidden;
      LayoutStyle = ToolStripLayoutStyle.Flow;
      Size = new Size(256, 24);
      Dock = DockStyle.Fill;
      AutoSize = true;
      Build();
      ResumeLayout(true);
    }

    /// <summary>
    /// Hides ToolStrip.ForeColor. With a custom table it returns the assigned color; otherwise it
    /// returns the theme's toolbar foreground. Code in this class reads this property, not the base
    /// one.
    /// </summary>
    public new Color ForeColor { get { return usedCustomColorTable ? base.ForeColor : myThemeManager.GetCurrentColorTheme().GetGDIColor(ThemeColor.ToolbarForeground); } set { base.ForeColor = value; } }

    protected override void OnFontChanged(EventArgs e)
    {
      base.OnFontChanged(e);

      // Each item holds its own Font, so each one is set to the bar's new font.
      foreach (object item in Items)
      {
        ToolStripItem tsItem = item as ToolStripItem;
        if (tsItem != null)
          tsItem.Font = Font;
      }
    }


    private void UpdateRenderer()
    {
      // A custom color table survives theme changes; only the default themed table is rebuilt.
      if (!usedCustomColorTable)
        myColorTable = new ThemedColorTable(myThemeManager.GetCurrentColorTheme());
      foreach (object item in Items)
      {
        ToolStripItem tsItem = item as ToolStripItem;
        if (tsItem != null)
          tsItem.ForeColor = ForeColor;

        IThemedStripItem themedStripItem = item as IThemedStripItem;
        if (themedStripItem != null && !usedCustomColorTable)
          themedStripItem.ColorTheme = myThemeManager.GetCurrentColorTheme();
      }
      {
        // A fresh renderer over the current table. Invalidate(true) then repaints the bar together
        // with its child controls.
        ToolStripProfessionalRenderer newRenderer = new ToolStripProfessionalRendererEx(myColorTable) {RoundedEdges = false};
        
        Renderer = newRenderer;
        Invalidate(true);
      }
    }

    private void OnUserPreferencesChanged(object sender, Microsoft.Win32.UserPreferenceChangedEventArgs e) { UpdateRenderer(); }

    protected override void Dispose(bool disposing)
    {
      base.Dispose(disposing);
      if (disposing)
      {
        // myActionGroup also serves as the disposed flag. It is cleared below, so a second
        // disposing call skips this block.
        if (myActionGroup != null)
        {
          Microsoft.Win32.SystemEvents.UserPreferenceChanged -= OnUserPreferencesChanged;
          myActionGroup.ContentsChanged -= OnActionGroupChanged;
          if (myOverflowActionGroup != null)
            myOverflowActionGroup.ContentsChanged -= OnOverFlowActionGroupChanged;
          myActionGroup = null;
          // Removes the bar from the manager's lists, so queued and recurring updates stop
          // reaching it.
          myManager.DestroyActionBar(this);
        }
        if (myLifetimeDefinition!=null)
          myLifetimeDefinition.Terminate();
      }
    }

    /// <summary>
    /// Inserting at myItems.Count - 1 places the item after the earlier main items and before any
    /// overflow items, which are appended at the end. A null item from a failed creation is
    /// ignored.
    /// </summary>
    private void AddItem(IActionBarItem item)
    {
      if (item == null)
        return;
      myItems.Add(item);
      ToolStripItem tsItem = (ToolStripItem)item;
      tsItem.Overflow = ToolStripItemOverflow.Never;
      Items.Insert(myItems.Count - 1, tsItem);
    }

    /// <summary>
    /// Overflow items go to the end of Items and always appear in the overflow menu.
    /// </summary>
    private void AddOverflowItem(IActionBarItem item)
    {
      if (item == null)
        return;
      myOverflowItems.Add(item);
      ToolStripItem tsItem = (ToolStripItem)item;
      tsItem.Overflow = ToolStripItemOverflow.Always;
      Items.Add(tsItem);
    }

    private void RemoveItem(IActionBarItem item)
    {
      if (item == null)
        return;
      myItems.Remove(item);
      ToolStripItem tsItem = (ToolStripItem)item;
      Items.Remove(tsItem);
    }

    private void RemoveOverflowItem(IActionBarItem item)
    {
      if (item == null)
        return;
      myOverflowItems.Remove(item);
      ToolStripItem tsItem = (ToolStripItem)item;
      Items.Remove(tsItem);
    }

    /// <summary>
    /// index is the action's position in the group. It doubles as the position in Items because
    /// main items come first.
    /// </summary>
    private void InsertItem(int index, IActionBarItem item)
    {
      if (item == null)
        return;
      myItems.Insert(index, item);
      ToolStripItem tsItem = (ToolStripItem)item;
      tsItem.Overflow = ToolStripItemOverflow.Never;
      Items.Insert(index, tsItem);
    }

    private void InsertOverflowItem(int index, IActionBarItem item)
    {
      if (item == null)
        return;
      myOverflowItems.Insert(index, item);
      ToolStripItem tsItem = (ToolStripItem)item;
      tsItem.Overflow = ToolStripItemOverflow.Always;
      // Offset by myItems.Count because overflow items follow all main items. With 5 main items,
      // overflow index 0 lands at Items index 5.
      Items.Insert(index + myItems.Count, tsItem);
    }

    private void Build()
    {
      foreach (IActionBase action in myActionGroup.Actions)
        AddItem(CreateItem(action));
    }

    private void BuildOverflow()
    {
      foreach (IActionBase action in myOverflowActionGroup.Actions)
        AddOverflowItem(CreateItem(action));
    }

    /// <summary>
    /// Removals are applied first. Each added action is then inserted at the index the group now
    /// reports for it. Find returns null for an action that never got an item, and RemoveItem
    /// ignores that null.
    /// </summary>
    private void OnActionGroupChanged(IActionGroup group, IActionBase[] oldContents, IActionBase[] addedActions, IActionBase[] removedActions)
    {
      List<IActionBarItem> removedList = new List<IActionBarItem>(removedActions.Length);
      foreach (IActionBase action in removedActions)
        removedList.Add(myItems.Find((obj) => obj.Action == action));
      foreach (IActionBarItem item in removedList)
        RemoveItem(item);
      foreach (IActionBase action in addedActions)
        InsertItem(group.GetActionIndex(action), CreateItem(action));
    }

    /// <summary>
    /// Same steps as OnActionGroupChanged, applied to the overflow items and their range of Items.
    /// </summary>
    private void OnOverFlowActionGroupChanged(IActionGroup group, IActionBase[] oldContents, IActionBase[] addedActions, IActionBase[] removedActions)
    {
      List<IActionBarItem> removedList = new List<IActionBarItem>(removedActions.Length);
      foreach (IActionBase action in removedActions)
        removedList.Add(myOverflowItems.Find((obj) => obj.Action == action));
      foreach (IActionBarItem item in removedList)
        RemoveOverflowItem(item);
      foreach (IActionBase action in addedActions)
        InsertOverflowItem(group.GetActionIndex(action), CreateItem(action));
    }

    #region IActionBar 
    public IActionGroup ActionGroup { get { return myActionGroup; } }

    public IActionGroup OverflowActionGroup
    {
      get { return myOverflowActionGroup; }
      set
      {
        // Detaches the old group and removes its items from the front until none remain.
        if (myOverflowActionGroup != null)
        {
          myOverflowActionGroup.ContentsChanged -= OnOverFlowActionGroupChanged;
          while (myOverflowItems.Count > 0)
            RemoveOverflowItem(myOverflowItems[0]);
        }
        myOverflowActionGroup = value;
        if (myOverflowActionGroup != null)
        {
          myOverflowActionGroup.ContentsChanged += OnOverFlowActionGroupChanged;
          // Builds items for the new group. Setting null leaves the bar without overflow items.
          BuildOverflow();
        }
      }
    }

    /// <summary>
    /// The context is bound to the given lifetime and built from the rules myFGetDataRules returns
    /// at this moment.
    /// </summary>
    IDataContext IActionBar.CreateDataContext(Lifetime lifetime) { return (myManager.ActionManager.DataContexts.CreateOnSelection(lifetime, myFGetDataRules())); }

    bool IActionBar.Visible { get { return Visible; } }

    #endregion IActionBar 

    #region IActionItemParent 
    public EitherControl Control { get { return new EitherControl(this); } }
    /// <summary>
    /// False makes the factories build buttons, drop-downs and split buttons rather than menu
    /// items.
    /// </summary>
    public bool PreferMenuItems {  get { return false; } }
    public bool ShowDisabledItems { get { return true; } }
    /// <summary>
    /// Main items are updated under a read lock taken through TryExecuteWithReadLock; overflow
    /// items are updated directly. Each item's exception is logged, so one failure does not stop
    /// the rest. Separators are then tidied across all of Items, custom controls included.
    /// </summary>
    public void Update(IDataContext context)
    {
      foreach (IActionBarItem item in myItems)
      {
        // Copies the loop variable for use in the lambda.
        IActionBarItem currentItem = item;
        PlatformObsoleteStatics.Instance.GetComponent<IShellLocks>().TryExecuteWithReadLock(
          () =>
          {
            try
            {
              currentItem.Update(context);
            }
            catch (Exception e)
            {
              Logger.LogException(e);
            }
          });
      }
      foreach (IActionBarItem item in myOverflowItems)
      {
        try
        {
          item.Update(context);
        }
        catch (Exception e)
        {
          Logger.LogException(e);
        }
      }
      ActionBarManager.HideExcessSeparators(Items);
    }

    /// <summary>
    /// The ID is looked up in the action group, so the index counts actions, not strip items.
    /// </summary>
    public int GetActionIndex(string actionID) { return myActionGroup.GetActionIndex(actionID); }

    /// <summary>
    /// This method and the other Insert methods below add straight to Items, not to myItems, so
    /// Update and the group handlers do not touch these controls. An index at or past the end
    /// appends the control.
    /// </summary>
    public ICustomStripComboBox InsertComboBox(int index)
    {
      ThemedStripComboBox cmb = new ThemedStripComboBox(myThemeManager.GetCurrentColorTheme());
      if (index >= Items.Count)
        Items.Add((ToolStripItem)cmb);
      else
        Items.Insert(index, (ToolStripItem)(cmb));

      return (ICustomStripComboBox)cmb;
    }

    public ICustomStripLabel InsertLabel(int index, string title, Image image)
    {
      ICustomStripLabel cmb = new CustomStripLabel(title, image) {DisplayStyle = ToolStripItemDisplayStyle.ImageAndText};
      if (index >= Items.Count)
        Items.Add((ToolStripItem)cmb);
      else
        Items.Insert(index, (ToolStripItem)(cmb));

      return (ICustomStripLabel)cmb;
    }

    public ICustomStripSeparator InsertSplitter(int index)
    {
      ICustomStripSeparator separator = new CustomStripSeparator();
      if (index >= Items.Count)
        Items.Add((ToolStripItem)separator);
      else
        Items.Insert(index, (ToolStripItem)(separator));

      return (ICustomStripSeparator)separator;
    }

    public ICustomStripProgressBar InsertProgressBar(int index)
    {
      ICustomStripProgressBar progressBar = new CustomStripProgressBar();
      if (index >= Items.Count)
        Items.Add((ToolStripItem)progressBar);
      else
        Items.Insert(index, (ToolStripItem)(progressBar));

      return progressBar;
    }
    
    public void RemoveCustomControl(ICustomStripItem customStripItem)
    {
      Items.Remove((ToolStripItem)customStripItem);
    }
    #endregion

    #region ActionFactory

    /// <summary>
    /// This bar serves as both the IActionBar and the item parent. Font, renderer, image scaling
    /// and fore color are copied to drop-down items so that their drop-down lists match the bar.
    /// </summary>
    private IActionBarItem CreateItem(IActionBase action)
    {
      IActionBarItem item = myManager.CreateItem(this, this, action);
      if (item == null)
        return null;
      ToolStripItem toolStrip = (ToolStripItem)item;
      toolStrip.Font = Font;
      ToolStripDropDownItem tsDdItem = item as ToolStripDropDownItem;
      if (tsDdItem != null)
      {
        tsDdItem.DropDown.Renderer = Renderer;
        tsDdItem.DropDown.Font = Font;
        tsDdItem.DropDown.ImageScalingSize = ImageScalingSize;
        tsDdItem.ForeColor = tsDdItem.DropDown.ForeColor = ForeColor;
      }
      var tsComboBoxItem = item as CustomStripComboBox;
      if (tsComboBoxItem != null)
        tsComboBoxItem.ComboBox.Font = Font;

      return item;
    }

    /// <summary>
    /// Each combo box gets the DropDownClosed handler, which OnItemRemoved detaches again. The
    /// myThemeManager check skips the themed color while that field is unset.
    /// </summary>
    protected override void OnItemAdded(ToolStripItemEventArgs e)
    {
      base.OnItemAdded(e);
      ToolStripComboBox item = e.Item as ToolStripComboBox;
      if (item != null)
        item.DropDownClosed += DropDownClosed;
      if (myThemeManager != null)
        e.Item.ForeColor = ForeColor;
    }

    protected override void OnItemRemoved(ToolStripItemEventArgs e)
    {
      base.OnItemRemoved(e);
      ToolStripComboBox item = e.Item as ToolStripComboBox;
      if (item != null)
        item.DropDownClosed -= DropDownClosed;
    }

    /// <summary>
    /// Fixes Issue [TW-6452] - Alt key stops working after opening a combo and selecting an item
    /// </summary>
    private void DropDownClosed(object sender, EventArgs e)
    {
      // RestoreFocusInternal is not public, so it is looked up by reflection on the runtime type
      // and invoked with no arguments.
      System.Reflection.MethodInfo mi = GetType().GetMethod("RestoreFocusInternal", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
      mi.Invoke(this, EmptyArray<object>.Instance);
    }


    /// <summary>
    /// Switches the bar to a caller-supplied table for good. usedCustomColorTable is never cleared,
    /// so later theme changes keep this table.
    /// </summary>
    public void SetCustomColorTable([NotNull] ProfessionalColorTable vsFlatColorTable)
    {
      if (vsFlatColorTable == null)
        throw new ArgumentNullException("vsFlatColorTable");
      usedCustomColorTable = true;
      myColorTable = vsFlatColorTable;
      UpdateRenderer();
    }

    #endregion
  }

  #endregion
}
