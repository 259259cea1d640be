namespace JetBrains.ProjectModel.Tasks
{
  /// <summary>
  /// Where the solution manager's current solution is in its life, from opening to closing.
  /// </summary>
  public enum SolutionLoadStates
  {
    New,
    Opening,
    Opened,
    LoadingInBackground,
    WaitingBackgroundLoad,
    Loaded,
    Synchronized,
    Ready,
    Closed,
  }
}
