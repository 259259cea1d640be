/*
 * Collects action handlers from loaded types, keyed by action ID, where one ID can hold several
 * handlers. OnTypesLoaded reads each type's ActionHandlerAttribute, takes its IDs or one derived
 * from the type name, creates a handler instance per ID and stores it with the type's assembly.
 * Lookups then return the handlers for an ID, and RemoveActionInfos drops an ID so that the keys
 * left form GetUnusedActionIds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using JetBrains.Application;
using static JetBrains.Application.Env.RunsProducts;
using JetBrains.Extension;
using JetBrains.Util;

namespace JetBrains.ActionManagement.Impl {
  internal class ActionInfoCollection {
    readonly IActionManager myActionManager;
    readonly OneToListMap<string, ActionInfo> myHandlers = new OneToListMap<string, ActionInfo>();

    public ActionInfoCollection(IActionManager actionManager) {
      myActionManager = actionManager;
    }

    void Add(string actionId, IActionHandler handler, Assembly assembly) {
      myHandlers.AddValue(actionId, new ActionInfo(actionId, handler, assembly));
    }

    public ICollection<ActionInfo> GetActionInfosSafe(string actionId) {
      return myHandlers[actionId];
    }

    public ICollection<ActionInfo> GetActionInfos(string actionId) {
      ICollection<ActionInfo> actionInfos = GetActionInfosSafe(actionId);

      // An ID with no handlers is logged as an error, or only as a message when any product
      // configuration value starts with "Test", ignoring case; the empty collection is returned in
      // both cases.
      if (actionInfos.Count == 0) {
        if (!PlatformObsoleteStatics.Instance.GetComponent<ProductConfigurations>().Configurations.Any(config => config.Value.StartsWith("Test", StringComparison.OrdinalIgnoreCase))) {
          Logger.LogError("No handler defined for action {0}", actionId);
        } else {
          Logger.LogMessage("No handler defined for action {0}", actionId);
        }
      }

      return actionInfos;
    }

    public void RemoveActionInfos(string actionId) {
      myHandlers.RemoveKey(actionId);
    }

    public ICollection<string> GetUnusedActionIds() {
      return myHandlers.Keys;
    }

    public void OnTypesLoaded(ICollection<Type> types) {
      foreach (Type t in types) {
        // An exception for one type is logged and the loop moves on to the next type; handlers
        // already added for that type's earlier IDs stay registered.
        try {
          ActionHandlerAttribute atr = t.GetCustomAttributeNoInherit<ActionHandlerAttribute>();
          if (!typeof (IActionHandler).IsAssignableFrom(t)) {
            Logger.LogError("The action handler {0} does not implement {1}.", t.FullName.QuoteIfNeeded(), typeof (IActionHandler).FullName.QuoteIfNeeded());
            continue;
          }

          List<string> handledActionIDsList = new List<string>(atr.ActionIds);
          if (handledActionIDsList.IsEmpty()) {
            string typeName = ActionInfo.TryGetActionIDFromActionHandlerTypeName(t.Name);
            if (typeName == null)
              throw new InvalidOperationException(string.Format(
                  "The action handler {0} does not have an action ID specified in its attribute, and the action ID could not be derived from the class name. The class name must begin with the action ID (use underscores in place of dots) suffixed with “Action” or “ActionHandler”.", 
                  t.FullName.QuoteIfNeeded()));
            handledActionIDsList.Add(typeName);
          }

          foreach (string actionID in handledActionIDsList) {
            IActionHandler actionHandler;

            // Constructor choice per ID: one taking a string gets the action ID, else one taking
            // ActionManager gets this collection's manager, else the parameterless constructor is
            // used; a separate instance is built for each ID the type handles.
            ConstructorInfo constructorInfo = t.GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new[] {TypeOf.String}, null);
            if (constructorInfo == null) {
              constructorInfo = t.GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new[] {typeof (ActionManager)}, null);
              if (constructorInfo == null)
                actionHandler = (IActionHandler) Activator.CreateInstance(t);
              else
                actionHandler = (IActionHandler) constructorInfo.Invoke(new object[] {myActionManager});
            } else
              actionHandler = (IActionHandler) constructorInfo.Invoke(new object[] {actionID});

            if (actionHandler == null)
              Logger.LogError("Failed to create ActionHandler {0}.", t.FullName);
            else
              Add(actionID, actionHandler, t.Assembly);
          }
        } catch (Exception e) {
          Logger.LogException(e);
        }
      }
    }

    public void TypesUnloaded(Assembly[] assemblies, Type[] types) {
    }
  }
}
