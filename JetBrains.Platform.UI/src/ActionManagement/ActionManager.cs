/*
 * Holds a registry of actions keyed by ID and is the central point for creating, looking up,
 * updating, executing and removing them. The Create methods for actions and groups build objects
 * bound to the manager's lifetime and shell locks and register them through AddAction, which keeps
 * the first definition of an ID. The typed getters throw when an ID is unknown or names an action
 * of the wrong kind. Updating and execution create a data context on the active control when none
 * is passed, and that context lasts only until the call returns.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml;
using JetBrains.Annotations;
using JetBrains.Application;
using static JetBrains.Application.Env.RunsProducts;
using JetBrains.Application.DataContext;
using JetBrains.Application.ActivityTrackingNew;
using JetBrains.Application.Progress;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.ActionManagement {
  public abstract class ActionManager : IActionManagerImpl, IActionCollection {
    protected readonly Lifetime myLifetime;
    readonly ProductConfigurations myProductConfigurations;
    readonly DataContexts myDataContexts;
    readonly IShellLocks myShellLocks;
    /// <summary>
    /// Optional; when absent, executed actions are simply not reported to activity tracking.
    /// </summary>
    [CanBeNull] private readonly IActivityTracking myActivityTracking;

    // maps merged group' ids into containing group ids
    protected readonly OneToSetMap<string, string> myMapMergedToContainer = new OneToSetMap<string, string>();
    /// <summary>
    /// Backing store for every registered action; the ActionAdded and ActionRemoved events are
    /// forwarded straight to it, so subscribers hear about each change made through AddAction and
    /// RemoveAction.
    /// </summary>
    private readonly ActionCollection myActions = new ActionCollection();

    protected ActionManager(
      [NotNull] Lifetime lifetime,
      [NotNull] ProductConfigurations productConfigurations,
      [NotNull] DataContexts dataContexts,
      IShellLocks shellLocks, [Optional] IActivityTracking activityTracking) {
      myLifetime = lifetime;
      myProductConfigurations = productConfigurations;
      myDataContexts = dataContexts;
      myShellLocks = shellLocks;
      myActivityTracking = activityTracking;
    }

    public IList<IActionBase> GetAllActions() {
      return myActions.Actions;
    }

    public virtual int GetActionIndex(IActionGroup actionGroup, IActionBase action) {
      return actionGroup.GetActionIndex(action);
    }

    /// <summary>
    /// On a duplicate ID the first registration stays and the new instance is still returned,
    /// though it is not in the collection. The duplicate is logged as an error, or only as a
    /// message when any product configuration value starts with "Test", ignoring case.
    /// </summary>
    private TAction AddAction<TAction>(TAction action) where TAction : IUpdatableAction {
      if (myActions[action.Id] != null) {
        if (myProductConfigurations.Configurations.Any(config => config.Value.StartsWith("Test", StringComparison.OrdinalIgnoreCase)))
          Logger.LogMessage("Duplicate definition of action '{0}'. Second definition ignored.", action.Id); // this happens in some tests and otherwise is harmless
        else
          Logger.LogError("Duplicate definition of action '{0}'", action.Id);
        return action;
      }

      myActions.AddAction(action);
      return action;
    }

    /// <summary>
    /// Copies only the actions groupToEmbed holds at the time of the call, one AddAction each; the
    /// ID pair is then recorded so the merged group can be traced back to its container.
    /// </summary>
    public void EmbedActionGroup(IActionGroup groupToEmbed, IActionGroup targetGroup) {
      foreach (IActionBase actionToEmbed in groupToEmbed.Actions)
        targetGroup.AddAction(actionToEmbed);
      myMapMergedToContainer.Add(groupToEmbed.Id, targetGroup.Id);
    }

    public virtual bool IsActionComboBox(string actionID) {
      IUpdatableAction action = TryGetAction(actionID) as IUpdatableAction;
      return action != null && action.Presentation is ComboBoxActionPresentation;
    }

    public virtual DataContexts DataContexts {
      get { return myDataContexts; }
    }

    /// <summary>
    /// The indexer result is passed through as is, while the typed getters below treat a null from
    /// it as an unknown ID and throw.
    /// </summary>
    public virtual IActionBase TryGetAction([NotNull] string actionId) {
      if (actionId == null) throw new ArgumentNullException("actionId");

      return myActions[actionId];
    }

    /// <summary>
    /// The two separate InvalidOperationException cases let the message tell a missing ID apart
    /// from a registered action of another kind; GetExecutableAction and GetActionGroup follow the
    /// same pattern.
    /// </summary>
    public virtual IUpdatableAction GetUpdatableAction([NotNull] string actionId) {
      if (actionId == null) throw new ArgumentNullException("actionId");

      IActionBase action = myActions[actionId];
      if (action == null)
        throw new InvalidOperationException(string.Format("Unknown product action {0}.", actionId.QuoteIfNeeded()));

      IUpdatableAction updatableAction = action as IUpdatableAction;
      if (updatableAction == null)
        throw new InvalidOperationException(string.Format("The product action {0} is not an updatable action.", actionId.QuoteIfNeeded()));

      return updatableAction;
    }

    public virtual IExecutableAction GetExecutableAction(string actionId) {
      if (actionId == null) throw new ArgumentNullException("actionId");

      IActionBase action = myActions[actionId];
      if (action == null)
        throw new InvalidOperationException(string.Format("Unknown product action {0}.", actionId.QuoteIfNeeded()));

      IExecutableAction executableAction = action as IExecutableAction;
      if (executableAction == null)
        throw new InvalidOperationException(string.Format("The product action {0} is not an executable action.", actionId.QuoteIfNeeded()));

      return executableAction;
    }

    public virtual IActionGroup GetActionGroup(string actionId) {
      if (actionId == null) throw new ArgumentNullException("actionId");

      IActionBase action = myActions[actionId];
      if (action == null)
        throw new InvalidOperationException(string.Format("Unknown product action {0}.", actionId.QuoteIfNeeded()));

      IActionGroup actionGroup = action as IActionGroup;
      if (actionGroup == null)
        throw new InvalidOperationException(string.Format("The product action {0} is not an action group.", actionId.QuoteIfNeeded()));

      return actionGroup;
    }

    /// <summary>
    /// Executes without calling Update first, so the action runs even if it would report itself
    /// unavailable; a context created on the active control ends right after execution.
    /// </summary>
    public virtual void ExecuteActionUnsafe(IExecutableAction action, IDataContext dataContextOverride = null) {
      Lifetimes.Using(l => CoreExecuteAction(action, dataContextOverride ?? DataContexts.CreateOnActiveControl(l)));
    }

    public virtual bool ExecuteActionIfAvailable([NotNull] IExecutableAction action, IDataContext dataContextOverride = null) {
      if (action == null) throw new ArgumentNullException("action");

      return Lifetimes.Using(l => {
        var dataContext = dataContextOverride ?? DataContexts.CreateOnActiveControl(l);

        if (!action.Update(dataContext))
          return false;

        CoreExecuteAction(action, dataContext);
        return true;
      });
    }

    public virtual bool ExecuteShortcut(Keys shortcut, bool bIncludeHostActions) {
      return false;
    }

    /// <summary>
    /// Tracking happens only after Execute returns, so an action whose Execute throws is not
    /// tracked.
    /// </summary>
    protected virtual void CoreExecuteAction([NotNull] IExecutableAction action, IDataContext context) {
      if (action == null) throw new ArgumentNullException("action");
      action.Execute(context);

      if (myActivityTracking != null)
        myActivityTracking.TrackAction(action.Id);
    }

    /// <summary>
    /// Returns the result of action.Update; a context created here on the active control ends right
    /// after Update.
    /// </summary>
    public virtual bool UpdateAction([NotNull] IUpdatableAction action, IDataContext dataContext = null) {
      if (action == null) throw new ArgumentNullException("action");

      // The presentation is captured before Update so a change can be reported with both old and
      // new values; the static Equals also copes with null on either side.
      ActionPresentation presOld = action.Presentation;
      bool ok = Lifetimes.Using(l => action.Update(dataContext ?? DataContexts.CreateOnActiveControl(l)));
      if (!Equals(action.Presentation, presOld))
        OnActionPresentationChanged(action, presOld, action.Presentation);

      return ok;
    }

    protected virtual void OnActionPresentationChanged([NotNull] IUpdatableAction action, [CanBeNull] ActionPresentation presOld, [CanBeNull] ActionPresentation presNew) {
    }

    [NotNull]
    public virtual IExecutableAction CreateAction([NotNull] string actionId, [NotNull] ActionPresentation defaultPresentation, [CanBeNull] string overridenActionID, [CanBeNull] XmlElement actionElement, [CanBeNull] ActionsXmlInfo actionsxmlinfo) {
      // The new action gets the manager's lifetime and shell locks, and its override ID is set
      // before it is registered.
      return AddAction(new Action(myLifetime, actionId, defaultPresentation, myShellLocks) {OverridenAction = overridenActionID});
    }

    public virtual IExecutableAction CreateAction(string actionId, ActionPresentation defaultPresentation) {
      return CreateAction(actionId, defaultPresentation, null, null, null);
    }

    public virtual IActionGroup CreateActionGroup(string actionId, ActionPresentation defaultPresentation, bool isShared, bool updatesActionsOnUpdate, string overridenActionId) {
      return AddAction(new ActionGroup(myLifetime, this, actionId, defaultPresentation, isShared, myShellLocks) { OverridenAction = overridenActionId });
    }

    public virtual IActionWithGroup CreateActionWithGroup(string actionId, ActionPresentation defaultPresentation, string overridenActionId) {
      return AddAction(new ActionWithGroup(myLifetime, this, actionId, defaultPresentation, myShellLocks) { OverridenAction = overridenActionId });
    }

    public virtual ISeparator CreateSeparator() {
      // Separators are not registered, so they never appear in GetAllActions and raise no
      // ActionAdded event.
      return new Separator();
    }

    /// <summary>
    /// An unknown ID is only logged as a message and ignored.
    /// </summary>
    public virtual void RemoveAction(string actionId) {
      var action = (IUpdatableAction) myActions[actionId];
      if (action == null) {
        Logger.LogMessage("Attempt to remove action which is not in the list of actions, id = {0}", actionId);
        return;
      }
      RemoveAction(action);
    }

    /// <summary>
    /// An action that is not registered is only logged, so a second call for the same action does
    /// nothing more than log.
    /// </summary>
    public virtual void RemoveAction(IUpdatableAction action) {
      if (!myActions.Contains(action)) {
        Logger.LogMessage("Attempt to remove action which is not in the list of actions, id = {0}", action.Id);
        return;
      }
      myActions.RemoveAction(action);
    }

    public event ActionsHandler ActionAdded {
      add { myActions.ActionAdded += value; }
      remove { myActions.ActionAdded -= value; }
    }

    public event ActionsHandler ActionRemoved {
      add { myActions.ActionRemoved += value; }
      remove { myActions.ActionRemoved -= value; }
    }

    public void Dump(System.IO.TextWriter writer) {
      XmlDocument document = new XmlDocument();
      myActions.WriteToXml(document);
      document.Save(writer);
    }

    /// <summary>
    /// Takes the first remaining entry each time and removes it, repeating until the collection is
    /// empty.
    /// </summary>
    public void RemoveAllActions() {
      while (myActions.Count > 0) {
        var action = myActions[0] as IUpdatableAction;
        RemoveAction(action);
      }
    }

    /// <summary>
    /// The empty string is skipped by callers such as GetHowToExecuteAction when they build a
    /// description.
    /// </summary>
    public virtual string GetLocationInMainMenu(IExecutableAction action) {
      return string.Empty;
    }
  }
}
