namespace JetBrains.ProjectModel.Build
{
  /// <summary>
  /// The Visual Basic Option Strict (implicit narrowing conversions are errors) setting of a project.
  /// </summary>
  public enum OptionStrict
  {
    ON,
    OFF,
  }
}
