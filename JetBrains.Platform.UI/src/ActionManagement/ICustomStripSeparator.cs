namespace JetBrains.ActionManagement
{
  /// <summary>
  /// Returned by IActionBar.InsertSplitter.
  /// </summary>
  public interface ICustomStripSeparator : ICustomStripItem
  {
  }
}
