namespace JetBrains.ActionManagement
{
  /// <summary>
  /// Anything an action group can hold: actions, groups and separators.
  /// </summary>
  public interface IActionBase
  {
  }
}
