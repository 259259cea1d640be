/*
 * Collects project-model change deltas for one nested batch and hands itself back to its manager
 * when the outermost Commit balances the nesting count. Deltas are merged as they arrive and read
 * out, optionally with a reset, by the manager when it ends the transaction.
 */
using System.Collections.Generic;
using JetBrains.Application;
using JetBrains.Application.Progress;
using JetBrains.ProjectModel.Transaction;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.ProjectModel.Impl
{
  public class ProjectModelBatchChange : IProjectModelBatchChange
  {
    private readonly ProjectModelBatchChangeManager myManager;
    private int myNestingLevel;
    private readonly bool myNotifyChangeManager;

    public bool NotifyChangeManager
    {
      get { return myNotifyChangeManager; }
    }

    private IList<ProjectModelChange> myChangeDeltas = ProjectModelChange.EMPTY_DELTAS;

    public ProjectModelBatchChange(ProjectModelBatchChangeManager manager, bool notifyChangeManager)
    {
      myManager = manager;
      myNotifyChangeManager = notifyChangeManager;
    }

    public void AddDeltas(ProjectModelChange[] newDeltas)
    {
      myChangeDeltas = ProjectModelChange.Merge(myChangeDeltas, newDeltas);
    }

    internal void BeginNestedBatchChange()
    {
      myNestingLevel++;
    }

    public IList<ProjectModelChange> GetChanges()
    {
      return myChangeDeltas;
    }

    public IList<ProjectModelChange> GetChangesAndWipe()
    {
      var temp = myChangeDeltas;
      myChangeDeltas = ProjectModelChange.EMPTY_DELTAS;

      return temp;
    }

    /// <summary>
    /// Each Commit undoes one BeginNestedBatchChange; after two begins, only the second Commit
    /// brings the level to 0 and ends the transaction.
    /// </summary>
    public void Commit(ITaskExecutor executor)
    {
      if (--myNestingLevel == 0)
      {
        myManager.EndTransaction(this, executor);
      }
    }
  }
}
