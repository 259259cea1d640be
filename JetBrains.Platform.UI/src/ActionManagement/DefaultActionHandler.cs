using JetBrains.Application.DataContext;

namespace JetBrains.ActionManagement
{
  /// <summary>
  /// The handler an action is made with, below all others: it answers the update with a fixed
  /// availability and does nothing on execution.
  /// </summary>
  public class DefaultActionHandler : IActionHandler
  {
    public static readonly DefaultActionHandler InstanceDisabled = new DefaultActionHandler(false);
    public static readonly DefaultActionHandler InstanceEnabled = new DefaultActionHandler(true);

    private readonly bool myEnabled;

    private DefaultActionHandler(bool enabled)
    {
      myEnabled = enabled;
    }

    public bool Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      return myEnabled;
    }

    public void Execute(IDataContext context, DelegateExecute nextExecute)
    {
    }
  }
}
