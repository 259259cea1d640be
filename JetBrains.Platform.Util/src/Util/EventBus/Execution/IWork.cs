namespace JetBrains.Util.EventBus.Execution
{
  /// <summary>
  /// A piece of work queued to run later on a worker thread.
  /// </summary>
  public interface IWork
  {
    void Execute();
  }
}
