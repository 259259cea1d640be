namespace JetBrains.Application
{
  /// <summary>
  /// Handles ChangeManager.Changed: gets the manager and the changes of one notification.
  /// </summary>
  public delegate void ChangedEventHandler(object sender, ChangeEventArgs args);
}
