using JetBrains.ActionManagement;
using JetBrains.ActionManagement.Impl;
using JetBrains.Annotations;
using JetBrains.Application.DataContext;
using JetBrains.DataFlow;

namespace JetBrains.IDE.TreeBrowser
{
  /// <summary>
  /// An action handler that takes the action over when it is available in the context, and
  /// otherwise passes it on to the next handler. It may be made for another action it overrides
  /// (for instance the text control's copy), to which it is then registered.
  /// </summary>
  public abstract class SimpleOverridingActionHandler : IActionHandler
  {
    private readonly string myOverriddenActionId;

    protected SimpleOverridingActionHandler()
    {
    }

    protected SimpleOverridingActionHandler(string overriddenActionId)
    {
      myOverriddenActionId = overriddenActionId;
    }

    /// <summary>
    /// Adds this handler, for the lifetime, to the action it overrides, or to its own action (the one
    /// its handler attribute names) when it overrides none.
    /// </summary>
    public void RegisterActionHandler([NotNull] Lifetime lifetime, [NotNull] IActionManager actionManager)
    {
      var action = myOverriddenActionId != null
        ? actionManager.GetUpdatableAction(myOverriddenActionId)
        : ActionInfo.GetActionFromActionHandler(this, actionManager);
      action.AddHandler(lifetime, this);
    }

    protected abstract bool IsAvailable(IDataContext context);
    protected abstract void ExecuteInternal(IDataContext context);

    public bool Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      if (IsAvailable(context))
        return true;
      return nextUpdate();
    }

    public void Execute(IDataContext context, DelegateExecute nextExecute)
    {
      if (IsAvailable(context))
        ExecuteInternal(context);
      else
        nextExecute();
    }
  }
}
