/*
 * Defers taking the write lock: nothing happens until AcquireWriteLockIfNecessary is first called.
 * That call begins a batch change with the notify flag from the constructor and then takes the
 * write lock; later calls do nothing.
 */
using System;
using JetBrains.Application;
using JetBrains.ProjectModel.Transaction;
using JetBrains.Application.Progress;

namespace JetBrains.ProjectModel.Update
{
  public class LateWriteLockCookie : IDisposable
  {
    private readonly IShellLocks myLocks;
    private readonly IProjectModelBatchChangeManager myBatchChangeManager;
    private readonly bool myNotifyChangeManager;
    private bool myWriteLockTaken;
    private IProjectModelBatchChange myBatchChange;

    public bool NotifyChangeManager { get { return myNotifyChangeManager; } }

    /// <summary>
    /// Initializes a new instance of the <see cref="LateWriteLockCookie"/> class.
    /// </summary>
    public LateWriteLockCookie(IShellLocks locks, IProjectModelBatchChangeManager batchChangeManager, bool notifyChangeManager)
    {
      myLocks = locks;
      myBatchChangeManager = batchChangeManager;
      myNotifyChangeManager = notifyChangeManager;
    }

    public void AcquireWriteLockIfNecessary()
    {
      if (myWriteLockTaken)
        return;
      myBatchChange = myBatchChangeManager.BeginBatchChange(myNotifyChangeManager);

      myLocks.AcquireWriteLock();
      myWriteLockTaken = true;
    }

    #region Implementation of IDisposable

    /// <summary>
    /// Does nothing unless the lock was taken. Otherwise it releases the write lock first and then
    /// commits the batch with SimpleTaskExecutor.
    /// </summary>
    public void Dispose()
    {
      if (myWriteLockTaken)
      {
        myLocks.ReleaseWriteLock();
        this.myBatchChange.Commit(SimpleTaskExecutor.Instance);
      }
    }

    #endregion
  }
}
