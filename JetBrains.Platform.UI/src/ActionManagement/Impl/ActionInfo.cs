/*
 * Pairs an action ID with a handler instance and the assembly it came from, and resolves a handler
 * type to its registered action. The ID is taken from the type's single ActionHandlerAttribute, or
 * derived from the type name when the attribute lists no IDs, and is then looked up through the
 * action manager. Each failure along the way throws InvalidOperationException naming the handler
 * type.
 */
using System;
using System.Linq;
using System.Reflection;
using JetBrains.Annotations;
using JetBrains.Application;
using static JetBrains.Application.Env.RunsProducts;
using JetBrains.Extension;
using JetBrains.Util;

namespace JetBrains.ActionManagement.Impl {
  public class ActionInfo {
    readonly string myActionId;
    readonly IActionHandler myHandler;
    readonly Assembly myHandlerAssembly;

    public string ActionId {
      get { return myActionId; }
    }

    public IActionHandler Handler {
      get { return myHandler; }
    }

    public Assembly HandlerAssembly {
      get { return myHandlerAssembly; }
    }

    public ActionInfo(string actionId, IActionHandler handler, Assembly handlerAssambly) {
      myActionId = actionId;
      myHandler = handler;
      myHandlerAssembly = handlerAssambly;
    }

    /// <summary>
    /// Dots are written as underscores in type names; since Replace swaps one character for one,
    /// the length stays the same and the suffix cut is exact. For example "Foo_BarAction" gives
    /// "Foo.Bar", "Foo_BarActionHandler" also gives "Foo.Bar", and a name with neither suffix gives
    /// null.
    /// </summary>
    [CanBeNull] public static string TryGetActionIDFromActionHandlerTypeName([NotNull] string typename) {
      if (typename == null)
        throw new ArgumentNullException("typename");

      const string suffix = "Action";
      const string suffixHandler = "ActionHandler";

      // "Action" is tested first; a name ending in "ActionHandler" does not end in "Action", so it
      // falls through to the second test.
      if (typename.EndsWith(suffix))
        return typename.Replace('_', '.').Substring(0, typename.Length - suffix.Length);

      if (typename.EndsWith(suffixHandler))
        return typename.Replace('_', '.').Substring(0, typename.Length - suffixHandler.Length);

      return null;
    }

    [NotNull] public static IUpdatableAction GetActionFromActionHandler([NotNull] IActionHandler handler, IActionManager actionManager) {
      if (handler == null)
        throw new ArgumentNullException("handler");

      return GetActionFromActionHandler(handler.GetType(), actionManager);
    }

    [NotNull] public static IUpdatableAction GetActionFromActionHandler([NotNull] Type typeHandler, IActionManager actionManager) {
      if (typeHandler == null)
        throw new ArgumentNullException("typeHandler");

      // Inherited attributes are included, so a subclass of an attributed handler can resolve
      // through its base class's attribute.
      object[] temp = typeHandler.GetCustomAttributes(typeof (ActionHandlerAttribute), true);
      if (temp == null || temp.Length == 0)
        throw new InvalidOperationException(string.Format(
          "The action handler object “{0}” does not have the handler attribute “{1}”, so the " +
          "action for it could not be determined.",
          typeHandler.AssemblyQualifiedName,
          typeof (ActionHandlerAttribute).AssemblyQualifiedName));

      if (temp.Length > 1)
        throw new InvalidOperationException(string.Format(
          "The action handler object “{0}” has multiple handler attributes “{1}”, so the " +
          "action for it could not be determined.",
          typeHandler.AssemblyQualifiedName,
          typeof (ActionHandlerAttribute).AssemblyQualifiedName));

      ActionHandlerAttribute attribute = (ActionHandlerAttribute) temp[0];

      string actionId;
      if (attribute.ActionIds.Length == 0) {
        // Only the short type name is used, so the namespace plays no part in the derived ID.
        actionId = TryGetActionIDFromActionHandlerTypeName(typeHandler.Name);
        if (actionId == null)
          throw new InvalidOperationException(string.Format(
            "The action handler object “{0}” has no IDs specified in the handler attribute “{1}”, so " +
            "the action for it could not be determined.",
            typeHandler.AssemblyQualifiedName,
            typeof (ActionHandlerAttribute).AssemblyQualifiedName));
      } else {
        if (attribute.ActionIds.Length > 1)
          throw new InvalidOperationException(string.Format(
            "The action handler object “{0}” has multiple IDs specified in the handler attribute “{1}”, so " +
            "the action for it could not be determined.",
            typeHandler.AssemblyQualifiedName,
            typeof (ActionHandlerAttribute).AssemblyQualifiedName));

        actionId = attribute.ActionIds.Single();
      }

      // Also catches an explicit null or empty entry in ActionIds, which the count checks above
      // let through.
      if (string.IsNullOrEmpty(actionId))
        throw new InvalidOperationException(string.Format(
          "The action handler object “{0}” has an empty ID specified in the handler attribute " +
          "“{1}”, so the action for it could not be determined.",
          typeHandler.AssemblyQualifiedName,
          typeof (ActionHandlerAttribute).AssemblyQualifiedName));

      // An ID registered as a non-updatable action is reported the same way as a missing one.
      IUpdatableAction action = actionManager.TryGetAction(actionId) as IUpdatableAction;
      if (action == null)
        throw new InvalidOperationException(string.Format(
          "The action handler object “{0}” has points to the action ID “{1}”, for which there are " +
          "no updatable actions registered.",
          typeHandler.AssemblyQualifiedName,
          actionId));

      return action;
    }
  }
}
