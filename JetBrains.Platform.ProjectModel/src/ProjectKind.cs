namespace JetBrains.ProjectModel {
  /// <summary>
  /// What a project of the solution stands for.
  /// </summary>
  public enum ProjectKind {
    REGULAR_PROJECT,
    WEB_SITE,
    SOLUTION_FOLDER,
    SOLUTION_PROJECT,
    MISC_FILES_PROJECT,
    SDK_MODULE,
    UNSUPPORTED,
  }
}
