namespace JetBrains.ProjectModel {
  /// <summary>
  /// The designer kind of a project file (MSBuild's SubType).
  /// </summary>
  public enum ItemSubType {
    UNKNOWN,
    CODE,
    DESIGNER,
    COMPONENT,
    USER_CONTROL,
    FORM,
  }
}
