/*
 * Reports count items replaced under a non-null owner, starting at offset.
 */
using JetBrains.Annotations;

namespace JetBrains.UI.Avalon.TreeListView.Contracts
{
  public delegate void ReplaceChangeDelegate(IIterativeTreeModelChangeTracker tracker, [NotNull] object owner, int offset, int count);
}
