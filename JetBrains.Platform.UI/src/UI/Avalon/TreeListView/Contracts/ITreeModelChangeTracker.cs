using System;

namespace JetBrains.UI.Avalon.TreeListView.Contracts
{
  /// <summary>
  /// A helper class which is notified of model's changes.
  /// </summary>
  public interface ITreeModelChangeTracker
  {
    /// <summary>
    /// Occurs when the model will have been changed.
    /// </summary>
    event Action<ITreeModelChangeTracker> ModelChanging;

    /// <summary>
    /// The owner and ResetType tell whether only the direct children or the whole subtree must be
    /// rebuilt.
    /// </summary>
    event ResetChangeDelegate NotifyReset;

    /// <summary>
    /// Occurs when the model changed.
    /// </summary>
    event Action<ITreeModelChangeTracker> ModelChanged;
  }
}
