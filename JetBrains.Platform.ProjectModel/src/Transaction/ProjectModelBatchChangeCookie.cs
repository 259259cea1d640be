/*
 * Disposable scope for a project model batch change: the constructor begins the batch on the
 * manager, and Dispose commits it with the given task executor. This pairing fits a using block
 * around the changes.
 */
using System;
using JetBrains.Application.Progress;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.ProjectModel.Transaction
{
  public class ProjectModelBatchChangeCookie : IDisposable
  {
    private readonly ITaskExecutor myTaskExecutor;
    private readonly IProjectModelBatchChange myProjectModelBatchChange;

    /// <summary>
    /// Initializes a new instance of the <see cref="ProjectModelBatchChangeCookie"/> class.
    /// </summary>
    public ProjectModelBatchChangeCookie([NotNull] IProjectModelBatchChangeManager  batchChangeManager, bool notifyChangeManger, ITaskExecutor taskExecutor)
    {
      myTaskExecutor = taskExecutor;
      this.myProjectModelBatchChange = batchChangeManager.BeginBatchChange(notifyChangeManger);
    }

    /// <summary>
    /// Uses the solution's batch change manager and always notifies the change manager.
    /// </summary>
    public ProjectModelBatchChangeCookie(ISolution solution, ITaskExecutor taskExecutor) : this(solution.BatchChangeManager, true, taskExecutor)
    {
    }

    #region Implementation of IDisposable

    public void Dispose()
    {
      this.myProjectModelBatchChange.Commit(myTaskExecutor);
    }

    #endregion
  }
}
