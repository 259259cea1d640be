/*
 * Adds finer insert, remove and replace notifications, each with an owner, an offset and a count,
 * on top of the reset-level tracker.
 */
namespace JetBrains.UI.Avalon.TreeListView.Contracts
{
  public interface IIterativeTreeModelChangeTracker : ITreeModelChangeTracker
  {
    event InsertRemoveChangeDelegate NotifyInsert;
    event InsertRemoveChangeDelegate NotifyRemove;
    event ReplaceChangeDelegate NotifyReplace;
  }
}
