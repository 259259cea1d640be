/*
 * A drop-down button that stands for a nested action group. It is an item of an outer action bar
 * and, at the same time, the parent of the items created for the group's actions. The constructor
 * builds the children and subscribes to ContentsChanged. Update sets the button's own state from
 * the group's presentation and then updates every child with the same data context. Children are
 * created with the outer bar, so they use that bar's data context and display flags; Dispose only
 * detaches from the group.
 */
namespace JetBrains.ActionManagement
{
  using System;
  using System.Collections.Generic;
  using System.Windows.Forms;
  using JetBrains.Annotations;
  using JetBrains.Application.DataContext;
  using JetBrains.UI.ActionSystem.ActionBar;
  using JetBrains.Util;

  internal class ActionStripDropDownButton : ToolStripDropDownButton, IActionBarItem, IActionItemParent
  {
    [NotNull]
    private readonly IActionBar myActionBar;
    /// <summary>
    /// Null after Dispose; Update then throws ObjectDisposedException.
    /// </summary>
    private IActionGroup myActionGroup;
    [NotNull]
    private readonly List<IActionBarItem> myItems = new List<IActionBarItem>();
    [NotNull]
    private readonly ActionBarManager myManager;

    public ActionStripDropDownButton(ActionBarManager manager, IActionBar actionBar, IActionGroup group)
    {
      if (group == null)
        throw new ArgumentNullException("group");

      myActionBar = actionBar;
      myActionGroup = group;
      myActionGroup.ContentsChanged += OnActionGroupChanged;
      myManager = manager;
      Anchor = AnchorStyles.Top | AnchorStyles.Bottom;
      Margin = new Padding(1, 1, 3, 1);
      Build();
      // With a null context Enabled is false, so the button starts out available only when the
      // presentation is visible and the bar shows disabled items.
      Update(null);
    }

    #region Overrides

    protected override void OnDropDownShow(EventArgs e)
    {
      base.OnDropDownShow(e);
      // Font and color are copied each time the drop-down opens, and only where they differ, so
      // children follow changes made to the button after they were created.
      foreach (ToolStripItem item in DropDownItems)
      {
        if (!item.ForeColor.Equals(ForeColor))
          item.ForeColor = ForeColor;

        if (!item.Font.Equals(Font))
          item.Font = Font;
      }
    }

    protected override void Dispose(bool disposing)
    {
      base.Dispose(disposing);
      if (disposing && myActionGroup != null)
      {
        myActionGroup.ContentsChanged -= OnActionGroupChanged;
        myActionGroup = null;
      }
    }

    #endregion

    #region IActionBarItem

    /// <summary>
    /// The group itself is the action this item represents.
    /// </summary>
    public IActionBase Action { get { return myActionGroup; } }

    private ActionBarItemDisplayStyle? myPreferredDisplayStyle;
    public ActionBarItemDisplayStyle? PreferredDisplayStyle
    {
      get { return myPreferredDisplayStyle; }
      set { myPreferredDisplayStyle = value; }
    }

    public bool PreferMenuItems { get { return true; } }
    public bool ShowDisabledItems { get { return true; } }

    public void Update(IDataContext context)
    {
      if (myActionGroup == null)
        throw new ObjectDisposedException(GetType().FullName);
      // A missing context disables the button without asking the action manager.
      Enabled = context != null && myManager.ActionManager.UpdateAction(myActionGroup, context);

      var presentation = myActionGroup.Presentation;
      // Example: a visible but disabled group stays available on a bar whose ShowDisabledItems is
      // true and is hidden on any other bar.
      Available = presentation.Visible && (Enabled || myActionBar.ShowDisabledItems);

      var iconId = presentation.GetImage();
      Image = iconId != null
                ? myManager.ThemedIconManager.Icons[iconId].CurrentGdipBitmap96
                : null;
      Text = presentation.Text;
      ToolTipText = presentation.Description;

      // Computed after Image is set, since the image is one of its inputs.
      DisplayStyle = ActionStripUtil.GetToolStripItemDisplayStyle(
        Image, IsOnDropDown, myPreferredDisplayStyle, myActionGroup.Presentation);

      ImageTransparentColor = System.Drawing.Color.Magenta;

      // Each child is updated in its own try block, so a failure is logged and the rest continue;
      // separators are handled once the children's visibility is settled.
      foreach (var item in myItems)
        try
        {
          item.Update(context);
        }
        catch (Exception e)
        {
          Logger.LogException(e);
        }
      ActionBarManager.HideExcessSeparators(DropDownItems);
    }
    #endregion


    private void OnActionGroupChanged(IActionGroup group, IActionBase[] oldContents, IActionBase[] addedActions,
      IActionBase[] removedActions)
    {
      // Lookups finish before any removal; an action without an item adds null, which RemoveItem
      // skips.
      List<IActionBarItem> actions = new List<IActionBarItem>(removedActions.Length);
      foreach (IActionBase action in removedActions)
        actions.Add(myItems.Find(obj => obj.Action == action));

      foreach (var action in actions)
        RemoveItem(action);

      // New items go to their action's index in the updated group.
      foreach (var action in addedActions)
        InsertItem(group.GetActionIndex(action), CreateItem(action));
    }

    private void AddItem(IActionBarItem item)
    {
      if (item == null)
        return;

      myItems.Add(item);
      DropDownItems.Add(item as ToolStripItem);
    }

    private void RemoveItem(IActionBarItem item)
    {
      if (item == null)
        return;

      myItems.Remove(item);
      DropDownItems.Remove(item as ToolStripItem);
    }

    private void InsertItem(int index, IActionBarItem item)
    {
      if (item == null)
        return;

      myItems.Insert(index, item);
      DropDownItems.Insert(index, item as ToolStripItem);
    }

    private void Build()
    {
      foreach (var action in myActionGroup.Actions)
        AddItem(CreateItem(action));
    }

    private IActionBarItem CreateItem(IActionBase action)
    {
      // The outer bar, not this button, is passed as the bar, while this button is the parent that
      // receives the item. Submenus copy this drop-down's renderer, font, color and image scaling.
      var item = myManager.CreateItem(myActionBar, this, action);
      var dropDownItem = item as ToolStripDropDownItem;
      if (dropDownItem != null)
      {
        dropDownItem.DropDown.Renderer = DropDown.Renderer;
        dropDownItem.DropDown.Font = DropDown.Font;
        dropDownItem.DropDown.ForeColor = DropDown.ForeColor;
        dropDownItem.DropDown.ImageScalingSize = DropDown.ImageScalingSize;
      }
      return item;
    }
  }
}
