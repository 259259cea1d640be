using JetBrains.Annotations;

namespace JetBrains.ProjectModel.Transaction
{
  /// <summary>
  /// Handler of <see cref="IProjectModelBatchChangeManager.BeforeChangesCommits"/>.
  /// </summary>
  public delegate void BeforeChangesCommitsEventHandler(BeforeChangesCommitsEventArgs args);

  /// <summary>
  /// Collects the project model changes of a solution into batches.
  /// </summary>
  public interface IProjectModelBatchChangeManager
  {
    void AddChanges([NotNull] ProjectModelChange[] deltas);
    IProjectModelBatchChange BeginBatchChange(bool notifyChangeManager = true);
    event BeforeChangesCommitsEventHandler BeforeChangesCommits;
    int ModificationCounter { get; }
  }
}
