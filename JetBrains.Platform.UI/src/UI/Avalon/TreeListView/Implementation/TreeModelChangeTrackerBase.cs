/*
 * Base class for model change trackers. Subclasses decide what StartTracking and FinishTracking
 * observe and call the protected raisers, which forward to the events with this tracker as the
 * sender. ItemsSourceTreeModel, for instance, brackets its insert, remove, replace and reset
 * notifications between OnModelChanging and OnModelChanged.
 */
using System;
using JetBrains.UI.Avalon.TreeListView.Contracts;

namespace JetBrains.UI.Avalon.TreeListView.Implementation
{
  public abstract class TreeModelChangeTrackerBase : IIterativeTreeModelChangeTracker
  {
    public abstract void StartTracking(object item);
    public abstract void FinishTracking(object item);

    public event Action<ITreeModelChangeTracker> ModelChanging;

    protected virtual void OnModelChanging()
    {
      // Each raiser copies the event to a local first, so a handler removed between the null check
      // and the call doesn't cause a NullReferenceException.
      var handler = ModelChanging;
      if (handler != null)
        handler(this);
    }

    public event InsertRemoveChangeDelegate NotifyInsert;

    protected virtual void OnNotifyInsert(object owner, int offset, int count)
    {
      var handler = NotifyInsert;
      if (handler != null) handler(this, owner, offset, count);
    }

    public event InsertRemoveChangeDelegate NotifyRemove;

    protected virtual void OnNotifyRemove(object owner, int offset, int count)
    {
      var handler = NotifyRemove;
      if (handler != null) handler(this, owner, offset, count);
    }

    public event ReplaceChangeDelegate NotifyReplace;

    protected virtual void OnNotifyReplace(object owner, int offset, int count)
    {
      var handler = NotifyReplace;
      if (handler != null) handler(this, owner, offset, count);
    }

    public event ResetChangeDelegate NotifyReset;

    protected virtual void OnNotifyReset(object owner, ResetType arg)
    {
      var handler = NotifyReset;
      if (handler != null) handler(this, owner, arg);
    }

    public event Action<ITreeModelChangeTracker> ModelChanged;

    protected virtual void OnModelChanged()
    {
      var handler = ModelChanged;
      if (handler != null)
        handler(this);
    }
  }
}
