/*
 * Wraps an action as a Windows Forms menu item whose drop-down mirrors the child actions of a
 * group action, plus a separator item that never changes. The constructor subscribes to the
 * group's ContentsChanged, builds one child item per action through the manager, then runs Update
 * with no context, which leaves the item disabled. Update copies enabled and visible state, icon,
 * text and check mark from the action's presentation, updates each child, and then hides
 * separators in the drop-down. Clicks go through the manager's threading helper and run the action
 * against a data context that lives only for that call. Dispose unsubscribes from the group.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using JetBrains.ActionManagement;
using JetBrains.Application.DataContext;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.UI.ActionSystem.ActionManager;
using JetBrains.Annotations;
using JetBrains.UI.Icons;
using JetBrains.Util;

namespace JetBrains.ActionManagement
{
  internal class ActionStripMenuItem : ToolStripMenuItem, IActionBarItem, IActionItemParent
  {
    private readonly IActionBar myActionBar;
    private readonly IUpdatableAction myAction;
    private readonly ActionBarManager myManager;
    private IActionGroup myActionGroup;
    private readonly List<IActionBarItem> myItems = new List<IActionBarItem>();
    private readonly string myShortcutsString;

    public ActionStripMenuItem(ActionBarManager manager, IActionBar actionBar, [NotNull] IUpdatableAction action)
    {
      if (action == null) throw new ArgumentNullException("action");

      myActionBar = actionBar;
      myAction = action;
      // Null when the action is not a group; then Build adds nothing and no group changes are
      // heard.
      myActionGroup = action as IActionGroup;
      if (myActionGroup != null)
        myActionGroup.ContentsChanged += OnActionGroupChanged;

      myShortcutsString = ShortcutManagerEx.GetShortcutString(manager.ShortcutManager, action);
      myManager = manager;

      // Build runs before Update so that the first Update also reaches the child items.
      Build();
      // With a null context Enabled becomes false, so whether the item shows at first depends only
      // on the bar's ShowDisabledItems.
      Update(null);
    }

    #region IActionBarItem Members
    public IActionBase Action
    {
      get { return myAction; }
    }

    public ActionBarItemDisplayStyle? PreferredDisplayStyle
    {
      get { return ActionBarItemDisplayStyle.ImageAndText; }
      set { } // ignore presentation settings of the menu items
    }

    public void Update(IDataContext context)
    {
      // The && short-circuits, so UpdateAction is never called without a context.
      Enabled = context != null && myManager.ActionManager.UpdateAction(myAction, context);
      var presentation = myAction.Presentation;
      // Example: the presentation is visible, the action is disabled and the bar has
      // ShowDisabledItems false, so Available is false and the item is hidden; with true it shows
      // greyed out.
      Available = presentation.Visible && (Enabled || myActionBar.ShowDisabledItems);

      var iconId = presentation.GetImage();
      Image = iconId != null ? myManager.ThemedIconManager.Icons[iconId].CurrentGdipBitmap96 : null;

      Text = presentation.Text;
      ToolTipText = presentation.Description;
      DisplayStyle = ToolStripItemDisplayStyle.ImageAndText;
      ImageTransparentColor = Color.Magenta;

      ShortcutKeyDisplayString = myShortcutsString;

      // CheckOnClick lets the menu item toggle Checked itself when clicked, and OnCheckedChanged
      // then writes the new value back to the presentation.
      var checkedActionPresentation = myAction.Presentation as CheckedActionPresentation;
      if (checkedActionPresentation != null)
      {
        CheckOnClick = true;
        Checked = checkedActionPresentation.Checked;
      }

      // A child that throws is logged and skipped, so the remaining children still update.
      foreach (IActionBarItem item in myItems)
        try
        {
          item.Update(context);
        }
        catch (Exception exception)
        {
          Logger.LogException(exception);
        }

      // Runs after the children have set their own Available values, which the separator hiding
      // depends on.
      ActionBarManager.HideExcessSeparators(DropDownItems);
    }
    #endregion

    #region IActionItemParent Members
    public bool PreferMenuItems
    {
      get { return true; }
    }

    public bool ShowDisabledItems
    {
      get { return true; }
    }
    #endregion

    protected override void Dispose(bool disposing)
    {
      base.Dispose(disposing);

      // Setting the field to null after unsubscribing makes a second Dispose skip this block.
      if (disposing && myActionGroup != null)
      {
        myActionGroup.ContentsChanged -= OnActionGroupChanged;
        myActionGroup = null;
      }
    }

    /// <summary>
    /// Find returns null for a removed action that has no item, and RemoveItem ignores null. Added
    /// items are inserted at the group's index for the action, which keeps myItems and
    /// DropDownItems in the group's order.
    /// </summary>
    private void OnActionGroupChanged(IActionGroup group, IActionBase[] oldContents, IActionBase[] addedActions, IActionBase[] removedActions)
    {
      List<IActionBarItem> removedItems = new List<IActionBarItem>(removedActions.Length);
      foreach (IActionBase action in removedActions)
        removedItems.Add(myItems.Find(obj => obj.Action == action));
      foreach (IActionBarItem removedItem in removedItems)
        RemoveItem(removedItem);

      foreach (IActionBase action in addedActions)
        InsertItem(group.GetActionIndex(action), CreateItem(action));
    }

    #region Overrides
    protected override void OnClick(EventArgs e)
    {
      base.OnClick(e);

      IThreadingEx.ExecuteOrQueue(myManager.Threading, "ActionStripMenuItem.OnClick", () =>
      {
        // Actions that are not executable, such as plain groups, do nothing when clicked.
        var executableAction = myAction as IExecutableAction;
        if (executableAction != null)
          Lifetimes.Using(lifetime =>
          {
            IDataContext context = myActionBar.CreateDataContext(lifetime);
            myManager.ActionManager.ExecuteActionIfAvailable(executableAction, context);
          });
      } );
    }

    protected override void OnCheckedChanged(EventArgs e)
    {
      base.OnCheckedChanged(e);

      var checkedActionPresentation = myAction.Presentation as CheckedActionPresentation;
      if (checkedActionPresentation != null)
        checkedActionPresentation.Checked = Checked;
    }
    #endregion

    #region Implementation details
    /// <summary>
    /// myItems and DropDownItems are changed together, so an item has the same index in both lists.
    /// </summary>
    private void AddItem(IActionBarItem item)
    {
      if (item == null)
        return;
      myItems.Add(item);
      ToolStripItem strip = (ToolStripItem)item;
      DropDownItems.Add(strip);
    }

    private void RemoveItem(IActionBarItem item)
    {
      if (item == null)
        return;
      myItems.Remove(item);
      ToolStripItem strip = item as ToolStripItem;
      DropDownItems.Remove(strip);
    }

    private void InsertItem(int index, IActionBarItem item)
    {
      if (item == null)
        return;
      myItems.Insert(index, item);
      ToolStripItem strip = (ToolStripItem)item;
      DropDownItems.Insert(index, strip);
    }

    private void Build()
    {
      if (myActionGroup != null)
        foreach (IActionBase action in myActionGroup.Actions)
          AddItem(CreateItem(action));
    }

    /// <summary>
    /// Nested drop-downs copy this drop-down's renderer, font and image scaling so they look the
    /// same as this menu.
    /// </summary>
    private IActionBarItem CreateItem(IActionBase action)
    {
      IActionBarItem item = myManager.CreateItem(myActionBar, this, action);
      var dropdownItem = item as ToolStripDropDownItem;
      if (dropdownItem != null)
      {
        dropdownItem.DropDown.Renderer = DropDown.Renderer;
        dropdownItem.DropDown.Font = DropDown.Font;
        dropdownItem.DropDown.ImageScalingSize = DropDown.ImageScalingSize;
      }
      return item;
    }
    #endregion
  }

  /// <summary>
  /// Represents an utility separator class for context strips
  /// </summary>
  internal class ActionStripSeparator : ToolStripSeparator, IActionBarItem
  {
    private readonly IActionBar myActionBar;
    private readonly Separator myAction;

    public ActionStripSeparator(IActionBarManager manager, IActionBar actionBar, [NotNull] Separator action)
    {
      if (action == null) throw new ArgumentNullException("action");

      myActionBar = actionBar;
      myAction = action;
    }

    #region IActionBarItem Members
    public IActionBase Action
    {
      get { return myAction; }
    }

    public ActionBarItemDisplayStyle? PreferredDisplayStyle
    {
      get { return ActionBarItemDisplayStyle.Image; }
      // Setter is empty, so any assigned style is discarded and the getter always returns Image.
      set { } // ignore presentation settings of the menu items
    }

    /// <summary>
    /// Empty: a separator has no state to refresh, and its visibility is handled by the parent's
    /// separator hiding.
    /// </summary>
    public void Update(IDataContext context)
    { }
    #endregion
  }
}
