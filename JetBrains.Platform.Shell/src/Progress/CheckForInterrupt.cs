namespace JetBrains.Application.Progress
{
  /// <summary>
  /// Asked by long work at its checkpoints: true when the work is to be interrupted.
  /// </summary>
  public delegate bool CheckForInterrupt();
}
