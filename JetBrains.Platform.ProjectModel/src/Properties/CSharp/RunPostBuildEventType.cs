namespace JetBrains.ProjectModel.Properties.CSharp
{
  /// <summary>
  /// When a project's post-build event runs (MSBuild's RunPostBuildEvent).
  /// </summary>
  public enum RunPostBuildEventType
  {
    ALWAYS,
    ON_SUCCESSFUL_BUILD,
    ON_OUTPUT_UPDATE,
  }
}
