namespace JetBrains.ActionManagement
{
  /// <summary>
  /// A control inserted into an action bar besides its actions; removed through
  /// IActionBar.RemoveCustomControl.
  /// </summary>
  public interface ICustomStripItem
  {
  }
}
