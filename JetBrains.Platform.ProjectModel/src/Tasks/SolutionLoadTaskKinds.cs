namespace JetBrains.ProjectModel.Tasks
{
  /// <summary>
  /// The stages of solution load, in the order the scheduler runs them: every task of a stage runs
  /// before any task of a later one. The value is the index of the stage's queue, so there are at
  /// most 15 (see <see cref="SolutionLoadTasksSchedulerBase"/>).
  /// </summary>
  public enum SolutionLoadTaskKinds
  {
    None = 0,
    SolutionContainer = 1,
    BuildProjectModel = 2,
    Synchronization = 3,
    OpenModels = 4,
    CallOnUIThreadSync = 5,
    FireProjectItemsAdded = 6,
    DoNotActivateCachesOpening = 7,
    AllFilesCalculated = 8,
    PrepareRequiredPsiModules = 9,
    BeforeStatementCompletion = 10,
    SolutionIsReady = 11,
    Done = 12,
    WhenIdleOnBackground = 13,
    DuringDynamicProjectModelRebuild = 14,
  }
}
