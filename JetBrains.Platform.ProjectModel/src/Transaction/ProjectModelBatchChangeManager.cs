/*
 * Keeps at most one open project-model batch per solution and counts modifications. When the
 * batch's outermost commit arrives, it raises the before-commit notifications and then forwards
 * the collected deltas to the change manager under the write lock.
 */
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Progress;
using JetBrains.ProjectModel.Impl;

namespace JetBrains.ProjectModel.Transaction
{
  public sealed class ProjectModelBatchChangeManager : IProjectModelBatchChangeManager
  {
    [NotNull] private readonly ISolution mySolution;

    private ProjectModelBatchChange myCurrentProjectModelBatchChange;

    private int myModificationCounter; // lock on/update with mySync
    private readonly object mySync = new object();

    [NotNull] private readonly ChangeManager myChangeManager;
    [NotNull] private readonly IShellLocks myLocks;

    public ProjectModelBatchChangeManager([NotNull] ISolution solution,
      [NotNull] ChangeManager changeManager, [NotNull] IShellLocks locks)
    {
      mySolution = solution;
      myChangeManager = changeManager;
      myLocks = locks;
    }

    public void AddChanges([NotNull] ProjectModelChange[] deltas)
    {
      // Changes added outside any batch get a batch of their own that begins and commits here, so
      // they are forwarded at once; inside an open batch they wait for its outermost commit.
      var isTransactionStart = myCurrentProjectModelBatchChange == null;
      if (isTransactionStart)
      {
        BeginBatchChange();
      }

      myCurrentProjectModelBatchChange.AddDeltas(deltas);

      if (isTransactionStart)
      {
        myCurrentProjectModelBatchChange.Commit(SimpleTaskExecutor.Instance);
      }
    }

    internal void EndTransaction([NotNull] ProjectModelBatchChange projectModelBatchChange, [NotNull] ITaskExecutor executor)
    {
      OnBeforeTransactionCommits(new BeforeChangesCommitsEventArgs(myCurrentProjectModelBatchChange));

      lock (mySync)
      {
        myModificationCounter++;
      }

      // The batch is detached before deltas are sent, so a BeginBatchChange during notification
      // creates a new batch.
      myCurrentProjectModelBatchChange = null;

      // A batch begun with notifyChangeManager false ends without forwarding, and its deltas are
      // not wiped.
      if (!projectModelBatchChange.NotifyChangeManager)
        return;

      using (myLocks.UsingWriteLock())
      {
        foreach (ProjectModelChange delta in projectModelBatchChange.GetChangesAndWipe())
          myChangeManager.OnProviderChanged(mySolution, delta, executor);
      }
    }

    public void OnBeforeTransactionCommits(BeforeChangesCommitsEventArgs e)
    {
      ((SolutionElement) mySolution).BeforeTransactionCommits(e);
      
      var handler = BeforeChangesCommits;
      if (handler != null)
      {
        handler(e);
      }
    }

    public IProjectModelBatchChange BeginBatchChange(bool notifyChangeManager = true)
    {
      lock (mySync)
      {
        // The counter rises on each begin, nested ones included, and once more at the end: one
        // begin followed by its commit adds 2.
        myModificationCounter++;
      }

      if (myCurrentProjectModelBatchChange == null)
      {
        myCurrentProjectModelBatchChange = new ProjectModelBatchChange(this, notifyChangeManager);
      }

      myCurrentProjectModelBatchChange.BeginNestedBatchChange();
      return myCurrentProjectModelBatchChange;
    }

    public event BeforeChangesCommitsEventHandler BeforeChangesCommits;

    public int ModificationCounter
    {
      get
      {
        lock (mySync)
        {
          return myModificationCounter;
        }
      }
    }
  }
}
