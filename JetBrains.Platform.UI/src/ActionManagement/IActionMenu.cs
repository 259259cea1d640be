namespace JetBrains.ActionManagement
{
  /// <summary>
  /// A main menu bar made by IActionBarManager.CreateActionMenu.
  /// </summary>
  public interface IActionMenu : IActionBar
  {
  }
}
