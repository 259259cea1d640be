namespace JetBrains.ActionManagement
{
  /// <summary>
  /// Represents the collection of actions in a group.
  /// </summary>
  public interface IActionCollection
  {
    /// <summary>
    /// Occurs when actions are added to the collection.
    /// </summary>
    event ActionsHandler ActionAdded;

    /// <summary>
    /// Occurs when actions are removed from the collection.
    /// </summary>
    event ActionsHandler ActionRemoved;
  }
}
