/*
 * Extension helpers on IActionManager that look up an action by its string id and hand the result
 * to the manager's own execute or update methods. No data context is passed unless one is given,
 * and each helper checks only the manager for null.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application.DataContext;
using JetBrains.Application.Components;
using JetBrains.Util;

namespace JetBrains.ActionManagement
{
  public static class ActionManagerEx
  {
    /// <summary>
    /// Throws InvalidOperationException when ExecuteActionIfAvailable reports false, quoting the id
    /// in the message; dataContextOverride defaults to null and is passed through unchanged.
    /// </summary>
    public static void ExecuteAction([NotNull] this IActionManager actionman, [NotNull] string actionId, IDataContext dataContextOverride = null)
    {
      if (actionman == null) throw new ArgumentNullException("actionman");
      if (!actionman.ExecuteActionIfAvailable(actionman.GetExecutableAction(actionId), dataContextOverride))
      {
        throw new InvalidOperationException(
          string.Format("The product action {0} could not be executed because it is not available at the moment.", 
                        actionId.QuoteIfNeeded()));
      }
    }

    public static Boolean ExecuteActionIfAvailable([NotNull] this IActionManager actionman, [NotNull] String actionId)
    {
      if (actionman == null) throw new ArgumentNullException("actionman");
      return actionman.ExecuteActionIfAvailable(actionman.GetExecutableAction(actionId), null);
    }

    public static void ExecuteActionUnsafe([NotNull] this IActionManager actionman, [NotNull] String actionId)
    {
      if (actionman == null) throw new ArgumentNullException("actionman");
      actionman.ExecuteActionUnsafe(actionman.GetExecutableAction(actionId), null);
    }

    /// <summary>
    /// Looks the id up with GetUpdatableAction rather than GetExecutableAction and returns the
    /// manager's result.
    /// </summary>
    public static bool UpdateAction([NotNull] this IActionManager actionman, [NotNull] String actionId)
    {
      if (actionman == null) throw new ArgumentNullException("actionman");
      return actionman.UpdateAction(actionman.GetUpdatableAction(actionId), null);
    }
  }
}
