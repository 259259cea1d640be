using JetBrains.Annotations;

namespace JetBrains.UI.Avalon.TreeListView.Contracts
{
  /// <summary>
  /// This interface describes mechanism for bulk updates in the model. 
  /// </summary>
  public interface ITrackingAware
  {
    /// <summary>
    /// Starts the tracking of massive update. Call is optional. Nested transactions are not allowed. <param name="item">Arbitrary object to identify the transaction.</param>
    /// </summary>
    void StartTracking([NotNull]object item);
    /// <summary>
    /// Stops the tracking of massive view update. Call must be proceeded with the Start.
    /// </summary>
    /// <param name="item">Arbitrary object to identify the transaction.</param>
    void FinishTracking([NotNull]object item);
  }
}
