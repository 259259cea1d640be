/*
 * Shows an action that has its own child group as a split button. The button part runs the action,
 * and the drop-down lists one item per child action; these items are kept in step with the group's
 * ContentsChanged event. Update works as in the menu item, but the tooltip adds the shortcut, and
 * ActionStripUtil picks the display style from the image, the placement and the preferred style.
 * ToolStripSplitButton has no check state, so the class adds Checked, CheckState and their events,
 * stores handlers in the component's Events list, and writes check changes back to a
 * CheckedActionPresentation.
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

namespace JetBrains.UI.ActionSystem.ActionBar
{
  internal class ActionStripSplitButton : ToolStripSplitButton, IActionBarItem, IActionItemParent
  {
    /// <summary>
    /// Static keys used to store the two check events in the component's Events handler list.
    /// </summary>
    private static readonly object EventCheckedChanged = new object();
    private static readonly object EventCheckStateChanged = new object();

    private readonly List<IActionBarItem> myItems = new List<IActionBarItem>();
    private bool myCheckOnClick;
    private CheckState myCheckState = CheckState.Unchecked;
    private readonly ActionBarManager myManager;
    private readonly IActionBar myActionBar;
    private IActionWithGroup myActionWithGroup;
    private readonly string myShortcutsString;
    private ActionBarItemDisplayStyle? myPreferredDisplayStyle;

    public ActionStripSplitButton(ActionBarManager manager, IActionBar actionBar, [NotNull] IActionWithGroup action)
    {
      if (action == null)
        throw new ArgumentNullException("action");

      myActionBar = actionBar;
      myActionWithGroup = action;
      // Subscribed without a test because the action is always a group here; Dispose unsubscribes.
      myActionWithGroup.ContentsChanged += OnActionGroupChanged;

      myManager = manager;
      myShortcutsString = ShortcutManagerEx.GetShortcutString(manager.ShortcutManager, action);

      Anchor = AnchorStyles.Top | AnchorStyles.Bottom;
      Margin = new Padding(1, 1, 3, 1);

      Build();
      Update(null);
    }

    /// <summary>
    /// Each time the drop-down opens, child items take on the button's current fore colour and
    /// font. The Equals tests skip assignments that would change nothing.
    /// </summary>
    protected override void OnDropDownShow(EventArgs e)
    {
      base.OnDropDownShow(e);

      foreach (ToolStripItem item in DropDownItems)
      {
        if (!Equals(item.ForeColor, ForeColor))
          item.ForeColor = ForeColor;

        if (!Equals(item.Font, Font))
          item.Font = Font;
      }
    }

    #region IActionBarItem Members
    public IActionBase Action
    {
      get { return myActionWithGroup; }
    }

    public ActionBarItemDisplayStyle? PreferredDisplayStyle
    {
      get { return myPreferredDisplayStyle; }
      set { myPreferredDisplayStyle = value; }
    }

    public void Update(IDataContext context)
    {
      // Without a context the button is disabled and UpdateAction is not called.
      Enabled = context != null && myManager.ActionManager.UpdateAction(myActionWithGroup, context);

      var presentation = myActionWithGroup.Presentation;
      Available = presentation.Visible && (Enabled || myActionBar.ShowDisabledItems);
      var iconId = presentation.GetImage();
      Image = iconId != null ? myManager.ThemedIconManager.Icons[iconId].CurrentGdipBitmap96 : null;

      Text = presentation.Text;
      // The description falls back to the text. Example: description null, text "Run", shortcut
      // string "F5" gives the tooltip "Run (F5)".
      ToolTipText = AppendShortcut(presentation.Description ?? presentation.Text);
      // The button's image must be set before this call, because a null image selects text-only
      // display.
      DisplayStyle = ActionStripUtil.GetToolStripItemDisplayStyle(
        Image, IsOnDropDown, myPreferredDisplayStyle, myActionWithGroup.Presentation);
      ImageTransparentColor = Color.Magenta;

      var checkedActionPresentation = myActionWithGroup.Presentation as CheckedActionPresentation;
      if (checkedActionPresentation != null)
      {
        CheckOnClick = true;
        Checked = checkedActionPresentation.Checked;
      }

      foreach (IActionBarItem item in myItems)
        try
        {
          item.Update(context);
        }
        catch (Exception exception)
        {
          Logger.LogException(exception);
        }

      ActionBarManager.HideExcessSeparators(DropDownItems);
    }

    private string AppendShortcut(string description)
    {
      // A null or empty shortcut string returns the description unchanged, which may itself be
      // null.
      return !string.IsNullOrEmpty(myShortcutsString) ? description + " (" + myShortcutsString + ")" : description;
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

      if (disposing && myActionWithGroup != null)
      {
        myActionWithGroup.ContentsChanged -= OnActionGroupChanged;
        myActionWithGroup = null;
      }
    }

    #region Overrides
    protected override void OnButtonClick(EventArgs e)
    {
      // Calls the inherited OnClick directly, so this class's OnClick override, which does the
      // check toggling, is not run on this path.
      base.OnClick(e);

      IThreadingEx.ExecuteOrQueue(myManager.Threading, "ActionStripSplitButton.OnClick", () =>
        Lifetimes.Using(lifetime =>
        {
          IDataContext context = myActionBar.CreateDataContext(lifetime);
          myManager.ActionManager.ExecuteActionIfAvailable(myActionWithGroup, context);
        }));

      // Runs the mouse-leave handling immediately after the click, whether or not the queued
      // action has run yet.
      OnMouseLeave(EventArgs.Empty);
    }

    #endregion

    /// <summary>
    /// Removed items are looked up by their action; Find gives null for unknown actions, and
    /// RemoveItem skips null. New items go in at the index the group reports, so the drop-down
    /// follows the group's order.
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

    #region Utilities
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

    /// <summary>
    /// No null test as in the menu item, because this action is always a group.
    /// </summary>
    private void Build()
    {
      foreach (IActionBase action in myActionWithGroup.Actions)
        AddItem(CreateItem(action));
    }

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

    #region Checked CheckBox functionality

    /// <summary>
    /// Checked is true for both Checked and Indeterminate. Setting true while the state is
    /// Indeterminate changes nothing, because Checked already reads true.
    /// </summary>
    public bool Checked
    {
      get { return myCheckState != CheckState.Unchecked; }
      set
      {
        if (value != Checked)
        {
          CheckState = (value ? CheckState.Checked : CheckState.Unchecked);

          // Invalidates and forces a re-paint if necessary
          if (Parent != null)
          {
            // Invalidate marks the button's area, and Update repaints it at once rather than
            // waiting for the next paint.
            Parent.Invalidate(Bounds);
            Parent.Update();
          }
        }
      }
    }

    public bool CheckOnClick
    {
      get { return myCheckOnClick; }
      set { myCheckOnClick = value; }
    }

    /// <summary>
    /// Both events fire only on a real change, CheckedChanged first. Going from Indeterminate to
    /// Checked still raises CheckedChanged, even though Checked stays true.
    /// </summary>
    public CheckState CheckState
    {
      get
      {
        return myCheckState;
      }
      set
      {
        if (value != myCheckState)
        {
          myCheckState = value;
          Invalidate();
          OnCheckedChanged(EventArgs.Empty);
          OnCheckStateChanged(EventArgs.Empty);
        }
      }
    }

    public event EventHandler CheckedChanged
    {
      add { Events.AddHandler(EventCheckedChanged, value); }
      remove { Events.RemoveHandler(EventCheckedChanged, value); }
    }

    public event EventHandler CheckStateChanged
    {
      add { Events.AddHandler(EventCheckStateChanged, value); }
      remove { Events.RemoveHandler(EventCheckStateChanged, value); }
    }

    protected override void OnClick(EventArgs e)
    {
      // The toggle happens before the base click, so click handlers see the new state.
      if (myCheckOnClick)
        Checked = !Checked;
      base.OnClick(e);
    }

    /// <summary>
    /// Writing Checked back to the presentation lets the action see the toggle. When Update sets
    /// Checked from the same value again, the CheckState setter sees no change and raises nothing.
    /// </summary>
    protected virtual void OnCheckedChanged(EventArgs e)
    {
      EventHandler handler = (EventHandler)Events[EventCheckedChanged];
      if (handler != null)
        handler(this, e);
      var checkedActionPresentation = myActionWithGroup.Presentation as CheckedActionPresentation;
      if (checkedActionPresentation != null)
        checkedActionPresentation.Checked = Checked;
    }

    protected virtual void OnCheckStateChanged(EventArgs e)
    {
      EventHandler handler = (EventHandler)Events[EventCheckStateChanged];
      if (handler != null)
        handler(this, e);
    }
    #endregion
  }

  /// <summary>
  /// Some utility methods to work with <see cref="ToolStrip"/>s.
  /// </summary>
  public static class ActionStripUtil
  {
    /// <summary>
    /// The checks run in order. No image gives Text. An item on a drop-down gives ImageAndText.
    /// With no preference, the presentation's ShowTextAlways flag picks ImageAndText, otherwise
    /// Image. Example: an image is set, the item is on a toolbar, there is no preference and the
    /// flag is set, which gives ImageAndText.
    /// </summary>
    public static ToolStripItemDisplayStyle GetToolStripItemDisplayStyle(
      [CanBeNull] Image itemImage, bool isOnDropDown,
      ActionBarItemDisplayStyle? preferredDisplayStyle, ActionPresentation presentation)
    {
      if (itemImage == null)
        return ToolStripItemDisplayStyle.Text;
      if (isOnDropDown)
        return ToolStripItemDisplayStyle.ImageAndText;
      if (preferredDisplayStyle == null)
        return (presentation.DisplayStyle & ActionPresentation.DisplayStyles.ShowTextAlways) != 0
          ? ToolStripItemDisplayStyle.ImageAndText
          : ToolStripItemDisplayStyle.Image;

      switch (preferredDisplayStyle.GetValueOrDefault())
      {
        case ActionBarItemDisplayStyle.Image:
          return ToolStripItemDisplayStyle.Image;
        case ActionBarItemDisplayStyle.ImageAndText:
          return ToolStripItemDisplayStyle.ImageAndText;
        case ActionBarItemDisplayStyle.Text:
          return ToolStripItemDisplayStyle.Text;
      }
      // Any ActionBarItemDisplayStyle value not matched above falls back to Image.
      return ToolStripItemDisplayStyle.Image;
    }
  }
}
