namespace JetBrains.ProjectModel {
  /// <summary>
  /// What the build does with a project file (the MSBuild item kind it is written as).
  /// </summary>
  public enum BuildAction {
    UNKNOWN,
    NONE,
    COMPILE,
    CONTENT,
    EMBEDDED_RESOURCE,
    APPDESIGNER,
    XAML_RESOURCE,
    XAML_PAGE,
    XAML_APPLICATION_DEFINITION,
    XAML_DESIGN_DATA,
    XAML_DESIGN_DATA_WITH_TYPES,
    APPX_MANIFEST,
  }
}
