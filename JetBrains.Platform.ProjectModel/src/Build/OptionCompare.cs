namespace JetBrains.ProjectModel.Build
{
  /// <summary>
  /// The Visual Basic Option Compare (how strings compare) setting of a project.
  /// </summary>
  public enum OptionCompare
  {
    BINARY,
    TEXT,
  }
}
