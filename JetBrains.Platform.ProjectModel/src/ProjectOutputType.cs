namespace JetBrains.ProjectModel {
  /// <summary>
  /// The kind of output a project builds (MSBuild's OutputType).
  /// </summary>
  public enum ProjectOutputType {
    UNKNOWN,
    CONSOLE_EXE,
    WIN_EXE,
    LIBRARY,
    WINMDOBJ,
    /// <summary>An app container (Windows Store) executable.</summary>
    APPCONTAINER_EXE,
  }
}
