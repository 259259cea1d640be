using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using JetBrains.ActionManagement.Impl;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.DataContext;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.UI.ActionSystem.ActionManager;
using JetBrains.Util;

namespace JetBrains.ActionManagement
{
  public static class ActionManagerUIEx
  {
    /// <summary>
    /// Describes how to invoke the given action: its key shortcut and/or its location in the main menu,
    /// or the action ID if neither can be determined.
    /// </summary>
    /// <returns>Description of how to invoke the action</returns>
    [NotNull]
    [Guard(Rgc.Guarded)]
    public static string GetHowToExecuteAction(
      [NotNull] this IActionManager actionMan,
      [NotNull] string actionID,
      [NotNull] IShortcutManager shortcutManager)
    {
      if (actionID == null) throw new ArgumentNullException("actionID");
      if (actionMan == null) throw new ArgumentNullException("actionMan");
      // Arguments are checked outside the try block, so bad input throws instead of falling back.
      if (actionID.Length == 0) throw new ArgumentException("The action name must not be empty.", "actionID");

      try
      {
        // we use either invocation sequence, or main menu location
        var action = actionMan.GetExecutableAction(actionID);
        // Only the first shortcut is described; a null or empty list gives an empty description.
        IList<ActionShortcut> shortcuts = shortcutManager.GetShortcuts(action);
        var shortcutFirst = shortcuts != null ? shortcuts.FirstOrDefault() : null;
        string shortcutDescription = shortcutFirst != null ? shortcutFirst.GetBindingsString() : "";

        string menuLocation = actionMan.GetLocationInMainMenu(action);

        // Empty parts are dropped, e.g. shortcut "Ctrl+C" with no menu location gives "Ctrl+C";
        // both present are joined with ", ".
        string howTo = new[] {shortcutDescription, menuLocation}.Where(s => !s.IsEmpty()).AggregateString(", ");
        if (!howTo.IsEmpty())
          return howTo;
      }
      catch (Exception ex)
      {
        // Lookup failures are logged and fall through to the ID-based text, so this method never
        // throws once the arguments are valid.
        Logger.LogException(ex);
      }

      // fallback to action id
      return actionID + " action";
    }

    /// <summary>
    /// Describes how to invoke the action handled by the given handler type: its key shortcut and/or
    /// its location in the main menu, or the action ID if neither can be determined.
    /// </summary>
    /// <returns>Description of how to invoke the action</returns>
    [NotNull]
    [Guard(Rgc.Guarded)]
    public static string GetHowToExecuteAction(
      [NotNull] this IActionManager actionMan,
      [NotNull] IShortcutManager shortcutManager,
      [NotNull] Type typeActionHandler)
    {
      // Failures resolving the handler type throw here, before the inner method's fallback can
      // apply.
      return GetHowToExecuteAction(
        actionMan, 
        ActionInfo.GetActionFromActionHandler(typeActionHandler, actionMan).Id, shortcutManager);
    }

    /// <summary>
    /// Gets the executable action with the specified ID.
    /// </summary>
    /// <typeparam name="TActionHandler">The type of the action handler class, with name corresponding to the ID of the action.</typeparam>
    /// <param name="actionman">The action manager.</param>
    /// <returns>The executable action with the specified ID.</returns>
    [NotNull]
    public static IExecutableAction GetExecutableAction<TActionHandler>([NotNull] this IActionManager actionman) {
      if (actionman == null) throw new ArgumentNullException("actionman");

      IUpdatableAction action = ActionInfo.GetActionFromActionHandler(typeof (TActionHandler), actionman);
      IExecutableAction executableAction = action as IExecutableAction;
      if (executableAction == null)
        throw new InvalidOperationException(string.Format("The product action {0} could not be executed because it is not an executable action.", action.Id.QuoteIfNeeded()));
      return executableAction;
    }

    /// <summary>
    /// Executes the action with the specified ID if it is currently available.
    /// </summary>
    /// <typeparam name="TActionHandler">The type of the action handler class, with name corresponding to the ID of the action.</typeparam>
    /// <param name="actionman">The action manager.</param>
    /// <param name="dataContextOverride">Data context in which the action will be updated and executed. If <c>null</c> is passed the data context of the active control is used.</param>
    public static void ExecuteAction<TActionHandler>([NotNull] this IActionManager actionman, IDataContext dataContextOverride = null) {
      if (actionman == null) throw new ArgumentNullException("actionman");

      var action = ActionInfo.GetActionFromActionHandler(typeof (TActionHandler), actionman);
      var actionExec = action as IExecutableAction;
      if (actionExec == null)
        throw new InvalidOperationException(string.Format("The product action {0} could not be executed because it is not an executable action.", action.Id.QuoteIfNeeded()));

      // Unlike ExecuteActionIfAvailable, unavailability is reported as an exception.
      if (!actionman.ExecuteActionIfAvailable(actionExec, dataContextOverride))
        throw new InvalidOperationException(string.Format("The product action {0} could not be executed because it is not available at the moment.", action.Id.QuoteIfNeeded()));
    }

    /// <summary>
    /// Executes the action with the specified ID if it is currently available.
    /// </summary>
    /// <typeparam name="TActionHandler">The type of the action handler class, with name corresponding to the ID of the action.</typeparam>
    /// <param name="actionman">The action manager.</param>
    /// <param name="FCreateDataContext">Delegate which creates per-execution data context based on the supplied lifetime and data contexts.</param>
    public static void ExecuteAction<TActionHandler>([NotNull] this IActionManager actionman, [NotNull] Func<Lifetime, DataContexts, IDataContext> FCreateDataContext) {
      if (actionman == null) throw new ArgumentNullException("actionman");
      if (FCreateDataContext == null) throw new ArgumentNullException("FCreateDataContext");

      var action = ActionInfo.GetActionFromActionHandler(typeof (TActionHandler), actionman);
      var actionExec = action as IExecutableAction;
      if (actionExec == null)
        throw new InvalidOperationException(
          string.Format("The product action {0} could not be executed because it is not an executable action.", action.Id.QuoteIfNeeded()));

      // The created data context is bound to this lifetime and ends once execution returns.
      Lifetimes.Using(lifetime => {
        if (!actionman.ExecuteActionIfAvailable(actionExec, FCreateDataContext(lifetime, actionman.DataContexts)))
          throw new InvalidOperationException(
            string.Format("The product action {0} could not be executed because it is not available at the moment.", action.Id.QuoteIfNeeded()));
      });
    }
  }
}
