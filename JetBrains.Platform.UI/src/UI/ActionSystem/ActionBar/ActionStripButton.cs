/*
 * A toolbar button bound to one updatable action. Update reads the action's presentation to set
 * the enabled state, availability, image, text, tooltip with shortcut, display style and, for
 * checkable actions, the checked state. A click executes the action through the action manager,
 * with a data context created by the owning bar. The checked state flows both ways: Update copies
 * it from the presentation, and OnCheckedChanged writes user toggles back.
 */
namespace JetBrains.UI.ActionSystem.ActionBar
{
  using System;
  using System.Windows.Forms;
  using JetBrains.ActionManagement;
  using JetBrains.Annotations;
  using JetBrains.Application.DataContext;
  using JetBrains.DataFlow;
  using JetBrains.Threading;

  public class ActionStripButton : ToolStripButton, IActionBarItem
  {
    #region Fields

    [NotNull]
    private readonly IActionBarManager myActionBarManager;
    [NotNull]
    private readonly IActionBar myActionBar;
    [NotNull]
    private readonly UpdatableAction myAction;

    #endregion

    #region .ctor

    public ActionStripButton([NotNull] IActionBarManager manager, [NotNull] IActionBar actionBar,
      UpdatableAction action)
    {
      if (manager == null)
        throw new ArgumentNullException("manager");
      if (actionBar == null)
        throw new ArgumentNullException("actionBar");
      if (action == null)
        throw new ArgumentNullException("action");

      myActionBarManager = manager;
      myActionBar = actionBar;
      myAction = action;
      ImageTransparentColor = System.Drawing.Color.Magenta;
      Anchor = AnchorStyles.Top | AnchorStyles.Bottom;
      // A null context leaves the button disabled until the bar calls Update with a real context.
      Update(null);
    }

    #endregion

    #region IActionBarItem

    public IActionBase Action { get { return myAction; } }

    private ActionBarItemDisplayStyle? myPreferredDisplayStyle;
    public ActionBarItemDisplayStyle? PreferredDisplayStyle
    {
      get { return myPreferredDisplayStyle; }
      set
      {
        myPreferredDisplayStyle = value;
        // The refresh goes through the manager's threading helper and passes no context, so after
        // the change the button shows as disabled until the next real update.
        myActionBarManager.Threading.ExecuteOrQueue("UpdateActionButton", () => Update(null));
      }
    }
    public void Update(IDataContext context)
    {
      Enabled = context != null && myActionBarManager.ActionManager.UpdateAction(myAction, context);

      var presentation = myAction.Presentation;
      Available = presentation.Visible && (Enabled || myActionBar.ShowDisabledItems);

      var iconId = presentation.GetImage();
      Image = iconId != null
                ? myActionBarManager.ThemedIconManager.Icons[iconId].CurrentGdipBitmap96
                : null;
      Text = presentation.Text;
      // The tooltip falls back from the description to the text with every '&' removed. Example:
      // text "&Save", no description and a shortcut string "Ctrl+S" give "Save (Ctrl+S)".
      var desc = string.Empty;
      if (!string.IsNullOrEmpty(presentation.Description))
        desc = presentation.Description;
      else if (presentation.Text != null)
        desc = presentation.Text.Replace(@"&", string.Empty);
      ToolTipText = AppendShortcut(desc);
      DisplayStyle = ActionStripUtil.GetToolStripItemDisplayStyle(
        Image, IsOnDropDown, myPreferredDisplayStyle, myAction.Presentation);

      var checkedActionPresentation = myAction.Presentation as CheckedActionPresentation;
      if (checkedActionPresentation != null)
      {
        // CheckOnClick lets a click toggle Checked, which OnCheckedChanged then mirrors into the
        // presentation.
        CheckOnClick = true;
        Checked = checkedActionPresentation.Checked;
      }
    }

    private string AppendShortcut(string description)
    {
      // The shortcut is appended in parentheses only when the shortcut string is not empty.
      var shortcutString = ShortcutsString;
      if (!string.IsNullOrEmpty(shortcutString))
        return description + " (" + shortcutString + ")";
      return description;
    }

    public string ShortcutsString
    {
      get
      {
        return JetBrains.UI.ActionSystem.ActionManager.ShortcutManagerEx
                            .GetShortcutString(myActionBarManager.ShortcutManager, myAction);
      }
    }
    #endregion

    #region Overrides

    protected override void OnClick(EventArgs e)
    {
      base.OnClick(e);
      // Execution is queued through the threading helper. The data context exists only inside the
      // Using call, and actions that are not executable are ignored.
      myActionBarManager.Threading.ExecuteOrQueue("ActionStripButton.OnClick", () =>
        {
          var executableAction = myAction as IExecutableAction;
          if (executableAction != null)
          {
            Lifetimes.Using(lifetime =>
              {
                var context = myActionBar.CreateDataContext(lifetime);
                myActionBarManager.ActionManager.ExecuteActionIfAvailable(executableAction, context);
              });
          }
        });
      OnMouseLeave(EventArgs.Empty);
    }

    protected override void OnCheckedChanged(EventArgs e)
    {
      base.OnCheckedChanged(e);
      var checkedActionPresentation = myAction.Presentation as CheckedActionPresentation;
      if (checkedActionPresentation != null)
      {
        // This also runs when Update sets Checked from the presentation; in that case it writes
        // back the same value.
        checkedActionPresentation.Checked = Checked;
      }
    }

    #endregion
  }
}
