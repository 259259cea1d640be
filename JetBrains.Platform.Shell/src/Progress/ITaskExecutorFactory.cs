using JetBrains.Annotations;

namespace JetBrains.Application.Progress
{
  /// <summary>
  /// Makes the executors a program runs its long tasks with (each program shows their progress its own way).
  /// </summary>
  public interface ITaskExecutorFactory
  {
    [NotNull] ITaskExecutor CreateExecutor();
  }
}
