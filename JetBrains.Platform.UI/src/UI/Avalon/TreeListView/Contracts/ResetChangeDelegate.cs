/*
 * Reports a reset of a non-null owner, where ResetType gives how far the reset reaches.
 */
using JetBrains.Annotations;

namespace JetBrains.UI.Avalon.TreeListView.Contracts
{
  public delegate void ResetChangeDelegate(ITreeModelChangeTracker tracker, [NotNull] object owner, ResetType resetType);
}
