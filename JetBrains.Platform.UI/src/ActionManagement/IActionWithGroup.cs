namespace JetBrains.ActionManagement
{
  /// <summary>
  /// An executable action that also holds a group of actions (a split button).
  /// </summary>
  public interface IActionWithGroup : IExecutableAction, IActionGroup
  {
  }
}
