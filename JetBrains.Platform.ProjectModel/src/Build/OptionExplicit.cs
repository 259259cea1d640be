namespace JetBrains.ProjectModel.Build
{
  /// <summary>
  /// The Visual Basic Option Explicit (variables must be declared) setting of a project.
  /// </summary>
  public enum OptionExplicit
  {
    ON,
    OFF,
  }
}
