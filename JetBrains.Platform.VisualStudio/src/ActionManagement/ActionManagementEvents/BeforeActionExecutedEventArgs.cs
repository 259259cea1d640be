namespace JetBrains.VsIntegration.ActionManagement.ActionManagementEvents
{
  /// <summary>
  /// Carries the ID of an action that is about to run. The ID is set only at construction.
  /// </summary>
  public class BeforeActionExecutedEventArgs
  {
    private readonly string myActionId;

    public BeforeActionExecutedEventArgs(string actionId)
    {
      myActionId = actionId;
    }

    /// <summary>
    /// Action ID for action which is executed.
    /// </summary>
    /// <see cref="JetBrains.ActionManagement.IExecutableAction.Id"/>
    public string ActionId
    {
      get { return myActionId; }
    }
  }
}
