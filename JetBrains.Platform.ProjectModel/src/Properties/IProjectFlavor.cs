namespace JetBrains.ProjectModel.Properties
{
  /// <summary>
  /// A project flavour (a project type guid the project carries, e.g. web application or test
  /// project).
  /// </summary>
  public interface IProjectFlavor
  {
  }
}
