namespace JetBrains.ProjectModel.Properties
{
  /// <summary>
  /// The language a project is written in.
  /// </summary>
  public enum ProjectLanguage
  {
    UNKNOWN,
    CSHARP,
    VBASIC,
  }
}
