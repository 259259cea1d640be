namespace JetBrains.ProjectModel {
  /// <summary>
  /// What a project item is: a project, a folder on disk or a file on disk.
  /// </summary>
  public enum ProjectItemKind {
    PROJECT,
    PHYSICAL_DIRECTORY,
    PHYSICAL_FILE,
  }
}
