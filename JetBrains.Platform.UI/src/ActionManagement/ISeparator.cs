namespace JetBrains.ActionManagement
{
  /// <summary>
  /// A separator between actions in a group.
  /// </summary>
  public interface ISeparator : IActionBase
  {
  }
}
