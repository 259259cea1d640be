using System;
using JetBrains.Annotations;
using JetBrains.Application.DataContext;
using JetBrains.DataFlow;

namespace JetBrains.ActionManagement
{
  /// <summary>
  /// A handler of the Escape action that takes it over where IsAvailable says so and passes it on
  /// elsewhere. It is added to the action when made and removed on Dispose.
  /// </summary>
  public abstract class EscapeActionHandlerBase : IActionHandler, IDisposable
  {
    public const string ActionId = "Escape";

    [CanBeNull]
    private IUpdatableAction myAction;

    protected EscapeActionHandlerBase([NotNull] IActionManager actionManager)
    {
      if (actionManager == null)
        throw new ArgumentNullException("actionManager");
      // A product that declares no Escape action never calls the handler.
      myAction = actionManager.TryGetAction(ActionId) as IUpdatableAction;
      if (myAction != null)
        myAction.AddHandler(EternalLifetime.Instance, this);
    }

    protected abstract bool IsAvailable([NotNull] IDataContext dataContext);

    protected abstract void Execute([NotNull] IDataContext dataContext);

    bool IActionHandler.Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      return IsAvailable(context) || nextUpdate();
    }

    void IActionHandler.Execute(IDataContext context, DelegateExecute nextExecute)
    {
      if (IsAvailable(context))
        Execute(context);
      else
        nextExecute();
    }

    public void Dispose()
    {
      if (myAction == null)
        return;
      myAction.RemoveHandler(this);
      myAction = null;
    }
  }
}
