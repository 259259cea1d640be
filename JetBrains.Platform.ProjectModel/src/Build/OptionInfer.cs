namespace JetBrains.ProjectModel.Build
{
  /// <summary>
  /// The Visual Basic Option Infer (local types are inferred) setting of a project.
  /// </summary>
  public enum OptionInfer
  {
    ON,
    OFF,
  }
}
