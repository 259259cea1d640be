using System.Collections.Generic;
using JetBrains.Application.Progress;

namespace JetBrains.ProjectModel.Transaction
{
  /// <summary>
  /// A batch of project model changes, announced together when the outermost begin is committed.
  /// </summary>
  public interface IProjectModelBatchChange
  {
    void AddDeltas(ProjectModelChange[] newDeltas);
    IList<ProjectModelChange> GetChanges();
    IList<ProjectModelChange> GetChangesAndWipe();
    void Commit(ITaskExecutor executor);
  }
}
