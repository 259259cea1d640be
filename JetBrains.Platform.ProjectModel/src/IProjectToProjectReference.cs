namespace JetBrains.ProjectModel {
  /// <summary>
  /// A project's reference to another project of the solution.
  /// </summary>
  public interface IProjectToProjectReference : IProjectToModuleReference {
  }
}
