using JetBrains.Util.DataStructures;

namespace JetBrains.ProjectModel.Tasks
{
  /// <summary>
  /// Runs the tasks of solution load stage by stage (see <see cref="SolutionLoadTaskKinds"/>).
  /// </summary>
  public interface ISolutionLoadTasksScheduler
  {
    void EnqueueTask(SolutionLoadTask task);
    void EnqueueWaitTask(SolutionLoadWaitHandle waitHandle);
    void ResumeWaitTask(SolutionLoadWaitHandle waitHandle, bool background);
    void DispatchTasks(bool background);
    void ClearTasks();
    void ResetTime();
    SolutionLoadTaskKindTime GetTotalTime();
    OrderedDictionary<SolutionLoadTaskKinds, SolutionLoadTaskKindTime> GetTimePerTaskKind();
  }
}
