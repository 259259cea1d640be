namespace JetBrains.ProjectModel.Properties
{
  /// <summary>
  /// The properties of a project file in the model.
  /// </summary>
  public interface IProjectFileProperties : IProjectFilePropertiesData
  {
  }
}
